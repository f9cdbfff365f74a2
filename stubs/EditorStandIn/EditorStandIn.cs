// STAND-IN: not the desktop video editor that MidaZa plugs into. This small console program only
// answers the two calls MidaZa makes to the editor on 127.0.0.1:8090 (POST /api/insert-media and
// GET /api/current-frame), keeping a timeline in memory so that inserted media and the frame at
// its playhead can be seen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace EditorStandIn
{
    public class Clip
    {
        public string Type, FilePath;
        public double Start, Duration;
    }

    public class EditorStandIn
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly List<Clip> Timeline = new List<Clip>();

        public static void Main()
        {
            new EditorStandIn().Start();
            Console.WriteLine("Video editor stand-in listening on http://127.0.0.1:8090/ (Ctrl+C to stop)");
            Thread.Sleep(Timeout.Infinite);
        }

        public double Length => Timeline.Sum(c => c.Duration);

        public void Start()
        {
            listener.Prefixes.Add("http://127.0.0.1:8090/");
            listener.Start();
            new Thread(() => {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); } catch (HttpListenerException) { } catch (ObjectDisposedException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod == "POST" && path == "/api/insert-media")
            {
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var media = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                var clip = new Clip { FilePath = (string)media["filePath"], Type = (string)media["type"], Duration = Convert.ToDouble(media["duration"]) };
                if (!File.Exists(clip.FilePath)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
                lock (Timeline)
                {
                    clip.Start = Length;
                    Timeline.Add(clip);
                    Console.WriteLine($"inserted {clip.Type} {clip.FilePath} at {clip.Start:0.0}s for {clip.Duration:0.0}s; {Timeline.Count} clip(s) on the timeline");
                }
                ctx.Response.Close();
            }
            else if (ctx.Request.HttpMethod == "GET" && path == "/api/current-frame")
            {
                ctx.Response.ContentType = "image/png";
                using (Bitmap frame = DrawFrame()) frame.Save(ctx.Response.OutputStream, ImageFormat.Png);
                ctx.Response.Close();
            }
            else { ctx.Response.StatusCode = 404; ctx.Response.Close(); }
        }

        /// <summary>The frame at the playhead: the last image placed on the timeline, or a drawn
        /// frame telling what the timeline holds.</summary>
        private Bitmap DrawFrame()
        {
            Clip image;
            lock (Timeline) image = Timeline.LastOrDefault(c => c.Type == "image");
            if (image != null)
            {
                using (var file = new Bitmap(image.FilePath)) return new Bitmap(file);
            }
            var bmp = new Bitmap(1280, 720);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 28f))
            {
                g.Clear(Color.FromArgb(20, 25, 45));
                lock (Timeline) g.DrawString($"Timeline: {Timeline.Count} clip(s), {Length:0.0}s", font, Brushes.White, 40f, 320f);
            }
            return bmp;
        }
    }
}
