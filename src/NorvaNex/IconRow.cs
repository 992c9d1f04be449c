/*
 * Pairs a PictureBox and a Label as one icon-and-text row.
 */
using System.Windows.Forms;

namespace NorvaNex
{
    internal class IconRow
    {
        public PictureBox Icon;
        public Label Text;
    }
}
