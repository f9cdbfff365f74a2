/*
 * Draws a 16:9 preview frame centred in the control and fills it with a diagonal gradient. A
 * translucent circle is placed according to the parent's current video time, with a title and a
 * readout of current and total duration on top. Both times come from the MainForm given to the
 * constructor and are read on every paint. The control schedules no repaint of its own.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MidaZa
{
    public class VideoMonitorCanvasControl : Control
    {
        private MainForm parent;

        public VideoMonitorCanvasControl(MainForm form)
        {
            parent = form;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.FromArgb(8, 10, 14));

            int w = Width - 30;
            int h = Height - 50;
            // Below 31 pixels wide or 51 high there is no room for the frame, so only the
            // background is cleared.
            if (w <= 0 || h <= 0) return;

            // Compute standard 16:9 output monitor preview canvas
            int canvasW = w;
            // Starts from the full width and shrinks to fit the height when needed; at 800x500,
            // w=770 and h=450 give a 770x433 frame, while at 1000x400 the height 545 exceeds 350,
            // so the frame becomes 622x350.
            int canvasH = (int)(canvasW * 9.0 / 16.0);
            if (canvasH > h)
            {
                canvasH = h;
                canvasW = (int)(canvasH * 16.0 / 9.0);
            }

            int cx = (Width - canvasW) / 2;
            int cy = (Height - canvasH) / 2;
            Rectangle dest = new Rectangle(cx, cy, canvasW, canvasH);

            // Draw Editor monitor preview background
            double currentSec = parent.GetVideoCurrentTime();

            Color col1 = Color.FromArgb(20, 25, 45);
            Color col2 = Color.FromArgb(70, 20, 110);
            using (System.Drawing.Drawing2D.LinearGradientBrush bg = new System.Drawing.Drawing2D.LinearGradientBrush(dest, col1, col2, System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal))
            {
                g.FillRectangle(bg, dest);
            }

            // Floating circle
            float px = dest.Left + (float)((Math.Sin(currentSec * 2.0) * 0.4 + 0.5) * dest.Width);
            float py = dest.Top + (float)((Math.Cos(currentSec * 1.5) * 0.3 + 0.5) * dest.Height);
            using (SolidBrush blob = new SolidBrush(Color.FromArgb(180, 0, 229, 255)))
            {
                g.FillEllipse(blob, px - 30, py - 30, 60, 60);
            }

            // Draw text overlays like a professional broadcast monitor
            using (Font overlayFont = new Font("Segoe UI", 9, FontStyle.Bold))
            using (SolidBrush whiteText = new SolidBrush(Color.White))
            using (SolidBrush cyanText = new SolidBrush(Color.FromArgb(0, 229, 255)))
            {
                g.DrawString("SELDAREN AI VIDEO MONITOR (1080p 60fps)", overlayFont, whiteText, dest.Left + 12, dest.Top + 12);
                // Current time is shown with two decimals and total duration with one.
                g.DrawString($"Time: {currentSec:0.00}s / {parent.GetVideoTotalDuration():0.0}s", overlayFont, cyanText, dest.Left + 12, dest.Bottom - 30);
            }

            using (Pen borderPen = new Pen(Color.FromArgb(0, 229, 255), 2))
            {
                g.DrawRectangle(borderPen, dest);
            }
        }
    }
}
