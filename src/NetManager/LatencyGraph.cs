using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetManager
{
    /// <summary>
    /// График задержки до цели MTR. AddSample(-1) — потеря: красная засечка внизу.
    /// </summary>
    internal sealed class LatencyGraph : Control
    {
        private const int Step = 4;
        private readonly List<float> _samples = new List<float>();

        public LatencyGraph()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        public void AddSample(float ms)
        {
            _samples.Add(ms);
            int max = Math.Max(2, (Width - 16) / Step + 1);
            if (_samples.Count > max) _samples.RemoveRange(0, _samples.Count - max);
            Invalidate();
        }

        public void Clear()
        {
            _samples.Clear();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle border = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = ToggleSwitch.RoundedRect(border, 8f))
            using (Pen pen = new Pen(Color.FromArgb(214, 220, 229), 1f))
                g.DrawPath(pen, p);
            Rectangle plot = new Rectangle(8, 18, Width - 16, Height - 30);
            float top = 1f;
            foreach (float s in _samples) if (s > top) top = s;
            top *= 1.15f;
            using (Pen grid = new Pen(Color.FromArgb(236, 239, 244), 1f))
                for (int i = 0; i <= 3; i++)
                {
                    int y = plot.Y + plot.Height * i / 3;
                    g.DrawLine(grid, plot.X, y, plot.Right, y);
                }
            using (SolidBrush tb = new SolidBrush(Theme.TextFaint))
                g.DrawString(_samples.Count == 0 ? "нет данных" : "макс. " + top.ToString("0") + " мс", Font, tb, 8f, 2f);
            var pts = new List<PointF>();
            using (Pen line = new Pen(Theme.Accent, 1.8f))
            using (Pen loss = new Pen(Color.FromArgb(255, 59, 48), 2f))
            {
                for (int i = 0; i < _samples.Count; i++)
                {
                    float x = plot.X + i * Step;
                    if (_samples[i] < 0)
                    {
                        g.DrawLine(loss, x, plot.Bottom - 6, x, plot.Bottom + 4);
                        if (pts.Count > 1) g.DrawLines(line, pts.ToArray());
                        pts.Clear();
                        continue;
                    }
                    pts.Add(new PointF(x, plot.Bottom - plot.Height * _samples[i] / top));
                }
                if (pts.Count > 1) g.DrawLines(line, pts.ToArray());
            }
        }
    }
}
