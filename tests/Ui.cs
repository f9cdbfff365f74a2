using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidaZa.Tests
{
    /// <summary>
    /// Drives MainForm as Program.Main builds it and as a user does. Each test gets its own Videos
    /// and settings folders (so no licence file) and no saved key; the forms it opens are closed
    /// after it, which stops their server on 8100.
    /// </summary>
    public abstract class Ui : IDisposable
    {
        protected static readonly string KeyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fal_api_key.txt");
        protected readonly string Home = Path.Combine(Path.GetTempPath(), "midaza-" + Guid.NewGuid().ToString("N"));
        protected readonly List<Form> Forms = new List<Form>();
        private EditorStandIn.EditorStandIn editor;

        protected Ui()
        {
            Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", Path.Combine(Home, "Videos"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            File.Delete(KeyFile);
        }

        public void Dispose()
        {
            foreach (Form form in Forms) if (!form.IsDisposed) form.Close();
            editor?.Stop();
            File.Delete(KeyFile);
            Directory.Delete(Home, true);
        }

        protected MainForm Open()
        {
            var form = new MainForm();
            Forms.Add(form);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>Starts the video editor stand-in on 8090; it stops after the test.</summary>
        protected EditorStandIn.EditorStandIn StartEditor()
        {
            editor = new EditorStandIn.EditorStandIn();
            editor.Start();
            return editor;
        }

        protected static string Get(string path)
        {
            using (var client = new WebClient()) return client.DownloadString("http://127.0.0.1:8100/" + path);
        }

        protected static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        protected static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
            All(root).OfType<T>().Where(match).OrderByDescending(c => c.Visible).First();

        protected static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>The button with that text, the one on the page shown where two pages hold it.</summary>
        protected static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text);

        protected static void Pump(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Clicks the button and answers, in turn, each dialog that opens (a notice, the save
        /// dialog, a settings or licence dialog) until all are closed. Returns each one's caption
        /// and, for a notice, its text.
        /// </summary>
        protected static List<string> Click(Button button, params Action<Form>[] answers)
        {
            var seen = new List<Form>();
            var said = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) => {
                    Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => !(f is MainForm) && f.Visible && !seen.Contains(f));
                    if (dialog == null || seen.Count == answers.Length) return;
                    seen.Add(dialog);
                    said.Add(dialog.Text + "\n" + dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog));
                    Action<Form> answer = answers[seen.Count - 1];
                    dialog.BeginInvoke(new Action(() => answer(dialog)));
                };
                timer.Start();
                button.PerformClick();
                Pump(() => seen.Count == answers.Length && seen.All(f => f.IsDisposed || !f.Visible));
            }
            return said;
        }

        protected static readonly Action<Form> Ok = box => Button(box, "OK").PerformClick();

        /// <summary>Types the name into the save dialog's file name box and clicks Save. Mono's dialog
        /// hangs when Save is clicked while it is still filling its file list, so it waits first.</summary>
        protected static Action<Form> SaveAs(string path) => dialog => {
            Find<ComboBox>(dialog, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Wait(500);
            Button(dialog, "Save").PerformClick();
        };

        protected static void Wait(int milliseconds)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            Pump(() => DateTime.Now > until);
        }
    }
}
