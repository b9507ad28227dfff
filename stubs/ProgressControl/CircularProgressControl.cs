// Stand-in for the CircularProgressControl library: a ring of ticks whose brightest, leading tick
// moves one step each Interval while started.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ProgressControl
{
    public class CircularProgressControl : UserControl
    {
        public enum Direction { CLOCKWISE, ANTICLOCKWISE }

        const int TickCount = 12;
        readonly Timer timer = new Timer();
        int step;

        public CircularProgressControl() {
            DoubleBuffered = true;
            TickColor = Color.Black;
            timer.Tick += delegate { step++; Invalidate(); };
        }

        public int Interval { get { return timer.Interval; } set { timer.Interval = value; } }
        public Direction Rotation { get; set; }
        public int StartAngle { get; set; }
        public Color TickColor { get; set; }

        public void Start() {
            step = 0;
            timer.Start();
        }

        public void Stop() {
            timer.Stop();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float radius = Math.Min(Width, Height) / 2f - 2;
            float x = Width / 2f, y = Height / 2f;
            int sign = Rotation == Direction.CLOCKWISE ? 1 : -1;
            // Tick i lies i steps behind the lead and is fainter by as much.
            for (int i = 0; i < TickCount; i++) {
                double angle = (StartAngle + sign * (step - i) * 360.0 / TickCount) * Math.PI / 180;
                float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                using (Pen pen = new Pen(Color.FromArgb(255 - i * 220 / TickCount, TickColor), 2)) {
                    e.Graphics.DrawLine(pen, x + cos * radius / 2, y + sin * radius / 2, x + cos * radius, y + sin * radius);
                }
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
