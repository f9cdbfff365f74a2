/*
 * Checks the rules the jobs depend on through the same Ui helpers: image size for each aspect
 * ratio, the trial length limit, refusal of bad licence keys, notices when nothing listens on
 * 8090, and overlap in the layout. Each case opens a fresh MainForm in its own temp folders, so no
 * licence file or saved key carries over between cases.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MidaZa.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests : Ui
    {
        /// <summary>
        /// Each ratio item in the aspect list goes with the width and height that the saved PNG
        /// must have.
        /// </summary>
        [Theory]
        [InlineData("9:16 Vertical (768 x 1344) - Shorts & Reels", 768, 1344)]
        [InlineData("1:1 Square (1024 x 1024) - Balanced", 1024, 1024)]
        [InlineData("4:3 Classic (1152 x 864) - Standard", 1152, 864)]
        [InlineData("21:9 Ultrawide Cinema (1536 x 640)", 1536, 640)]
        public void GeneratedImage_HasTheChosenAspectRatiosSize(string ratio, int width, int height)
        {
            MainForm form = Open();
            // Setting SelectedItem on the combo that holds this item picks the ratio as a user
            // would.
            Find<ComboBox>(form, c => c.Items.Contains(ratio)).SelectedItem = ratio;
            Click(Button(form, "⚡ Generate High-Res Image"), Ok);
            using (var png = new Bitmap(form.LastGeneratedImagePath)) Assert.Equal(new Size(width, height), png.Size);
        }

        [Fact]
        public void FiveSecondVideo_InTrialHasNoLimitNotice()
        {
            MainForm form = Open();
            Button(form, "🎬 AI Video Studio").PerformClick();
            // A 5-second request is within the trial limit, so the only notice is completion.
            Assert.StartsWith("Video Generation Complete", Click(Button(form, "🎬 Generate AI Video Clip"), Ok).Single());
            Assert.Contains("Duration: 5s", File.ReadAllText(form.LastGeneratedVideoPath));
        }

        [Theory]
        [InlineData("")]
        [InlineData("SELDAREN-VID-ABCDEF12")]
        [InlineData("ACME-VID-ABCDEF12-00000000")]
        [InlineData("SELDAREN-VID-ABCDEF12-00000000")]
        public void LicenceKey_OfWrongFormatOrSignatureIsRefused(string key)
        {
            // ActivateKey is static and reports through its out message; the last case has every
            // dash-separated part yet is still refused, so the right shape alone is not enough.
            Assert.False(LicenseManager.ActivateKey(key, out string message));
            Assert.Equal("Invalid license key format or signature for SyreRa.", message);
            // A refused key must not leave the app licensed; no licence file exists because Ui
            // gives each test its own config folder.
            Assert.False(LicenseManager.IsLicensed());
        }

        [Fact]
        public void WithoutEditor_InsertAndCaptureWarn()
        {
            MainForm form = Open();
            Click(Button(form, "⚡ Generate High-Res Image"), Ok);
            Assert.StartsWith("Host Insert Notice", Click(Button(form, "📥 Insert to Video Editor Timeline"), Ok).Single());
            Assert.StartsWith("Host Connection Notice", Click(Button(form, "📸 Capture Frame from Editor"), Ok).Single());
        }

        [Fact]
        public void Layout_KeepsButtonsClearOfHeaderAndLeftPanelAndLabelsAboveFields()
        {
            MainForm form = Open();
            // The header is taken to be the top-docked panel that is 52 pixels high.
            Rectangle header = Screen(Find<Panel>(form, p => p.Dock == DockStyle.Top && p.Height == 52));
            foreach (string page in new[] { "🎨 AI Image Studio", "🎬 AI Video Studio" })
            {
                Button(form, page).PerformClick();
                Application.DoEvents();
                // Only the visible 440-pixel left panel belongs to the page just shown.
                Panel left = Find<Panel>(form, p => p.Visible && p.Dock == DockStyle.Left && p.Width == 440);
                Button generate = Find<Button>(left, b => b.Text.Contains("Generate"));
                Assert.False(Screen(generate).IntersectsWith(header));
                // Action buttons found by text prefix anywhere on the page must lie outside both
                // the header and the left panel.
                foreach (string text in new[] { "📥 Insert to Video Editor Timeline", "💾 Save", "📁 Open", "▶ Play / Pause" })
                    foreach (Button button in All(left.Parent).OfType<Button>().Where(b => b.Text.StartsWith(text)))
                        Assert.False(Screen(button).IntersectsWith(header) || Screen(button).IntersectsWith(Screen(left)), button.Text);

                Label first = Find<Label>(left, l => l.Text.StartsWith("Prompt ("));
                TextBox field = Find<TextBox>(left, t => t.Multiline && t.Height > 80);
                // The first prompt label must end at or above the top of the multiline prompt box.
                Assert.True(first.Bottom <= field.Top, first.Text);
            }
        }

        /// <summary>
        /// Converts bounds to screen coordinates through the parent, because controls in different
        /// containers give Bounds relative to different origins.
        /// </summary>
        private static Rectangle Screen(Control control) => control.Parent.RectangleToScreen(control.Bounds);
    }
}
