using System.Drawing;
using System.Windows.Forms;

namespace NetManager
{
    /// <summary>Цвета и кнопки оформления окна.</summary>
    internal static class Theme
    {
        public static readonly Color Accent = Color.FromArgb(0, 122, 255);
        public static readonly Color AccentDark = Color.FromArgb(0, 84, 178);
        public static readonly Color TabIdle = Color.FromArgb(228, 236, 247);
        public static readonly Color Success = Color.FromArgb(40, 167, 69);
        public static readonly Color Danger = Color.FromArgb(220, 53, 69);
        public static readonly Color Warning = Color.FromArgb(255, 149, 0);
        public static readonly Color TextDark = Color.FromArgb(32, 34, 38);
        public static readonly Color TextFaint = Color.FromArgb(130, 136, 146);

        /// <summary>Плоская цветная кнопка; цвет задаёт ButtonKind.</summary>
        public static Button MakeButton(string text, ButtonKind kind, int x, int y, int w, int h)
        {
            Color back;
            switch (kind)
            {
                case ButtonKind.Primary: back = Accent; break;
                case ButtonKind.Success: back = Success; break;
                case ButtonKind.Danger: back = Danger; break;
                case ButtonKind.Warning: back = Warning; break;
                default: back = Color.FromArgb(233, 236, 241); break;
            }
            var b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = back;
            b.ForeColor = kind == ButtonKind.Neutral ? TextDark : Color.White;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Dark(back, 0.05f);
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            return b;
        }
    }
}
