using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorvaNex
{
    /// <summary>
    /// Шрифт Font Awesome: установленный в системе, иначе встроенный в exe; null, если нет ни того ни другого.
    /// </summary>
    internal static class FaFont
    {
        private static bool _loaded;
        private static FontFamily _family;
        private static PrivateFontCollection _private;

        public static FontFamily Family()
        {
            if (_loaded) return _family;
            _loaded = true;
            try
            {
                using (InstalledFontCollection installed = new InstalledFontCollection())
                    foreach (FontFamily f in installed.Families)
                        if (f.Name == "FontAwesome") return _family = f;
            }
            catch { }
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorvaNex.fontawesome-webfont.ttf"))
                {
                    if (s == null) return null;
                    byte[] data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    // PrivateFontCollection keeps a pointer to the font memory, so it stays allocated.
                    IntPtr mem = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, mem, data.Length);
                    _private = new PrivateFontCollection();
                    _private.AddMemoryFont(mem, data.Length);
                    _family = _private.Families[0];
                }
            }
            catch { _family = null; }
            return _family;
        }
    }

    /// <summary>Иконки Font Awesome в картинках и на кнопках. Без шрифта иконки не рисуются.</summary>
    internal static class FaIcons
    {
        private static Bitmap Render(char glyph, Color color, int size, int w, int h)
        {
            FontFamily fam = FaFont.Family();
            if (fam == null) return null;
            Bitmap bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font f = new Font(fam, size, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(color))
            using (StringFormat sf = new StringFormat())
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                g.DrawString(glyph.ToString(), f, b, new RectangleF(0, 0, w, h), sf);
            }
            return bmp;
        }

        public static void SetPicture(PictureBox pb, char glyph, Color color, int size)
        {
            Bitmap bmp = Render(glyph, color, size, Math.Max(pb.Width, size), Math.Max(pb.Height, size));
            if (bmp == null) return;
            Image old = pb.Image;
            pb.Image = bmp;
            if (old != null) old.Dispose();
        }

        /// <summary>Иконка слева от текста кнопки.</summary>
        public static void Set(Button b, char glyph, Color color, int size)
        {
            Bitmap bmp = Render(glyph, color, size, size + 4, size + 4);
            if (bmp == null) return;
            b.Image = bmp;
            b.ImageAlign = ContentAlignment.MiddleLeft;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
        }

        /// <summary>Иконка вместо текста кнопки.</summary>
        public static void SetGlyph(Button b, char glyph, float size)
        {
            FontFamily fam = FaFont.Family();
            if (fam == null) return;
            b.Font = new Font(fam, size);
            b.Text = glyph.ToString();
        }
    }
}
