/*
 * Defines two plain data holders, one for a network interface and one for an IP configuration,
 * plus two owner-drawn WinForms list boxes. WifiList paints each WifiNetwork as a 34-pixel row: a
 * four-bar signal meter, an optional band label, the SSID, a padlock for secured networks and a
 * grey status line. MonList paints each MonItem as a 28-pixel row with a coloured status dot and
 * the text from BuildText. Both lists keep the row under the mouse in their own _hover field and
 * repaint only the rows whose hover state changes. A selected row is tinted blue and a hovered,
 * unselected row pale grey.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetManager
{
    internal sealed class IfaceInfo
    {
        public string Name = "";
        public string Desc = "";
        public bool Up;
        public bool Wireless;
        /// <summary>
        /// Shows only the name, adding a suffix when Up is false, so a control that lists these
        /// objects by ToString marks disconnected interfaces without extra formatting.
        /// </summary>
        public override string ToString() { return Name + (Up ? "" : "  (отключён)"); }
    }
    internal sealed class IpConfig
    {
        public bool Dhcp, DnsStatic;
        /// <summary>
        /// Every address string starts as empty rather than null, so a reader can test Length or
        /// compare without a null check.
        /// </summary>
        public string Ip = "", Mask = "", Gateway = "", Dns1 = "", Dns2 = "";
    }


    // --- Список Wi-Fi (owner-draw) ------------------------------------------
    internal sealed class WifiList : ListBox
    {
        /// <summary>
        /// Index of the row under the mouse, or -1 when the pointer is over no row or has left the
        /// control.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// IntegralHeight is off so the box can take any height, not one snapped to whole 34-pixel
        /// rows. Double buffering is turned on to reduce flicker on repaints.
        /// </summary>
        public WifiList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 34;
            BorderStyle = BorderStyle.None;
            BackColor = Color.White;
            IntegralHeight = false;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the client area so the right and bottom
            // edges of the 1-pixel border stay visible.
            using (GraphicsPath path = ToggleSwitch.RoundedRect(new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1), 8f))
            using (Pen pen = new Pen(Color.FromArgb(214, 220, 229), 1f))
                e.Graphics.DrawPath(pen, path);
        }
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Redraw requests can carry an index of -1, for example in an empty list, so
            // out-of-range indexes are ignored.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = e.Bounds;
            // Items that are not WifiNetwork get an early return, so for them not even the
            // background is filled.
            WifiNetwork w = Items[e.Index] as WifiNetwork;
            if (w == null) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            bool hov = e.Index == _hover && !sel;
            Color back = sel ? Color.FromArgb(219, 233, 251) : (hov ? Color.FromArgb(240, 244, 249) : Color.White);
            using (SolidBrush b = new SolidBrush(back)) g.FillRectangle(b, r);

            // индикатор сигнала из 4 столбиков
            int bars = w.Signal >= 80 ? 4 : (w.Signal >= 60 ? 3 : (w.Signal >= 30 ? 2 : (w.Signal > 0 ? 1 : 0)));
            // The bar count above uses cut-offs at 80, 60, 30 and any positive value; the colour
            // uses 60 and 30. So Signal 65 draws three green bars, 45 draws two orange bars, and 0
            // draws no lit bars.
            Color on = w.Signal >= 60 ? Color.FromArgb(52, 199, 89) : (w.Signal >= 30 ? Color.FromArgb(255, 149, 0) : Color.FromArgb(255, 59, 48));
            // sb is the shared bottom edge, 6 px below the row's middle, so all bars rise from one
            // baseline.
            int sx = r.X + 12, sb = r.Y + r.Height / 2 + 6;
            for (int i = 0; i < 4; i++)
            {
                // Bar i is 4 px wide at an x step of 6 px and is 4, 7, 10 or 13 px tall. Unlit
                // bars are filled light grey so all four bars are always shown.
                int hh = 4 + i * 3;
                Rectangle bar = new Rectangle(sx + i * 6, sb - hh, 4, hh);
                Color c = i < bars ? on : Color.FromArgb(226, 229, 234);
                using (GraphicsPath gp = ToggleSwitch.RoundedRect(bar, 1.5f))
                using (SolidBrush bb = new SolidBrush(c)) g.FillPath(bb, gp);
            }
            int tx = r.X + 46;
            // полоса
            int bndW = 56;
            string band = w.BandLabel;
            // An empty band label draws nothing, but the name column still starts at the same x,
            // so names stay aligned across rows.
            if (band.Length > 0)
            {
                using (SolidBrush bb = new SolidBrush(Color.FromArgb(0, 122, 255)))
                using (Font f = new Font(Font.FontFamily, 8f, FontStyle.Regular))
                using (StringFormat sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip })
                    g.DrawString(band, f, bb, new RectangleF(tx, r.Y + 4, bndW, 15), sf);
            }
            // With r.X 0 and a width of 300, nameX is 108 and nameW is 158. That leaves 34 px on
            // the right for the padlock drawn at r.Right - 24.
            int nameX = tx + bndW + 6, nameW = r.Width - nameX - 34;
            // имя
            using (SolidBrush bb = new SolidBrush(w.HasProfile ? Color.FromArgb(40, 167, 69) : Color.FromArgb(32, 34, 38)))
            using (Font f = new Font(Font.FontFamily, 9.5f, FontStyle.Bold))
            using (StringFormat sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip })
            {
                // Long names are cut with an ellipsis by the NoWrap format rather than wrapping
                // into the second line.
                string nm = w.Ssid + (w.Hidden ? "  (скрытая)" : "");
                g.DrawString(nm, f, bb, new RectangleF(nameX, r.Y + 2, nameW, 18), sf);
            }
            // замок
            if (w.Secured) DrawLock(g, r.Right - 24, r.Y + 4);
            // строка 2
            string sub = w.Signal + "%";
            // The status parts are appended in a fixed order, for example "65% · профиль сохранён
            // · подключена".
            if (w.HasProfile) sub += " · профиль сохранён";
            if (w.Connected) sub += " · подключена";
            if (!w.Connectable) sub += " · недоступна";
            using (SolidBrush bb = new SolidBrush(Color.FromArgb(130, 136, 146)))
            using (StringFormat sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip })
                g.DrawString(sub, Font, bb, new RectangleF(nameX, r.Y + 18, r.Width - nameX - 10, 16), sf);
        }
        /// <summary>
        /// Draws a 12×9 filled body with a shackle above it. The shackle is the top half of a 7×8
        /// ellipse centred at x + 6 and at y + 4, which is the body's top edge, so the arc ends
        /// touch the body.
        /// </summary>
        private static void DrawLock(Graphics g, int x, int y)
        {
            Color c = Color.FromArgb(150, 156, 166);
            using (Pen p = new Pen(c, 1.6f))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                g.DrawArc(p, x + 2.5f, y, 7f, 8f, 180, 180);
            }
            Rectangle body = new Rectangle(x, y + 4, 12, 9);
            using (GraphicsPath gp = ToggleSwitch.RoundedRect(body, 2f))
            using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, gp);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // IndexFromPoint gives -1 when the point is over no item, which clears the hover.
            int h = IndexFromPoint(e.Location);
            if (h != _hover)
            {
                // Only the old and new hover rows are invalidated. The range check skips indexes
                // left stale after items were removed, because GetItemRectangle throws for them.
                if (_hover >= 0 && _hover < Items.Count) Invalidate(GetItemRectangle(_hover));
                _hover = h;
                if (_hover >= 0 && _hover < Items.Count) Invalidate(GetItemRectangle(_hover));
            }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Removes the hover tint from the last hovered row before hover is reset to -1.
            if (_hover >= 0 && _hover < Items.Count) Invalidate(GetItemRectangle(_hover));
            _hover = -1;
        }
    }

    // --- Список мониторинга (owner-draw с зелёной/красной точкой) ----------
    internal sealed class MonList : ListBox
    {
        /// <summary>
        /// Same hover tracking as in WifiList: the row index under the mouse, or -1.
        /// </summary>
        private int _hover = -1;
        public MonList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 28;
            BorderStyle = BorderStyle.None;
            BackColor = Color.White;
            IntegralHeight = false;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = ToggleSwitch.RoundedRect(new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1), 8f))
            using (Pen pen = new Pen(Color.FromArgb(214, 220, 229), 1f))
                e.Graphics.DrawPath(pen, path);
        }
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = e.Bounds;
            MonItem m = Items[e.Index] as MonItem;
            if (m == null) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            bool hov = e.Index == _hover && !sel;
            Color back = sel ? Color.FromArgb(219, 233, 251) : (hov ? Color.FromArgb(240, 244, 249) : Color.White);
            using (SolidBrush b = new SolidBrush(back)) g.FillRectangle(b, r);

            // A disabled entry is grey whatever its Up state; an enabled entry is green when up
            // and red when down. The text colour below is dimmed for disabled entries in the same
            // way.
            Color dot = !m.Cfg.Enabled ? Color.FromArgb(200, 204, 210) : (m.Up ? Color.FromArgb(52, 199, 89) : Color.FromArgb(255, 59, 48));
            int d = 7;
            // The 7-pixel dot is centred vertically: with the 28-pixel row height, (28 - 7) / 2
            // puts it 10 px below the row top.
            Rectangle dr = new Rectangle(r.X + 10, r.Y + (r.Height - d) / 2, d, d);
            using (SolidBrush b = new SolidBrush(dot)) g.FillEllipse(b, dr);
            using (SolidBrush b = new SolidBrush(m.Cfg.Enabled ? Color.FromArgb(32, 34, 38) : Color.FromArgb(152, 158, 168)))
            using (StringFormat sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip })
                g.DrawString(m.BuildText(), Font, b, new RectangleF(r.X + 26, r.Y, r.Width - 32, r.Height), sf);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = IndexFromPoint(e.Location);
            if (h != _hover)
            {
                if (_hover >= 0 && _hover < Items.Count) Invalidate(GetItemRectangle(_hover));
                _hover = h;
                if (_hover >= 0 && _hover < Items.Count) Invalidate(GetItemRectangle(_hover));
            }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover >= 0 && _hover < Items.Count) Invalidate(GetItemRectangle(_hover));
            _hover = -1;
        }
    }
}
