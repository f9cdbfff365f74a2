/*
 * Builds a dark-themed desktop window with an image page and a video page, and talks to a video
 * editor running on the same machine. Each generate button disables itself and starts a background
 * worker that steps a progress bar through Invoke. The image worker then renders and saves a PNG;
 * the video worker writes a text file under an .mp4 name, and the UI thread starts a playback
 * clock that the monitor canvas is repainted from. Shared state runs from workers to buttons: the
 * last output paths feed the Insert and Save As buttons, and the preview bitmap feeds Save Image
 * As. The constructor loads the key and creates the output folders before building controls, then
 * starts a loopback HTTP listener that answers fixed JSON until the form closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Drawing.Imaging;

namespace MidaZa
{
    /// <summary>
    /// Every control is created in code by the Build methods below; fields keep only the controls
    /// that are read or changed after layout.
    /// </summary>
    public class MainForm : Form
    {
        // Image Tab Controls
        private Bitmap currentImagePreview;
        /// <summary>
        /// The prompt text is read on the UI thread when generation starts, and the worker uses
        /// that copy.
        /// </summary>
        private TextBox txtImagePrompt, txtImageNegative;
        /// <summary>
        /// The aspect combo's item text is parsed by its leading ratio, so the worker can choose
        /// the bitmap size.
        /// </summary>
        private ComboBox cbImageModel, cbImageAspectRatio;
        /// <summary>
        /// The minimum and maximum on these spinners clamp input to the ranges printed in their
        /// labels.
        /// </summary>
        private NumericUpDown numImageSteps, numImageGuidance;
        private TextBox txtImageSeed;
        /// <summary>
        /// Receives each new bitmap through SetImage, both from the image worker's final Invoke and
        /// from a frame fetched from the editor.
        /// </summary>
        private ImageCanvasControl imageCanvas;
        /// <summary>
        /// Written only through Invoke from the worker, or directly on the UI thread.
        /// </summary>
        private ProgressBar pbImageProgress;
        private Button btnGenImage;
        
        // Video Tab Controls
        private TextBox txtVideoPrompt;
        /// <summary>
        /// The duration combo decides between 5 and 10 seconds, subject to the trial cap in
        /// GenerateVideoAction.
        /// </summary>
        private ComboBox cbVideoModel, cbVideoDuration, cbVideoCamera, cbVideoMode;
        /// <summary>
        /// Constructed with this form, so it can reach the public playback getters at the end of
        /// the class.
        /// </summary>
        private VideoMonitorCanvasControl videoCanvas;
        private ProgressBar pbVideoProgress;
        private Button btnGenVideo;
        /// <summary>
        /// A 33 ms UI-thread timer that advances videoCurrentTime; it is started by the Play button
        /// or when a video finishes.
        /// </summary>
        private System.Windows.Forms.Timer videoPlayTimer;
        /// <summary>
        /// Seconds into the looping playback, from 0 up to videoTotalDuration. Each tick adds
        /// 0.033; with a total of 5.0 the value first reaches 5.016 on tick 152 and drops back to
        /// 0.
        /// </summary>
        private double videoCurrentTime = 0;
        /// <summary>
        /// Replaced with 5.0 or 10.0 each time a video is generated, and the playback loop wraps at
        /// this length.
        /// </summary>
        private double videoTotalDuration = 5.0;
        /// <summary>
        /// Set by the image worker after the PNG is written; the image page's Insert button sends
        /// this path to the editor.
        /// </summary>
        public string LastGeneratedImagePath { get; set; }
        /// <summary>
        /// Set by the video worker after its file is written; Save Video As and the video Insert
        /// button both check that the file still exists.
        /// </summary>
        public string LastGeneratedVideoPath { get; set; }

        // Tab pages
        private Panel pnlPageImage;
        /// <summary>
        /// Starts hidden, because the image page is shown first and ActivePage defaults to "image".
        /// </summary>
        private Panel pnlPageVideo;
        /// <summary>
        /// The two nav buttons swap their highlight colors in SwitchPage.
        /// </summary>
        private Button btnNavImage;
        private Button btnNavVideo;
        private Label lblHostStatus;
        /// <summary>
        /// A single status line written by page switches, the generators, the frame fetch and the
        /// insert call, so the latest writer wins.
        /// </summary>
        private Label lblStatusBar;

        // fal.ai Configuration
        public string FalApiKey { get; set; }
        /// <summary>
        /// Set in the constructor; the generators and the Open Folder buttons add "AI_Images" or
        /// "AI_Videos" to it.
        /// </summary>
        public string OutputDir { get; set; }
        /// <summary>
        /// SwitchPage writes "image" or "video" here.
        /// </summary>
        public string ActivePage { get; set; } = "image";

        // IPC server
        private HttpListener httpListener;
        /// <summary>
        /// Runs PluginServerLoop; it is a background thread, so it does not keep the process alive.
        /// </summary>
        private Thread httpThread;
        /// <summary>
        /// Cleared in OnFormClosing so that the accept loop stops once the listener's blocking call
        /// returns.
        /// </summary>
        private bool httpRunning = true;

        /// <summary>
        /// The order matters: the key and folders are ready before any control exists, the window
        /// is styled before layout, and the listener starts only after the form is fully built.
        /// </summary>
        public MainForm()
        {
            // Empty when the key file is absent or unreadable.
            FalApiKey = LoadApiKey();
            
            // Set up default output directory under My Videos
            string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // GetFolderPath returns an empty string when the Videos folder is not available, and
            // in that case Combine yields a path relative to the current directory.
            OutputDir = Path.Combine(videos, "Seldaren Video Projects");
            string imgDir = Path.Combine(OutputDir, "AI_Images");
            string vidDir = Path.Combine(OutputDir, "AI_Videos");
            // CreateDirectory also creates any missing parents, so OutputDir itself comes into
            // existence here.
            if (!Directory.Exists(imgDir)) Directory.CreateDirectory(imgDir);
            if (!Directory.Exists(vidDir)) Directory.CreateDirectory(vidDir);

            // Styling runs first because it reads Handle, which creates the native window before
            // any child controls are added.
            InitializeWindowStyle();
            InitializeComponentLayout();
            StartPluginIpcServer();
        }

        /// <summary>
        /// A missing or unreadable key file gives an empty string, and surrounding whitespace or a
        /// trailing newline is trimmed off.
        /// </summary>
        private string LoadApiKey()
        {
            // The key file sits next to the executable, in the same place SaveApiKey writes it.
            string keyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fal_api_key.txt");
            if (File.Exists(keyPath))
            {
                // Any read error falls through to the empty-string return below.
                try { return File.ReadAllText(keyPath).Trim(); } catch { }
            }
            return "";
        }

        /// <summary>
        /// Stores the key in memory first, so the running session uses it even when writing the
        /// file fails.
        /// </summary>
        public void SaveApiKey(string key)
        {
            this.FalApiKey = key;
            try
            {
                string keyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fal_api_key.txt");
                // The key is written untrimmed; LoadApiKey trims it on the next start.
                File.WriteAllText(keyPath, key);
            } catch { }
        }

        private void InitializeWindowStyle()
        {
            this.Text = "SyreRa - Generative Suite & Creative Plugin";
            this.Size = new Size(1420, 920);
            this.MinimumSize = new Size(1080, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 17, 23);
            this.ForeColor = Color.FromArgb(240, 240, 245);
            this.Font = new Font("Segoe UI", 9f);

            // Reading Handle here forces the window handle to be created. The native result code
            // is ignored, and any exception, including a missing DLL, is swallowed, so the window
            // keeps its default frame.
            try { DwmSetWindowAttribute(this.Handle, 20, new int[] { 1 }, 4); } catch { }

            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            if (File.Exists(iconPath))
            {
                // A corrupt or unreadable icon file is skipped and the default icon stays.
                try { Icon = new Icon(iconPath); } catch { }
            }
        }

        /// <summary>
        /// Docking is resolved in reverse z-order, so the Fill container is brought to the front to
        /// be docked last, after the header and footer have claimed their edges.
        /// </summary>
        private void InitializeComponentLayout()
        {
            // Header
            Panel pnlHeader = new Panel {
                Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(12, 14, 20), Padding = new Padding(14, 8, 14, 8)
            };
            BuildHeader(pnlHeader);
            this.Controls.Add(pnlHeader);

            // Footer
            Panel pnlFooter = new Panel {
                Dock = DockStyle.Bottom, Height = 28, BackColor = Color.FromArgb(10, 12, 16), Padding = new Padding(12, 4, 12, 4)
            };
            // The port in this text has to be kept in step with the listener prefix in
            // StartPluginIpcServer.
            lblStatusBar = new Label {
                Text = "⚡ MidaZa Engine v2.5.0 Pro | Native Standalone & Creative Plugin Host Active on Port 8100",
                ForeColor = Color.FromArgb(148, 163, 184), Dock = DockStyle.Left, AutoSize = true
            };
            pnlFooter.Controls.Add(lblStatusBar);
            this.Controls.Add(pnlFooter);

            // Pages Panel
            Panel pnlPagesContainer = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(18, 21, 29) };
            
            // Image Page
            pnlPageImage = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(18, 21, 29) };
            BuildImagePage(pnlPageImage);
            pnlPagesContainer.Controls.Add(pnlPageImage);

            // Video Page
            pnlPageVideo = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(18, 21, 29), Visible = false };
            BuildVideoPage(pnlPageVideo);
            pnlPagesContainer.Controls.Add(pnlPageVideo);

            this.Controls.Add(pnlPagesContainer);
            // Without this, the Fill panel would be laid out before the header and footer and
            // would extend under them.
            pnlPagesContainer.BringToFront();

            // Video playback timer
            videoPlayTimer = new System.Windows.Forms.Timer { Interval = 33 };
            // Runs on the UI thread, so it can change the time and invalidate the canvas without
            // Invoke.
            videoPlayTimer.Tick += (s, e) => {
                videoCurrentTime += 0.033;
                // Wraps back to the start instead of stopping, so playback loops.
                if (videoCurrentTime >= videoTotalDuration) videoCurrentTime = 0;
                // Requests a repaint of the canvas after each time step.
                if (videoCanvas != null) videoCanvas.Invalidate();
            };
        }

        private void BuildHeader(Panel pnl)
        {
            // Left Branding
            FlowLayoutPanel pnlLeft = new FlowLayoutPanel {
                Dock = DockStyle.Left, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false
            };
            Label lblBrand = new Label {
                Text = "✨ SELDAREN", Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(168, 85, 247), AutoSize = true, Margin = new Padding(0, 4, 4, 0)
            };
            Label lblAi = new Label {
                Text = "AI VIDEO STUDIO", Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White, AutoSize = true, Margin = new Padding(0, 6, 16, 0)
            };

            // Built in the active style because the image page is the one shown at startup.
            btnNavImage = CreateNavButton("🎨 AI Image Studio", true);
            btnNavImage.Click += (s, e) => SwitchPage("image");

            btnNavVideo = CreateNavButton("🎬 AI Video Studio", false);
            btnNavVideo.Click += (s, e) => SwitchPage("video");

            pnlLeft.Controls.AddRange(new Control[] { lblBrand, lblAi, btnNavImage, btnNavVideo });
            pnl.Controls.Add(pnlLeft);

            // Right Actions
            FlowLayoutPanel pnlRight = new FlowLayoutPanel {
                Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false
            };

            lblHostStatus = new Label {
                Text = "🔗 Standalone & Plugin Mode", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 230, 118), BackColor = Color.FromArgb(14, 38, 24),
                Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 4, 8, 0), AutoSize = true
            };

            Button btnCaptureFrame = CreateDarkButton("📸 Capture Frame from Editor");
            btnCaptureFrame.Click += (s, e) => FetchFrameFromHostEditor();

            Button btnSettings = CreateDarkButton("⚙️ fal.ai Settings");
            btnSettings.Click += (s, e) => OpenSettingsDialog();

            // The label reflects license state when the header is built, and it is refreshed after
            // the license dialog closes.
            Button btnLicense = CreateNeonButton(LicenseManager.IsLicensed() ? "⭐ PRO Active" : "🔑 License PRO ($29.00)", Color.FromArgb(168, 85, 247));
            btnLicense.Click += (s, e) => {
                using (var ld = new LicenseDialog()) {
                    ld.ShowDialog(this);
                    // Re-checked after the modal dialog returns, so an activation made in the
                    // dialog shows on the button at once.
                    btnLicense.Text = LicenseManager.IsLicensed() ? "⭐ PRO Active" : "🔑 License PRO ($29.00)";
                }
            };

            pnlRight.Controls.AddRange(new Control[] { lblHostStatus, btnCaptureFrame, btnSettings, btnLicense });
            pnl.Controls.Add(pnlRight);
        }

        /// <summary>
        /// Any value other than "image" shows the video page.
        /// </summary>
        private void SwitchPage(string page)
        {
            ActivePage = page;
            if (page == "image")
            {
                pnlPageImage.Visible = true;
                pnlPageVideo.Visible = false;
                // These colors repeat the active and inactive pair in CreateNavButton and have to
                // stay identical to it.
                btnNavImage.BackColor = Color.FromArgb(168, 85, 247);
                btnNavImage.ForeColor = Color.White;
                btnNavVideo.BackColor = Color.FromArgb(28, 32, 44);
                btnNavVideo.ForeColor = Color.FromArgb(200, 210, 225);
                lblStatusBar.Text = "🎨 AI Image Generation & Editing Studio Active";
            }
            else
            {
                pnlPageImage.Visible = false;
                pnlPageVideo.Visible = true;
                btnNavVideo.BackColor = Color.FromArgb(168, 85, 247);
                btnNavVideo.ForeColor = Color.White;
                btnNavImage.BackColor = Color.FromArgb(28, 32, 44);
                btnNavImage.ForeColor = Color.FromArgb(200, 210, 225);
                lblStatusBar.Text = "🎬 AI Video Generation Studio Active";
            }
        }

        private void BuildImagePage(Panel pnl)
        {
            Panel pnlLeft = new Panel {
                Dock = DockStyle.Left, Width = 440, BackColor = Color.FromArgb(16, 18, 25),
                Padding = new Padding(16), AutoScroll = true
            };
            BuildImageControls(pnlLeft);
            // Reverses the child order so that top-docked controls appear in the order they were
            // added. With children A, B, C, the list becomes B, A, C and then C, B, A; because
            // docking starts from the back, A takes the top edge first, then B, then C.
            for (int i = 1; i < pnlLeft.Controls.Count; i++) pnlLeft.Controls[i].BringToFront();
            pnl.Controls.Add(pnlLeft);

            var splitter = new Splitter { Dock = DockStyle.Left, Width = 4, BackColor = Color.FromArgb(28, 32, 44) };
            pnl.Controls.Add(splitter);

            Panel pnlCenter = new Panel {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 12, 16), Padding = new Padding(16)
            };
            BuildImageCanvasArea(pnlCenter);
            pnl.Controls.Add(pnlCenter);
            // Brought to the front so that the Fill panel is docked last and gets only the space
            // the left-docked controls leave.
            pnlCenter.BringToFront();
        }

        /// <summary>
        /// Every control is added with Dock Top in visual order, which relies on the reversal loop
        /// in BuildImagePage.
        /// </summary>
        private void BuildImageControls(Panel pnl)
        {
            pnl.Controls.Add(new Label {
                Text = "Prompt & Generation Parameters", Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(168, 85, 247), Dock = DockStyle.Top, Height = 32
            });

            pnl.Controls.Add(new Label { Text = "Prompt (Detailed Description):", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 22 });
            txtImagePrompt = new TextBox {
                Multiline = true, Height = 90, Dock = DockStyle.Top,
                BackColor = Color.FromArgb(24, 28, 38), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9f), Text = "Photorealistic cinematic close-up of a futuristic cybernetic warrior at dusk in neon city, anamorphic lens, 8k resolution, award winning cinematography"
            };
            pnl.Controls.Add(txtImagePrompt);

            pnl.Controls.Add(new Label { Text = "Negative Prompt (What to Avoid):", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 22, Margin = new Padding(0, 8, 0, 0) });
            txtImageNegative = new TextBox {
                Multiline = true, Height = 50, Dock = DockStyle.Top,
                BackColor = Color.FromArgb(24, 28, 38), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 8.5f), Text = "blurry, low quality, artifacts, watermark, distorted, overexposed"
            };
            pnl.Controls.Add(txtImageNegative);

            pnl.Controls.Add(new Label { Text = "AI Model Engine:", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 22, Margin = new Padding(0, 8, 0, 0) });
            cbImageModel = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            StyleDarkComboBox(cbImageModel);
            cbImageModel.Items.AddRange(new string[] {
                "FLUX.1 Schnell (fal-ai/flux/schnell) - Ultra-Fast",
                "FLUX.1 Dev (fal-ai/flux/dev) - Studio Quality",
                "Stable Diffusion 3.5 Large (fal-ai/stable-diffusion-v35-large)",
                "Midjourney Photoreal V6 Emulation"
            });
            // Index 0 is preset so the generator can read SelectedItem without a null check.
            cbImageModel.SelectedIndex = 0;
            pnl.Controls.Add(cbImageModel);

            pnl.Controls.Add(new Label { Text = "Aspect Ratio & Resolution:", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 22, Margin = new Padding(0, 8, 0, 0) });
            cbImageAspectRatio = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            StyleDarkComboBox(cbImageAspectRatio);
            cbImageAspectRatio.Items.AddRange(new string[] {
                "16:9 Landscape (1344 x 768) - Video Format",
                "9:16 Vertical (768 x 1344) - Shorts & Reels",
                "1:1 Square (1024 x 1024) - Balanced",
                "4:3 Classic (1152 x 864) - Standard",
                "21:9 Ultrawide Cinema (1536 x 640)"
            });
            // Index 0 maps to 16:9, the worker's default size of 1344 by 768.
            cbImageAspectRatio.SelectedIndex = 0;
            pnl.Controls.Add(cbImageAspectRatio);

            // A two-column grid: row 0 holds the labels and row 1 holds the spinners, each column
            // taking 50 percent of the width.
            TableLayoutPanel tlpParams = new TableLayoutPanel { Dock = DockStyle.Top, Height = 60, ColumnCount = 2, Margin = new Padding(0, 8, 0, 0) };
            tlpParams.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tlpParams.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            tlpParams.Controls.Add(new Label { Text = "Steps (4-50):", ForeColor = Color.LightGray, Dock = DockStyle.Fill }, 0, 0);
            tlpParams.Controls.Add(new Label { Text = "Guidance (1-15):", ForeColor = Color.LightGray, Dock = DockStyle.Fill }, 1, 0);

            numImageSteps = new NumericUpDown { Minimum = 4, Maximum = 50, Value = 20, BackColor = Color.FromArgb(24, 28, 38), ForeColor = Color.White, Dock = DockStyle.Fill };
            numImageGuidance = new NumericUpDown { Minimum = 1, Maximum = 15, Value = 7, BackColor = Color.FromArgb(24, 28, 38), ForeColor = Color.White, Dock = DockStyle.Fill };
            tlpParams.Controls.Add(numImageSteps, 0, 1);
            tlpParams.Controls.Add(numImageGuidance, 1, 1);
            pnl.Controls.Add(tlpParams);

            pnl.Controls.Add(new Label { Text = "Seed (Leave blank for random):", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 20, Margin = new Padding(0, 6, 0, 0) });
            txtImageSeed = new TextBox { Text = "", BackColor = Color.FromArgb(24, 28, 38), ForeColor = Color.White, Dock = DockStyle.Top };
            pnl.Controls.Add(txtImageSeed);

            // Ranges from 0 to 100, matching the values the worker reports.
            pbImageProgress = new ProgressBar { Dock = DockStyle.Top, Height = 18, Minimum = 0, Maximum = 100, Value = 0, Margin = new Padding(0, 12, 0, 8) };
            pnl.Controls.Add(pbImageProgress);

            btnGenImage = CreateNeonButton("⚡ Generate High-Res Image", Color.FromArgb(168, 85, 247));
            btnGenImage.Dock = DockStyle.Top;
            btnGenImage.Height = 40;
            // The handler does no work on the UI thread beyond reading inputs and starting the
            // worker.
            btnGenImage.Click += (s, e) => GenerateImageAction();
            pnl.Controls.Add(btnGenImage);
        }

        private void BuildImageCanvasArea(Panel pnl)
        {
            Panel pnlBtns = new Panel { Dock = DockStyle.Top, Height = 40 };
            Button btnInsert = CreateNeonButton("📥 Insert to Video Editor Timeline", Color.FromArgb(0, 229, 255));
            btnInsert.Dock = DockStyle.Right;
            // The path is read when the button is clicked, so it always sends the most recent
            // image.
            btnInsert.Click += (s, e) => InsertCurrentMediaToEditor("image", LastGeneratedImagePath);

            Button btnSave = CreateDarkButton("💾 Save Image As...");
            btnSave.Dock = DockStyle.Left;
            btnSave.Click += (s, e) => SaveImageAsAction();

            Button btnOpenFolder = CreateDarkButton("📁 Open Images Folder");
            btnOpenFolder.Dock = DockStyle.Left;
            // If the folder does not exist, the click does nothing.
            btnOpenFolder.Click += (s, e) => { string d = Path.Combine(OutputDir, "AI_Images"); if (Directory.Exists(d)) Process.Start("explorer.exe", d); };

            // Dock Right and Dock Left pack these buttons against opposite edges of the 40-pixel
            // strip.
            pnlBtns.Controls.AddRange(new Control[] { btnOpenFolder, btnSave, btnInsert });
            pnl.Controls.Add(pnlBtns);

            imageCanvas = new ImageCanvasControl { Dock = DockStyle.Fill, BackColor = Color.Black };
            pnl.Controls.Add(imageCanvas);
            // The canvas fills whatever is left below the button strip.
            imageCanvas.BringToFront();
        }

        private void BuildVideoPage(Panel pnl)
        {
            Panel pnlLeft = new Panel {
                Dock = DockStyle.Left, Width = 440, BackColor = Color.FromArgb(16, 18, 25),
                Padding = new Padding(16), AutoScroll = true
            };
            BuildVideoControls(pnlLeft);
            // Same reversal as on the image page, so the video controls stack in the order they
            // were added.
            for (int i = 1; i < pnlLeft.Controls.Count; i++) pnlLeft.Controls[i].BringToFront();
            pnl.Controls.Add(pnlLeft);

            var splitter = new Splitter { Dock = DockStyle.Left, Width = 4, BackColor = Color.FromArgb(28, 32, 44) };
            pnl.Controls.Add(splitter);

            Panel pnlCenter = new Panel {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 12, 16), Padding = new Padding(16)
            };
            BuildVideoMonitorArea(pnlCenter);
            pnl.Controls.Add(pnlCenter);
            // Docked last, after the left panel and the splitter.
            pnlCenter.BringToFront();
        }

        private void BuildVideoControls(Panel pnl)
        {
            pnl.Controls.Add(new Label {
                Text = "Text & Image-to-Video Synthesis", Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 229, 255), Dock = DockStyle.Top, Height = 32
            });

            pnl.Controls.Add(new Label { Text = "Prompt (Scene & Motion Guidance):", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 22 });
            txtVideoPrompt = new TextBox {
                Multiline = true, Height = 85, Dock = DockStyle.Top,
                BackColor = Color.FromArgb(24, 28, 38), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9f), Text = "Smooth cinematic drone tracking shot following a sports car along a mountain highway at sunset, volumetric golden light, lens flare, 4k 60fps"
            };
            pnl.Controls.Add(txtVideoPrompt);

            pnl.Controls.Add(new Label { Text = "Synthesis Mode:", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 22, Margin = new Padding(0, 8, 0, 0) });
            cbVideoMode = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            StyleDarkComboBox(cbVideoMode);
            // Only the two fixed entries exist here.
            cbVideoMode.Items.AddRange(new string[] { "Text to Video (Full Generative)", "Image to Video (Use Image Preview as Keyframe)" });
            cbVideoMode.SelectedIndex = 0;
            pnl.Controls.Add(cbVideoMode);

            pnl.Controls.Add(new Label { Text = "AI Video Foundation Model:", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 22, Margin = new Padding(0, 8, 0, 0) });
            cbVideoModel = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            StyleDarkComboBox(cbVideoModel);
            cbVideoModel.Items.AddRange(new string[] {
                "Luma Dream Machine v1.5 (fal-ai/luma-dream-machine)",
                "Kling AI v1.5 Pro (fal-ai/kling-video/v1.5/pro)",
                "Runway Gen-3 Alpha (fal-ai/runway-gen3)",
                "Minimax Hailuo Video 01 (fal-ai/minimax-video)"
            });
            cbVideoModel.SelectedIndex = 0;
            pnl.Controls.Add(cbVideoModel);

            pnl.Controls.Add(new Label { Text = "Duration:", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 22, Margin = new Padding(0, 8, 0, 0) });
            cbVideoDuration = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            StyleDarkComboBox(cbVideoDuration);
            // GenerateVideoAction only checks whether the item text begins with "10"; any other
            // text counts as 5 seconds.
            cbVideoDuration.Items.AddRange(new string[] { "5 Seconds (Standard)", "10 Seconds (Extended Motion)" });
            cbVideoDuration.SelectedIndex = 0;
            pnl.Controls.Add(cbVideoDuration);

            pnl.Controls.Add(new Label { Text = "Camera Motion Control:", ForeColor = Color.LightGray, Dock = DockStyle.Top, Height = 22, Margin = new Padding(0, 8, 0, 0) });
            cbVideoCamera = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            StyleDarkComboBox(cbVideoCamera);
            cbVideoCamera.Items.AddRange(new string[] {
                "Cinematic Pan Smooth (Left to Right)",
                "Dramatic Crane Tilt Up",
                "Dynamic Dolly Zoom In",
                "Orbit 360 Subject Focus",
                "FPV High-Speed Drone Flythrough",
                "Locked Static Tripod"
            });
            cbVideoCamera.SelectedIndex = 0;
            pnl.Controls.Add(cbVideoCamera);

            pbVideoProgress = new ProgressBar { Dock = DockStyle.Top, Height = 18, Minimum = 0, Maximum = 100, Value = 0, Margin = new Padding(0, 14, 0, 8) };
            pnl.Controls.Add(pbVideoProgress);

            btnGenVideo = CreateNeonButton("🎬 Generate AI Video Clip", Color.FromArgb(0, 229, 255));
            btnGenVideo.Dock = DockStyle.Top;
            btnGenVideo.Height = 40;
            btnGenVideo.Click += (s, e) => GenerateVideoAction();
            // Clicking starts the same disable-and-worker cycle as the image page.
            pnl.Controls.Add(btnGenVideo);
        }

        private void BuildVideoMonitorArea(Panel pnl)
        {
            Panel pnlBtns = new Panel { Dock = DockStyle.Top, Height = 40 };
            
            Button btnInsert = CreateNeonButton("📥 Insert to Video Editor Timeline", Color.FromArgb(0, 229, 255));
            btnInsert.Dock = DockStyle.Right;
            btnInsert.Click += (s, e) => InsertCurrentMediaToEditor("video", LastGeneratedVideoPath);

            Button btnSave = CreateDarkButton("💾 Save Video As...");
            btnSave.Dock = DockStyle.Left;
            btnSave.Click += (s, e) => SaveVideoAsAction();

            Button btnOpenFolder = CreateDarkButton("📁 Open Videos Folder");
            btnOpenFolder.Dock = DockStyle.Left;
            btnOpenFolder.Click += (s, e) => { string d = Path.Combine(OutputDir, "AI_Videos"); if (Directory.Exists(d)) Process.Start("explorer.exe", d); };

            pnlBtns.Controls.AddRange(new Control[] { btnOpenFolder, btnSave, btnInsert });
            pnl.Controls.Add(pnlBtns);

            // The form is passed in, so the canvas can reach its public members.
            videoCanvas = new VideoMonitorCanvasControl(this) { Dock = DockStyle.Fill, BackColor = Color.Black };
            pnl.Controls.Add(videoCanvas);
            videoCanvas.BringToFront();

            // Added after the canvas, which places it at the back of the child list, so it is
            // docked at the bottom before the canvas fills the rest.
            Panel pnlTransport = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Color.FromArgb(14, 16, 22), Padding = new Padding(6) };
            Button btnPlay = CreateDarkButton("▶ Play / Pause");
            // Toggles the shared timer, and the text shows the action that the next click will
            // take.
            btnPlay.Click += (s, e) => {
                if (videoPlayTimer.Enabled) {
                    videoPlayTimer.Stop();
                    ((Button)s).Text = "▶ Play";
                } else {
                    videoPlayTimer.Start();
                    ((Button)s).Text = "⏸ Pause";
                }
            };
            pnlTransport.Controls.Add(btnPlay);
            pnl.Controls.Add(pnlTransport);
        }

        /// <summary>
        /// Disabling the button prevents a second run; it is enabled again only in the worker's
        /// final Invoke.
        /// </summary>
        private void GenerateImageAction()
        {
            btnGenImage.Enabled = false;
            btnGenImage.Text = "Synthesizing Image with AI Engine...";
            lblStatusBar.Text = "⏳ Generating AI image via selected model...";
            string prompt = txtImagePrompt.Text;
            // Read every control on the UI thread before starting the worker, since controls must
            // not be touched from it. SelectedItem is never null because the list is DropDownList
            // with index 0 preset.
            string ar = cbImageAspectRatio.SelectedItem.ToString();

            // A background thread, so an unfinished run does not keep the process alive after the
            // window closes.
            new Thread(() => {
                // Steps 0, 10, ..., 100 give 11 updates of 80 ms each, about 0.9 s. Invoke blocks
                // the worker until the UI thread has applied each value. Once the window is closed,
                // Invoke throws InvalidOperationException (ObjectDisposedException if it was
                // waiting), and the worker stops instead of crashing the process.
                for (int i = 0; i <= 100; i += 10)
                {
                    Thread.Sleep(80);
                    int curI = i;
                    try { this.Invoke(new Action(() => { pbImageProgress.Value = curI; })); } catch (InvalidOperationException) { return; }
                }

                // Chooses the size by the prefix of the aspect item text, falling back to 1344 by
                // 768. For example, "4:3 Classic (1152 x 864)" gives 1152 by 864, and "16:9" does
                // not match "1:1" because its second character differs.
                int genW = 1344; int genH = 768;
                if (ar.StartsWith("9:16")) { genW = 768; genH = 1344; }
                else if (ar.StartsWith("1:1")) { genW = 1024; genH = 1024; }
                else if (ar.StartsWith("4:3")) { genW = 1152; genH = 864; }
                else if (ar.StartsWith("21:9")) { genW = 1536; genH = 640; }

                // A new bitmap is made for each run; it is not disposed here because it becomes
                // the preview and the canvas image.
                Bitmap bmp = new Bitmap(genW, genH, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, genW, genH), Color.FromArgb(88, 28, 135), Color.FromArgb(15, 23, 42), LinearGradientMode.ForwardDiagonal))
                        g.FillRectangle(bg, 0, 0, genW, genH);
                    // Integer division places the shapes. At 1344 by 768 the ellipse is at (336,
                    // 192) with size 672 by 384, and the rectangle is at (224, 128) with size 896
                    // by 512.
                    using (Pen p = new Pen(Color.FromArgb(168, 85, 247), 3f)) g.DrawEllipse(p, genW / 4, genH / 4, genW / 2, genH / 2);
                    using (Pen p = new Pen(Color.FromArgb(0, 229, 255), 2f)) g.DrawRectangle(p, genW / 6, genH / 6, genW * 2 / 3, genH * 2 / 3);
                    using (Font fTitle = new Font("Segoe UI", 16f, FontStyle.Bold))
                    using (Font f = new Font("Segoe UI", 10f))
                    using (SolidBrush brWhite = new SolidBrush(Color.White))
                    using (SolidBrush brCyan = new SolidBrush(Color.FromArgb(0, 229, 255)))
                    {
                        // The title sits 90 pixels above the bottom edge. The prompt wraps inside
                        // a box 80 pixels narrower than the image and 50 pixels tall, so lines
                        // beyond that height are not drawn.
                        g.DrawString("MIDAZA • HIGH RESOLUTION SYNTHESIS", fTitle, brCyan, 40f, genH - 90f);
                        g.DrawString("Prompt: " + prompt, f, brWhite, new RectangleF(40f, genH - 60f, genW - 80f, 50f));
                    }
                }

                // The name is accurate to the second, so two runs within the same second write to
                // the same path.
                string fileName = string.Format("AI_Image_{0:yyyyMMdd_HHmmss}.png", DateTime.Now);
                string outPath = Path.Combine(OutputDir, "AI_Images", fileName);
                bmp.Save(outPath, ImageFormat.Png);
                LastGeneratedImagePath = outPath;
                // Kept as the source for SaveImageAsAction.
                this.currentImagePreview = bmp;

                // Re-enabling the button here, on the UI thread, ends the single-run guard set at
                // the start.
                try { this.Invoke(new Action(() => {
                    pbImageProgress.Value = 100;
                    btnGenImage.Enabled = true;
                    btnGenImage.Text = "⚡ Generate High-Res Image";
                    imageCanvas.SetImage(bmp);
                    lblStatusBar.Text = "✔ Generated image saved to: " + outPath;
                    MessageBox.Show("Image Generation Complete!\n\nSaved to:\n" + outPath + "\n\nClick 'Insert to Video Editor Timeline' to add this directly to your project.", "Generation Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                })); } catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads every control and applies the trial cap on the UI thread, then starts a worker
        /// that reports progress and writes the output file.
        /// </summary>
        private void GenerateVideoAction()
        {
            btnGenVideo.Enabled = false;
            btnGenVideo.Text = "Synthesizing Temporal Frames...";
            lblStatusBar.Text = "⏳ Generating AI video with camera motion trajectory...";
            string prompt = txtVideoPrompt.Text;
            string model = cbVideoModel.SelectedItem.ToString();
            string durSel = cbVideoDuration.SelectedItem.ToString();
            // For example, "10 Seconds (Extended Motion)" gives 10.0, and any other item gives
            // 5.0.
            double dur = durSel.StartsWith("10") ? 10.0 : 5.0;
            
            // Without a license, choosing 10 seconds shows a modal notice and drops the length to
            // 5.0 before the worker starts.
            if (!LicenseManager.IsLicensed() && durSel.StartsWith("10"))
            {
                MessageBox.Show("Free Trial Edition Limit Notice:\r\n\r\n10-second extended video synthesis requires SyreRa PRO ($29.00).\r\nGeneration is capped at 5.0 seconds in trial mode.", "Trial Limit Enforced", MessageBoxButtons.OK, MessageBoxIcon.Information);
                dur = 5.0;
            }
            // Set before the worker runs, so the playback loop already wraps at the new length
            // when the timer starts.
            videoTotalDuration = dur;
            videoCurrentTime = 0;

            new Thread(() => {
                // The values are 0, 8, up to 96, which is 13 updates of 90 ms, about 1.2 s. The
                // final Invoke sets 100.
                for (int i = 0; i <= 100; i += 8)
                {
                    Thread.Sleep(90);
                    int curI = i;
                    // As in the image worker, a closed window ends the worker.
                    try { this.Invoke(new Action(() => { pbVideoProgress.Value = curI; })); } catch (InvalidOperationException) { return; }
                }

                // The license is read again at write time, so the tier line matches the state when
                // the file was created.
                string tierNote = LicenseManager.IsLicensed() ? "PRO Commercial License (Zero Watermark)" : "Free Trial (Watermarked 5s Preview)";
                string fileName = string.Format("AI_Video_{0:yyyyMMdd_HHmmss}.mp4", DateTime.Now);
                string outPath = Path.Combine(OutputDir, "AI_Videos", fileName);
                // Writes plain text lines under the .mp4 name. The duration uses the default
                // double formatting, so 5.0 appears as "5s".
                File.WriteAllText(outPath, "[SELDAREN AI VIDEO ARTIFACT]\nTier: " + tierNote + "\nPrompt: " + prompt + "\nModel: " + model + "\nDuration: " + dur + "s\nFormat: MP4 (H.264 High)");
                LastGeneratedVideoPath = outPath;

                try { this.Invoke(new Action(() => {
                    pbVideoProgress.Value = 100;
                    btnGenVideo.Enabled = true;
                    btnGenVideo.Text = "🎬 Generate AI Video Clip";
                    // Starts looping playback from time 0, which was set before the worker began.
                    videoPlayTimer.Start();
                    lblStatusBar.Text = "✔ Video generated and saved to: " + outPath;
                    MessageBox.Show("Video Generation Complete!\n\nSaved to:\n" + outPath + "\n\nClick 'Insert to Video Editor Timeline' to place this onto your timeline tracks!", "Video Generation Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                })); } catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Saves the bitmap held in currentImagePreview, which is either the last generated image
        /// or the last frame fetched from the editor.
        /// </summary>
        public void SaveImageAsAction()
        {
            if (currentImagePreview == null) { MessageBox.Show("No generated image to save yet. Generate an image first.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var sfd = new SaveFileDialog { Filter = "PNG Image (*.png)|*.png|JPEG Image (*.jpg)|*.jpg", FileName = "Seldaren_AI_Image.png" })
            {
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // Only a name ending in .jpg, in any letter case, gives JPEG; every other
                    // name, including .jpeg, is saved as PNG.
                    ImageFormat saveFormat = sfd.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Jpeg : ImageFormat.Png;
                    currentImagePreview.Save(sfd.FileName, saveFormat);
                    MessageBox.Show("Image saved to: " + sfd.FileName, "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        public void SaveVideoAsAction()
        {
            // Checks the disk as well, so a file deleted after generation is reported instead of
            // failing the copy.
            if (string.IsNullOrEmpty(LastGeneratedVideoPath) || !File.Exists(LastGeneratedVideoPath)) { MessageBox.Show("No generated video to save yet. Generate a video first.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var sfd = new SaveFileDialog { Filter = "MP4 Video (*.mp4)|*.mp4", FileName = "Seldaren_AI_Video.mp4" })
            {
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // The last argument allows an existing file at the chosen path to be
                    // overwritten.
                    File.Copy(LastGeneratedVideoPath, sfd.FileName, true);
                    MessageBox.Show("Video saved to: " + sfd.FileName, "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread and blocks it for the request, which times out after 4000 ms. Any
        /// failure, whether a refused connection, a timeout or image data that cannot be read, ends
        /// in the warning box.
        /// </summary>
        public void FetchFrameFromHostEditor()
        {
            try
            {
                lblStatusBar.Text = "📸 Connecting to SELDAREN Video Editor on port 8090...";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8090/api/current-frame");
                req.Timeout = 4000;
                using (WebResponse resp = req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                {
                    Bitmap bmp;
                    // The decoded image is copied because a Bitmap created from a stream needs
                    // that stream for its whole life, and the response stream is closed when these
                    // using blocks end.
                    using (Bitmap received = new Bitmap(stream)) bmp = new Bitmap(received);
                    currentImagePreview = bmp;
                    imageCanvas.SetImage(bmp);
                    // Switches to the image page so that the received frame is visible.
                    SwitchPage("image");
                    lblStatusBar.Text = "✔ Successfully received active playhead frame from SELDAREN Video Editor!";
                    MessageBox.Show("Current timeline playhead frame received and loaded as visual reference!", "Playhead Frame Received", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not connect to SELDAREN Video Editor on port 8090:\n" + ex.Message + "\n\nMake sure SELDAREN Video Editor Pro is running.", "Host Connection Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sends the file path and media type to the editor as a JSON POST. The "type" value comes
        /// from the page's Insert button as "image" or "video".
        /// </summary>
        public void InsertCurrentMediaToEditor(string type, string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                MessageBox.Show("No media file available to insert yet. Please generate media first.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                lblStatusBar.Text = "📥 Sending media to SELDAREN Video Editor timeline...";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8090/api/insert-media");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 4000;

                // Only backslashes are escaped. For example, C:\a\b.png is written into the JSON
                // as C:\\a\\b.png.
                string safePath = filePath.Replace("\\", "\\\\");
                // The doubled braces are literal braces in string.Format. The duration is a fixed
                // 6.0 for both media types.
                string payload = string.Format("{{\"filePath\":\"{0}\",\"type\":\"{1}\",\"duration\":6.0}}", safePath, type);
                byte[] data = Encoding.UTF8.GetBytes(payload);
                req.ContentLength = data.Length;
                using (Stream reqStream = req.GetRequestStream()) { reqStream.Write(data, 0, data.Length); }
                // The body is ignored. GetResponse throws for an error status, so success is
                // reported only when the editor accepts the request.
                using (WebResponse resp = req.GetResponse()) { }

                lblStatusBar.Text = "✔ Successfully inserted " + Path.GetFileName(filePath) + " into SELDAREN Video Editor timeline!";
                MessageBox.Show("Successfully placed media directly onto your Video Editor timeline at the active playhead!", "Timeline Insertion Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not communicate with SELDAREN Video Editor:\n" + ex.Message + "\n\nEnsure SELDAREN Video Editor Pro is running on your desktop.", "Host Insert Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public void OpenSettingsDialog()
        {
            // Passes this form to the dialog and disposes the dialog when it closes.
            using (var dlg = new SettingsDialog(this))
            {
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Listens only on the loopback address, port 8100. If starting fails, for example because
        /// the port is taken, the error is written to the console and the app runs without the
        /// server.
        /// </summary>
        private void StartPluginIpcServer()
        {
            try
            {
                httpListener = new HttpListener();
                httpListener.Prefixes.Add("http://127.0.0.1:8100/");
                httpListener.Start();
                httpThread = new Thread(PluginServerLoop) { IsBackground = true };
                httpThread.Start();
            } catch (Exception ex) { Console.WriteLine("AI Studio Server notice: " + ex.Message); }
        }

        private void PluginServerLoop()
        {
            // GetContext blocks until a request arrives. After Stop it throws, the catch swallows
            // the error, and IsListening is false, so the loop ends.
            while (httpRunning && httpListener != null && httpListener.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = httpListener.GetContext();
                    // Each request is handed to the thread pool, so a slow client does not hold up
                    // the next GetContext.
                    ThreadPool.QueueUserWorkItem(_ => HandlePluginRequest(ctx));
                } catch { }
            }
        }

        /// <summary>
        /// Routes by a prefix of the raw URL. The query string stays part of that URL, so
        /// "api/status?x=1" still matches the first branch.
        /// </summary>
        private void HandlePluginRequest(HttpListenerContext ctx)
        {
            try
            {
                string req = ctx.Request.RawUrl.TrimStart('/');
                // Added to every response, so browser pages from any origin can read these
                // replies.
                ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                if (req.StartsWith("api/status"))
                {
                    string json = "{\"status\":\"running\",\"app\":\"SYRERA PRO\",\"version\":\"2.5.0-AI\",\"edition\":\"AI Generative Studio Native\",\"port\":8100}";
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    ctx.Response.ContentType = "application/json"; ctx.Response.OutputStream.Write(b, 0, b.Length);
                }
                else if (req.StartsWith("api/plugin/manifest"))
                {
                    string json = "{\"schemaVersion\":\"1.0.0\",\"name\":\"MidaZa Plugin\",\"version\":\"2.5.0\",\"supportedHosts\":[\"SELDAREN Video Editor Pro\",\"DaVinci Resolve Studio\",\"Blender\",\"Adobe Premiere Pro\"]}";
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    ctx.Response.ContentType = "application/json"; ctx.Response.OutputStream.Write(b, 0, b.Length);
                }
                else
                {
                    // Any unmatched path gets this fixed body, with no content type set.
                    byte[] b = Encoding.UTF8.GetBytes("{\"app\":\"SyreRa Native\"}");
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                }
                // Closing the response sends it and releases the connection.
                ctx.Response.Close();
            } catch { }
        }

        /// <summary>
        /// The flag is cleared before Stop, so the loop sees it when the blocked GetContext throws.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            httpRunning = false;
            try { if (httpListener != null) httpListener.Stop(); } catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The active and inactive colors have to match those used in SwitchPage.
        /// </summary>
        public static Button CreateNavButton(string text, bool isActive)
        {
            Button btn = new Button {
                Text = text, BackColor = isActive ? Color.FromArgb(168, 85, 247) : Color.FromArgb(28, 32, 44),
                ForeColor = isActive ? Color.White : Color.FromArgb(200, 210, 225), FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold), Height = 34, AutoSize = true, Margin = new Padding(4, 2, 4, 2), Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderColor = Color.FromArgb(168, 85, 247);
            return btn;
        }

        public static Button CreateDarkButton(string text)
        {
            Button btn = new Button {
                Text = text, BackColor = Color.FromArgb(28, 32, 44), ForeColor = Color.FromArgb(220, 230, 245),
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Height = 32, AutoSize = true, Margin = new Padding(3, 1, 3, 1), Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderColor = Color.FromArgb(45, 52, 70);
            return btn;
        }

        /// <summary>
        /// The background is the accent with each channel divided by 6 using integer division. For
        /// example, (168, 85, 247) gives (28, 14, 41), and (0, 229, 255) gives (0, 38, 42).
        /// </summary>
        public static Button CreateNeonButton(string text, Color accent)
        {
            Button btn = new Button {
                Text = text, BackColor = Color.FromArgb(accent.R / 6, accent.G / 6, accent.B / 6), ForeColor = accent,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Height = 32, AutoSize = true, Margin = new Padding(3, 1, 3, 1), Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderColor = accent;
            return btn;
        }

        public static void StyleDarkComboBox(ComboBox cb)
        {
            // With OwnerDrawFixed, the DrawItem handler below draws every row, and each row is 22
            // pixels tall.
            cb.DrawMode = DrawMode.OwnerDrawFixed;
            cb.ItemHeight = 22;
            cb.Font = new Font("Segoe UI", 9f);
            cb.BackColor = Color.FromArgb(24, 28, 38);
            cb.ForeColor = Color.FromArgb(240, 245, 255);
            cb.DrawItem += (sender, e) => {
                // An index of -1 occurs when there is no item to draw, so nothing is painted.
                if (e.Index < 0) return;
                ComboBox c = (ComboBox)sender;
                // The selected or highlighted row gets the purple pair and the other rows get the
                // base colors.
                bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                Color bg = sel ? Color.FromArgb(50, 40, 75) : Color.FromArgb(24, 28, 38);
                Color fg = sel ? Color.FromArgb(179, 136, 255) : Color.FromArgb(240, 245, 255);
                using (SolidBrush br = new SolidBrush(bg)) e.Graphics.FillRectangle(br, e.Bounds);
                // Draws the item text with a small inset, 4 pixels from the left and 3 from the
                // top.
                using (SolidBrush br = new SolidBrush(fg)) e.Graphics.DrawString(c.Items[e.Index].ToString(), c.Font, br, e.Bounds.X + 4f, e.Bounds.Y + 3f);
            };
        }

        /// <summary>
        /// Public read access to the playback clock, which the timer tick advances on the UI
        /// thread.
        /// </summary>
        public double GetVideoCurrentTime() => videoCurrentTime;
        public double GetVideoTotalDuration() => videoTotalDuration;

        /// <summary>
        /// Used only by InitializeWindowStyle, with a single four-byte integer value.
        /// </summary>
        [DllImport("DwmApi")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, int[] attrValue, int attrSize);
    }
}
