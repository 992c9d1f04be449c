/*
 * Maps readable names to single chars so callers can place an icon glyph wherever a char or string
 * is accepted; being const, each value is inlined into the code that uses it.
 */
namespace NorvaNex
{
    // используемые иконки из Font Awesome
    internal static class Fa
    {
        /// <summary>
        /// all these code points lie in Unicode's Private Use Area, so they show the named glyph
        /// only when drawn in a font that maps them.
        /// </summary>
        public const char Wifi = '\uF1EB';
        public const char Refresh = '\uF021';
        public const char Globe = '\uF0AC';
        public const char Desktop = '\uF108';
        public const char Lock = '\uF023';
        public const char Bell = '\uF0F3';
        public const char User = '\uF007';
        public const char Calendar = '\uF073';
        public const char Hourglass = '\uF252';
        public const char Power = '\uF011';
        public const char Signal = '\uF012';
        public const char Check = '\uF058';
        public const char Times = '\uF057';
        public const char Bolt = '\uF0E7';
        public const char FileText = '\uF0F6';
        public const char FolderOpen = '\uF07C';
        public const char Trash = '\uF014';
        public const char Save = '\uF0C7';
        public const char Search = '\uF002';
        public const char External = '\uF08E';
        public const char ArrowRight = '\uF061';
        public const char Link = '\uF0C1';
        public const char Clock = '\uF017';
        public const char Warn = '\uF071';
    }
}
