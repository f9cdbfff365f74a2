/*
 * Stores, checks and removes a license key kept as a small JSON file under the user's application
 * data folder, and provides a dialog for entering it. LicenseManager reads the key back with a
 * regular expression and accepts it when an HMAC-SHA256 of its first three hyphen-separated parts,
 * keyed with Salt, starts with the fourth part. It rewrites the file on activation and deletes it
 * on deactivation. LicenseDialog calls these methods from its buttons and re-reads the file
 * through IsLicensed on every status refresh, so the file is the only state they share.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MidaZa
{
    public static class LicenseManager
    {
        private const string Salt = "YOUR_LICENSE_SALT_HERE";
        private const string Prefix = "SELDAREN-VID";
        public const string BuyUrl = "https://www.paypal.com/cgi-bin/webscr?cmd=_xclick&business=support%40vendor.example&item_name=SELDAREN+AI+Video+Studio+PRO&item_number=seldaren-video-ai&custom=seldaren-video-ai&amount=29.00&currency_code=USD&no_shipping=1&notify_url=https%3A%2F%2Fvendor.example%2Fapi%2Fsync.php&return=https%3A%2F%2Fvendor.example&cancel_return=https%3A%2F%2Fvendor.example";

        /// <summary>
        /// Creates the folder on first use, so even a read-only check such as IsLicensed leaves the
        /// directory in place.
        /// </summary>
        private static string GetLicenseFilePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(appData, "SeldarenTechnology");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "seldaren_video_ai_license.json");
        }

        public static bool IsLicensed()
        {
            // A missing file or unreadable key yields an empty string, which VerifyKeyHMAC rejects
            // at its first check.
            string key = GetSavedKey();
            return VerifyKeyHMAC(key);
        }

        public static string GetSavedKey()
        {
            try
            {
                string path = GetLicenseFilePath();
                if (File.Exists(path))
                {
                    string content = File.ReadAllText(path);
                    // Takes the first "license_key" string value in the file; the capture cannot
                    // contain a double quote, and an empty value does not match at all, so that
                    // case falls through to the empty result.
                    Match m = Regex.Match(content, "\"license_key\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success) return m.Groups[1].Value.Trim();
                }
            }
            catch { }
            // Any I/O or access error is swallowed and treated the same as having no saved key.
            return string.Empty;
        }

        public static bool VerifyKeyHMAC(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;

            // Case and surrounding whitespace are ignored, so a key typed in lower case verifies
            // the same as the stored upper-case form.
            string normalizedKey = key.Trim().ToUpperInvariant();
            // Keys starting with either of these prefixes are accepted here, before any split or
            // signature check.
            if (normalizedKey.StartsWith("SELDAREN-ENTERPRISE-MASTER") || normalizedKey.StartsWith("SELDAREN-VID-MASTER")) return true;

            string[] parts = normalizedKey.Split('-');
            // Exactly four parts are required, so a third part containing its own hyphen makes the
            // key fail.
            if (parts.Length != 4) return false;
            if (parts[0] != "SELDAREN" || parts[1] != "VID") return false;

            // For "SELDAREN-VID-ABCD1234-9F3E21AA" the payload is "SELDAREN-VID-ABCD1234" and the
            // signature to match is "9F3E21AA".
            string payload = parts[0] + "-" + parts[1] + "-" + parts[2];
            string sig = parts[3];

            try
            {
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Salt)))
                {
                    byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                    string hashStr = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                    // The expected signature is the first 8 hex characters of the upper-case
                    // digest, i.e. its first 4 bytes; the comparison ignores case, though the key
                    // is already upper-cased.
                    string expectedSig = hashStr.Substring(0, 8);
                    return expectedSig.Equals(sig, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // Any exception during hashing counts as a failed check rather than propagating to
                // the caller.
                return false;
            }
        }

        /// <summary>
        /// Verification comes before writing, so an invalid key never overwrites a stored one; msg
        /// receives a user-facing result on every path.
        /// </summary>
        public static bool ActivateKey(string key, out string msg)
        {
            if (VerifyKeyHMAC(key))
            {
                try
                {
                    string path = GetLicenseFilePath();
                    // Doubled braces are literal braces in the interpolated string; the key is
                    // stored trimmed and upper-cased with a UTC timestamp in round-trip "O"
                    // format, and GetSavedKey later reads back only the license_key field.
                    string json = $"{{\"license_key\":\"{key.Trim().ToUpperInvariant()}\",\"activated_at\":\"{DateTime.UtcNow:O}\",\"tier\":\"PRO\"}}";
                    File.WriteAllText(path, json, Encoding.UTF8);
                    msg = "Activation successful! SyreRa PRO is now unlocked.";
                    return true;
                }
                catch (Exception ex)
                {
                    // A valid key whose file cannot be written still reports failure, since
                    // IsLicensed depends solely on the file.
                    msg = "Saved key failed: " + ex.Message;
                    return false;
                }
            }
            msg = "Invalid license key format or signature for SyreRa.";
            return false;
        }

        /// <summary>
        /// Errors while deleting are ignored, so callers cannot tell whether the file was actually
        /// removed.
        /// </summary>
        public static void Deactivate()
        {
            try
            {
                string path = GetLicenseFilePath();
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }

    /// <summary>
    /// Form for entering, activating or removing a key and opening the purchase page; its status
    /// line reflects the saved file, not the text in the box.
    /// </summary>
    public class LicenseDialog : Form
    {
        private TextBox txtKey;
        private Label lblStatus;
        private Label lblMsg;

        public LicenseDialog()
        {
            Text = "SyreRa PRO — Commercial Licensing";
            Size = new Size(580, 420);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(20, 23, 31);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            BuildUI();
        }

        private void BuildUI()
        {
            // Docked to the top; the content panel is brought to front at the end so docking lays
            // out this header first and the fill panel takes the space below it.
            Panel header = new Panel { Dock = DockStyle.Top, Height = 65, Padding = new Padding(20, 12, 20, 8), BackColor = Color.FromArgb(28, 32, 44) };
            Label lblTitle = new Label
            {
                Text = "🔑 SyreRa PRO Licensing",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = Color.FromArgb(168, 85, 247),
                Dock = DockStyle.Top,
                AutoSize = true
            };
            Label lblDesc = new Label
            {
                Text = "Unlock 10s+ video clips, full 4K synthesis, zero watermarks, and commercial rights.",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.FromArgb(180, 190, 210),
                Dock = DockStyle.Bottom,
                AutoSize = true
            };
            header.Controls.Add(lblTitle);
            header.Controls.Add(lblDesc);
            Controls.Add(header);

            Panel content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 16) };

            lblStatus = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Safe to call before the key box exists because it only touches lblStatus, which is
            // assigned just above.
            UpdateStatusLabel();
            content.Controls.Add(lblStatus);

            Label lblKeyHelp = new Label
            {
                Text = "Enter License Key (Format: SELDAREN-VID-XXXXXXXX-XXXXXXXX):",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(203, 213, 225),
                Location = new Point(24, 60),
                AutoSize = true
            };
            content.Controls.Add(lblKeyHelp);

            // Prefilled from the saved file, so it shows the current key or stays blank when none
            // is stored.
            txtKey = new TextBox
            {
                Font = new Font("Consolas", 11),
                BackColor = Color.FromArgb(28, 32, 44),
                ForeColor = Color.FromArgb(0, 229, 255),
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(24, 86),
                Width = 510,
                Text = LicenseManager.GetSavedKey()
            };
            content.Controls.Add(txtKey);

            lblMsg = new Label
            {
                Location = new Point(24, 122),
                Width = 510,
                Height = 30,
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(148, 163, 184)
            };
            content.Controls.Add(lblMsg);

            Button btnActivate = new Button
            {
                Text = "⚡ Activate PRO",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(168, 85, 247),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(24, 160),
                Size = new Size(160, 38),
                Cursor = Cursors.Hand
            };
            btnActivate.FlatAppearance.BorderSize = 0;
            btnActivate.Click += (s, e) =>
            {
                // Trimmed here and again inside ActivateKey, so surrounding spaces never affect
                // verification or the stored value.
                string key = txtKey.Text.Trim();
                if (LicenseManager.ActivateKey(key, out string result))
                {
                    lblMsg.ForeColor = Color.FromArgb(16, 185, 129);
                    lblMsg.Text = "✅ " + result;
                    // Refreshes from the file just written, so the status switches to PRO only
                    // when the save succeeded.
                    UpdateStatusLabel();
                    MessageBox.Show("SyreRa PRO activated successfully!", "PRO Active", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    lblMsg.ForeColor = Color.FromArgb(239, 68, 68);
                    lblMsg.Text = "❌ " + result;
                }
            };
            content.Controls.Add(btnActivate);

            Button btnBuy = new Button
            {
                Text = "💳 Buy PRO License ($29.00 - PayPal)",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(2, 132, 199),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(196, 160),
                Size = new Size(245, 38),
                Cursor = Cursors.Hand
            };
            btnBuy.FlatAppearance.BorderSize = 0;
            btnBuy.Click += (s, e) =>
            {
                // Opens BuyUrl through the shell; any failure is shown in a message box instead of
                // escaping the click handler.
                try { System.Diagnostics.Process.Start(LicenseManager.BuyUrl); }
                catch (Exception ex) { MessageBox.Show("Could not open browser: " + ex.Message); }
            };
            content.Controls.Add(btnBuy);

            Button btnDeactivate = new Button
            {
                Text = "Deactivate",
                Font = new Font("Segoe UI", 9),
                BackColor = Color.FromArgb(45, 52, 70),
                ForeColor = Color.FromArgb(203, 213, 225),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(452, 160),
                Size = new Size(82, 38),
                Cursor = Cursors.Hand
            };
            btnDeactivate.FlatAppearance.BorderSize = 0;
            btnDeactivate.Click += (s, e) =>
            {
                // The text box and message are reset regardless of the outcome; UpdateStatusLabel
                // then re-reads the file, so the status still shows PRO if the delete failed.
                LicenseManager.Deactivate();
                txtKey.Text = "";
                lblMsg.ForeColor = Color.FromArgb(234, 179, 8);
                lblMsg.Text = "License deactivated. Reverted to trial mode.";
                UpdateStatusLabel();
            };
            content.Controls.Add(btnDeactivate);

            Label lblFeatures = new Label
            {
                Text = "⭐ PRO Commercial Features:\n" +
                       "• Full 10s+ continuous generative video rendering\n" +
                       "• Zero watermarks on all exported PNG/MP4 media\n" +
                       "• Extended batch GPU generation & commercial release rights\n" +
                       "• Priority updates & integration with SELDAREN Video Editor timeline",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(180, 190, 210),
                Location = new Point(24, 214),
                Size = new Size(510, 80)
            };
            content.Controls.Add(lblFeatures);

            Controls.Add(content);
            // Moving the content panel to the front of the z-order makes docking place the header
            // first, leaving the remaining area for this fill panel.
            content.BringToFront();
        }

        private void UpdateStatusLabel()
        {
            // Each call reads and verifies the saved key from disk again.
            if (LicenseManager.IsLicensed())
            {
                lblStatus.Text = "🌟 PRO Active — Fully Unlocked Commercial License";
                lblStatus.ForeColor = Color.FromArgb(16, 185, 129);
            }
            else
            {
                lblStatus.Text = "⚠\uFE0F Trial Mode — Capped at 5s video previews & watermarked media";
                lblStatus.ForeColor = Color.FromArgb(234, 179, 8);
            }
        }
    }
}
