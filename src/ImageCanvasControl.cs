/*
 * Paints a dark background and then one of two things. If a bitmap is set, it is scaled to fit
 * with a 15-pixel margin on each side, centred and framed in purple; otherwise a centred hint
 * message is shown. SetImage stores the reference and requests a repaint, so the next OnPaint uses
 * the new image.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MidaZa
{
    public class ImageCanvasControl : Control
    {
        private Bitmap image;

        public ImageCanvasControl()
        {
            // Double buffering keeps the full clear-and-redraw done on each paint from flickering.
            DoubleBuffered = true;
        }

        public void SetImage(Bitmap bmp)
        {
            // Only the reference is kept; passing null makes the next paint show the hint text
            // again.
            image = bmp;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.FromArgb(8, 10, 14));

            if (image != null)
            {
                // The smaller of the two scale factors keeps the whole image inside the area minus
                // 30 pixels and preserves its aspect ratio; e.g. an 800x600 image in a 430x330
                // control gives ratio 0.5, a 400x300 picture drawn at (15, 15).
                float ratio = Math.Min((float)(Width - 30) / image.Width, (float)(Height - 30) / image.Height);
                int w = (int)(image.Width * ratio);
                int h = (int)(image.Height * ratio);
                int x = (Width - w) / 2;
                int y = (Height - h) / 2;

                g.DrawImage(image, x, y, w, h);
                using (Pen pen = new Pen(Color.FromArgb(168, 85, 247), 2))
                {
                    g.DrawRectangle(pen, x, y, w, h);
                }
            }
            else
            {
                using (Font font = new Font("Segoe UI", 11, FontStyle.Regular))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(100, 115, 135)))
                {
                    string msg = "🎨 Generated image preview will appear here.\nConfigure your prompt on the left and click 'Generate High-Res Image'.";
                    SizeF textSize = g.MeasureString(msg, font);
                    g.DrawString(msg, font, brush, (Width - textSize.Width) / 2, (Height - textSize.Height) / 2);
                }
            }
        }
    }
}
