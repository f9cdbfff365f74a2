using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MidaZa.Tests
{
    /// <summary>One test a job of JOBS.md, each started where a user starts it.</summary>
    public class JobTests : Ui
    {
        [Fact]
        public void Start_CreatesOutputFoldersAndLoadsSavedKey()
        {
            // The key is written with surrounding spaces and a trailing newline, so the last
            // assertion holds only if the form trims what it reads from KeyFile.
            File.WriteAllText(KeyFile, "  fal-key-123\n");
            MainForm form = Open();
            // Ui sets XDG_VIDEOS_DIR to Home/Videos, so the output folder and both of its
            // subfolders are created inside this test's temp directory.
            Assert.Equal(Path.Combine(Home, "Videos", "Seldaren Video Projects"), form.OutputDir);
            Assert.True(Directory.Exists(Path.Combine(form.OutputDir, "AI_Images")));
            Assert.True(Directory.Exists(Path.Combine(form.OutputDir, "AI_Videos")));
            Assert.Equal("fal-key-123", form.FalApiKey);
        }

        [Fact]
        public void PluginServer_AnswersStatusManifestAndFallback()
        {
            Open();
            // Get reads from the form's own server on port 8100, which runs while the form is
            // open; any other path gets the fixed JSON body checked last.
            Assert.Contains("\"status\":\"running\"", Get("api/status"));
            Assert.Contains("\"name\":\"MidaZa Plugin\"", Get("api/plugin/manifest"));
            Assert.Equal("{\"app\":\"SyreRa Native\"}", Get("api/other"));
        }

        [Fact]
        public void SwitchPages_ShowsPageAndNavAndStatusFollow()
        {
            MainForm form = Open();
            // Button matches the exact text and prefers a visible control, so the nav button is
            // found whichever page is shown.
            Button(form, "🎬 AI Video Studio").PerformClick();
            Assert.Equal("video", form.ActivePage);
            Assert.True(Button(form, "🎬 Generate AI Video Clip").Visible);
            Assert.False(Button(form, "⚡ Generate High-Res Image").Visible);
            // The active nav button gets this purple fill; after switching back below, the same
            // button must return to the dark fill.
            Assert.Equal(Color.FromArgb(168, 85, 247), Button(form, "🎬 AI Video Studio").BackColor);
            Assert.Equal("🎬 AI Video Generation Studio Active", Field<Label>(form, "lblStatusBar").Text);

            Button(form, "🎨 AI Image Studio").PerformClick();
            Assert.Equal("image", form.ActivePage);
            Assert.True(Button(form, "⚡ Generate High-Res Image").Visible);
            Assert.Equal(Color.FromArgb(28, 32, 44), Button(form, "🎬 AI Video Studio").BackColor);
            Assert.Equal("🎨 AI Image Generation & Editing Studio Active", Field<Label>(form, "lblStatusBar").Text);
        }

        [Fact]
        public void GenerateImage_SavesPngWithPromptAndShowsIt()
        {
            MainForm form = Open();
            // One Ok answers the single success notice; Click returns each dialog's caption
            // followed by its message text, which must name the saved file.
            string notice = Click(Button(form, "⚡ Generate High-Res Image"), Ok).Single();

            // Single also proves that one click wrote exactly one AI_Image_*.png.
            string file = Directory.GetFiles(Path.Combine(form.OutputDir, "AI_Images"), "AI_Image_*.png").Single();
            Assert.Contains(file, notice);
            Assert.Equal(100, Field<ProgressBar>(form, "pbImageProgress").Value);
            using (var png = new Bitmap(file))
            {
                // With no aspect ratio chosen the image is 1344 by 768; RuleTests checks the other
                // ratios.
                Assert.Equal(new Size(1344, 768), png.Size);
                // The prompt is drawn in white in its box above the bottom edge.
                int white = 0;
                // Counts near-white pixels in a band 40 pixels in from each side and 10 to 60
                // pixels above the bottom; for 1344 by 768 the band is 1264 by 50, or 63,200
                // pixels, and more than 100 bright ones show that text was drawn there.
                for (int x = 40; x < png.Width - 40; x++)
                    for (int y = png.Height - 60; y < png.Height - 10; y++)
                        if (png.GetPixel(x, y).GetBrightness() > 0.9f) white++;
                Assert.True(white > 100);
            }
            // Assert.Same requires the canvas to hold the very Bitmap instance kept as the form's
            // preview, not a copy of it.
            Assert.Same(Field<Bitmap>(form, "currentImagePreview"), Field<Bitmap>(Find<ImageCanvasControl>(form, c => true), "image"));
        }

        [Fact]
        public void SaveImageAs_WritesPngOrJpegByNameAndNoticesMissingImage()
        {
            MainForm form = Open();
            Button save = Button(form, "💾 Save Image As...");
            // Before any image exists the click must raise this notice; Click answers it with OK
            // and returns its text.
            Assert.Contains("No generated image to save yet", Click(save, Ok).Single());

            Click(Button(form, "⚡ Generate High-Res Image"), Ok);
            string png = Path.Combine(Home, "picture.png"), jpg = Path.Combine(Home, "picture.jpg");
            // Each save click opens two dialogs in turn: the save dialog, which SaveAs fills, and
            // then a notice answered with OK.
            Click(save, SaveAs(png), Ok);
            Click(save, SaveAs(jpg), Ok);
            // The leading bytes are the PNG and JPEG file signatures, so each file was encoded in
            // the format its extension names and not merely given that name.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(png).Take(4));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(jpg).Take(2));
        }

        [Fact]
        public void OpenFolders_StartExplorerWithEachFolder()
        {
            // A fake explorer.exe is a shell script that appends its arguments to opened.txt, so
            // when the form starts explorer.exe this script runs and logs the folder it was given.
            string bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName, log = Path.Combine(Home, "opened.txt");
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$*\" >> '" + log + "'\n");
            // chmod makes the script executable; the sh script and the ':' PATH separator tie this
            // test to a Unix-like host.
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is process-wide, so the finally below puts back the old value for later tests.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                MainForm form = Open();
                Button(form, "📁 Open Images Folder").PerformClick();
                // The videos folder button is on the video page, so that page is shown before the
                // button is clicked.
                Button(form, "🎬 AI Video Studio").PerformClick();
                Button(form, "📁 Open Videos Folder").PerformClick();
                // The script runs in separate processes, so the test pumps messages until both
                // lines are logged, within the default 20 seconds.
                Pump(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
                // Lines are sorted because the two processes may append in either order; AI_Images
                // sorts before AI_Videos.
                Assert.Equal(Path.Combine(form.OutputDir, "AI_Images") + "\n" + Path.Combine(form.OutputDir, "AI_Videos"), string.Join("\n", File.ReadAllLines(log).OrderBy(l => l)));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void InsertToTimeline_SendsEachFileToEditorAndNoticesMissingFile()
        {
            var editor = StartEditor();
            MainForm form = Open();
            Click(Button(form, "⚡ Generate High-Res Image"), Ok);
            // The first insert sends the generated image, and after the switch to the video page
            // the second insert sends the generated video.
            Assert.Contains("Successfully placed media", Click(Button(form, "📥 Insert to Video Editor Timeline"), Ok).Single());
            Button(form, "🎬 AI Video Studio").PerformClick();
            Click(Button(form, "🎬 Generate AI Video Clip"), Ok);
            Click(Button(form, "📥 Insert to Video Editor Timeline"), Ok);
            Assert.Equal(new[] { form.LastGeneratedImagePath + " image 6", form.LastGeneratedVideoPath + " video 6" },
                editor.Timeline.Select(c => c.FilePath + " " + c.Type + " " + c.Duration));

            // With the video file deleted the insert ends in a notice and no third clip is added.
            File.Delete(form.LastGeneratedVideoPath);
            Assert.Contains("No media file available", Click(Button(form, "📥 Insert to Video Editor Timeline"), Ok).Single());
            Assert.Equal(2, editor.Timeline.Count);
        }

        [Fact]
        public void CaptureFrame_ShowsEditorFrameOnImagePage()
        {
            StartEditor();
            MainForm form = Open();
            Button(form, "🎬 AI Video Studio").PerformClick();
            Assert.Contains("frame received", Click(Button(form, "📸 Capture Frame from Editor"), Ok).Single());
            // Capturing from the video page switches the form to the image page, where the frame
            // is shown.
            Assert.Equal("image", form.ActivePage);
            Bitmap shown = Field<Bitmap>(Find<ImageCanvasControl>(form, c => true), "image");
            Assert.Equal(new Size(1280, 720), shown.Size);
            Assert.Equal(Color.FromArgb(20, 25, 45), shown.GetPixel(5, 5));
        }

        [Fact]
        public void Settings_SavesKeyThatTheNextStartLoads()
        {
            MainForm form = Open();
            // These are filled inside the dialog callback, which runs while the modal dialog is
            // open, and checked after Click returns.
            char masked = ' ', shown = ' ';
            // Two answers are given: the lambda drives the settings dialog itself, and Ok closes
            // the notice that follows saving.
            Click(Button(form, "⚙️ fal.ai Settings"), dialog => {
                TextBox key = Find<TextBox>(dialog, t => true);
                masked = key.PasswordChar;
                Find<CheckBox>(dialog, c => c.Text == "Show Key Characters").Checked = true;
                shown = key.PasswordChar;
                key.Text = "fal-new-key";
                Button(dialog, "Save Settings").PerformClick();
            }, Ok);
            Assert.Equal('•', masked);
            // PasswordChar '\0' means no masking, so ticking the box reveals the key.
            Assert.Equal('\0', shown);
            Assert.Equal("fal-new-key", File.ReadAllText(KeyFile));

            // Closing the form and opening a new one proves the key is read back from KeyFile at
            // start.
            form.Close();
            Assert.Equal("fal-new-key", Open().FalApiKey);
        }

        [Fact]
        public void Licence_ShowsTrialRefusesInvalidKeyAndDeactivates()
        {
            // Ui points XDG_CONFIG_HOME at Home/config, so this licence file exists for this test
            // only.
            string licence = Path.Combine(Directory.CreateDirectory(Path.Combine(Home, "config", "SeldarenTechnology")).FullName, "seldaren_video_ai_license.json");
            // A trial key is saved so that the dialog opens in trial mode with that key already
            // filled in.
            File.WriteAllText(licence, "{\"license_key\":\"SELDAREN-VID-TRIAL-00000000\"}");
            MainForm form = Open();
            Button header = Button(form, "🔑 License PRO ($29.00)");
            string status = null, savedKey = null, refusal = null, deactivated = null;
            bool kept = false, removed = false;
            // Every step runs inside one callback because the licence dialog is modal; the refusal
            // and the deactivation report in lblMsg instead of opening new dialogs, and the
            // callback closes the dialog itself.
            Click(header, dialog => {
                status = Field<Label>(dialog, "lblStatus").Text;
                savedKey = Field<TextBox>(dialog, "txtKey").Text;
                Field<TextBox>(dialog, "txtKey").Text = "SELDAREN-VID-ABCDEF12-00000000";
                Button(dialog, "⚡ Activate PRO").PerformClick();
                refusal = Field<Label>(dialog, "lblMsg").Text;
                // A refused key must leave the existing licence file in place, while Deactivate
                // below must delete it.
                kept = File.Exists(licence);
                Button(dialog, "Deactivate").PerformClick();
                deactivated = Field<Label>(dialog, "lblMsg").Text;
                removed = !File.Exists(licence);
                dialog.Close();
            });
            Assert.StartsWith("⚠\uFE0F Trial Mode", status);
            Assert.Equal("SELDAREN-VID-TRIAL-00000000", savedKey);
            Assert.Equal("❌ Invalid license key format or signature for SyreRa.", refusal);
            Assert.True(kept);
            Assert.Equal("License deactivated. Reverted to trial mode.", deactivated);
            Assert.True(removed);
            // The header button keeps its label after deactivation.
            Assert.Equal("🔑 License PRO ($29.00)", header.Text);
        }

        [Fact]
        public void GenerateVideo_CapsTenSecondsInTrialWritesArtifactAndPlays()
        {
            MainForm form = Open();
            Button(form, "🎬 AI Video Studio").PerformClick();
            // The duration list is found by one of its items, and index 1 picks a length that the
            // trial caps.
            Find<ComboBox>(form, c => c.Items.Contains("10 Seconds (Extended Motion)")).SelectedIndex = 1;
            // Two notices follow in order: the trial limit and then completion.
            var notices = Click(Button(form, "🎬 Generate AI Video Clip"), Ok, Ok);

            Assert.StartsWith("Trial Limit Enforced", notices[0]);
            Assert.StartsWith("Video Generation Complete", notices[1]);
            string file = Directory.GetFiles(Path.Combine(form.OutputDir, "AI_Videos"), "AI_Video_*.mp4").Single();
            // The generated .mp4 holds readable text that lists tier, prompt, model and duration,
            // so its content is checked as a string.
            string artifact = File.ReadAllText(file);
            Assert.Contains("Tier: Free Trial (Watermarked 5s Preview)", artifact);
            Assert.Contains("Prompt: Smooth cinematic drone tracking shot", artifact);
            Assert.Contains("Model: Luma Dream Machine v1.5 (fal-ai/luma-dream-machine)", artifact);
            Assert.Contains("Duration: 5s", artifact);
            // The cap also shows in the player, where the clip lasts 5 seconds.
            Assert.Equal(5.0, form.GetVideoTotalDuration());
            // Playback starts without Play being pressed, so the time passes 0.1 s while messages
            // are pumped.
            Pump(() => form.GetVideoCurrentTime() > 0.1);
        }

        [Fact]
        public void PlayPause_AdvancesAndWrapsAtClipLengthThenStops()
        {
            MainForm form = Open();
            Button(form, "🎬 AI Video Studio").PerformClick();
            Button play = Button(form, "▶ Play / Pause");
            play.PerformClick();
            // Playing switches the label to pause; pausing below shows "▶ Play", not the starting
            // label.
            Assert.Equal("⏸ Pause", play.Text);
            double latest = 0, before = 0;
            // Samples the play time on each pump until it drops, which marks the wrap back to the
            // start; before then holds the last time before the wrap, and up to 40 seconds are
            // allowed.
            Pump(() => { before = latest; latest = form.GetVideoCurrentTime(); return latest < before; }, 40);
            // The last time before the wrap must lie within 0.1 s of the clip's end at 5 seconds.
            Assert.InRange(before, 4.9, 5.0);

            play.PerformClick();
            Assert.Equal("▶ Play", play.Text);
            double stopped = form.GetVideoCurrentTime();
            // Wait keeps pumping messages for 300 ms, so a running timer would have moved the
            // time; equality shows that playback stopped.
            Wait(300);
            Assert.Equal(stopped, form.GetVideoCurrentTime());
        }

        [Fact]
        public void SaveVideoAs_CopiesClipAndNoticesMissingClip()
        {
            MainForm form = Open();
            Button(form, "🎬 AI Video Studio").PerformClick();
            Button save = Button(form, "💾 Save Video As...");
            Assert.Contains("No generated video to save yet", Click(save, Ok).Single());

            Click(Button(form, "🎬 Generate AI Video Clip"), Ok);
            string copy = Path.Combine(Home, "clip.mp4");
            Click(save, SaveAs(copy), Ok);
            // The copy must match the generated file's text exactly.
            Assert.Equal(File.ReadAllText(form.LastGeneratedVideoPath), File.ReadAllText(copy));
        }
    }
}
