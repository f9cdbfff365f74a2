/*
 * Dialog that edits the API key held by the MainForm passed in. It prefills a masked text box from
 * parent.FalApiKey and lets the user reveal the characters. On save it hands the trimmed text to
 * parent.SaveApiKey and closes. Cancel closes without calling the parent, so the stored key is
 * left as it was.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MidaZa
{
    public class SettingsDialog : Form
    {
        /// <summary>
        /// The owning form is both the source of the current key and the receiver of the saved one;
        /// BuildLayout dereferences it, so a null form throws during construction.
        /// </summary>
        private MainForm parent;
        private TextBox txtApiKey;

        public SettingsDialog(MainForm form)
        {
            parent = form;
            Text = "fal.ai API Configuration - MidaZa";
            Size = new Size(540, 260);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(20, 23, 31);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            BuildLayout();
        }

        private void BuildLayout()
        {
            Panel main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };

            Label lblTitle = new Label
            {
                Text = "Configure fal.ai API Key",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(168, 85, 247),
                Dock = DockStyle.Top,
                Height = 28
            };

            Label lblDesc = new Label
            {
                Text = "Enter your fal.ai API key to enable cloud GPU inference (FLUX.1 Schnell, Dev, SD 3.5, Luma Dream Machine, Kling Video). Leave blank to use procedural offline rendering.",
                ForeColor = Color.FromArgb(180, 190, 210),
                Dock = DockStyle.Top,
                Height = 44
            };

            txtApiKey = new TextBox
            {
                Text = parent.FalApiKey,
                PasswordChar = '•',
                BackColor = Color.FromArgb(26, 30, 42),
                ForeColor = Color.FromArgb(0, 229, 255),
                Font = new Font("Consolas", 10),
                Dock = DockStyle.Top,
                Margin = new Padding(0, 8, 0, 8)
            };

            CheckBox chkShow = new CheckBox
            {
                Text = "Show Key Characters",
                ForeColor = Color.LightGray,
                Dock = DockStyle.Top,
                Height = 25
            };
            // A PasswordChar of '\0' shows the text in clear; unchecking restores the bullet mask.
            chkShow.CheckedChanged += (s, e) => { txtApiKey.PasswordChar = chkShow.Checked ? '\0' : '•'; };

            // Top-docked controls are laid out starting from the last one added, so adding them in
            // reverse gives title, description, key box, then checkbox from top to bottom.
            main.Controls.Add(chkShow);
            main.Controls.Add(txtApiKey);
            main.Controls.Add(lblDesc);
            main.Controls.Add(lblTitle);
            Controls.Add(main);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.FromArgb(14, 16, 22), Padding = new Padding(12, 8, 12, 8) };
            Button btnSave = MainForm.CreateNeonButton("Save Settings", Color.FromArgb(0, 229, 255));
            btnSave.Dock = DockStyle.Right;
            btnSave.Click += (s, e) =>
            {
                // The trimmed text is passed on as is, including an empty string, before the
                // confirmation is shown and the dialog closes.
                parent.SaveApiKey(txtApiKey.Text.Trim());
                MessageBox.Show("Settings and fal.ai API key saved successfully!", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            };

            Button btnCancel = MainForm.CreateDarkButton("Cancel");
            btnCancel.Dock = DockStyle.Left;
            btnCancel.Click += (s, e) => { Close(); };

            footer.Controls.Add(btnSave);
            footer.Controls.Add(btnCancel);
            // The footer is added after the fill panel, so it is docked first and the fill panel
            // occupies only the space above it.
            Controls.Add(footer);
        }
    }
}
