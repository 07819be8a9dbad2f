/*
 * Shared palette and font factories for the owner-drawn controls and the main window. Back, Card
 * and Field are successively lighter surfaces, Line is for borders, Orange comes with hover and
 * disabled variants, and Text and Muted are the text colours.
 */
using System.Drawing;

namespace PelneTor
{
    /// <summary>Gemeinsames Design: dunkle Flächen, Orange als Akzent.</summary>
    internal static class Theme
    {
        public static readonly Color Back = Color.FromArgb(11, 16, 26);
        public static readonly Color Card = Color.FromArgb(15, 26, 43);
        public static readonly Color Field = Color.FromArgb(25, 38, 58);
        public static readonly Color Line = Color.FromArgb(48, 64, 88);
        public static readonly Color Orange = Color.FromArgb(247, 166, 32);
        public static readonly Color OrangeHot = Color.FromArgb(255, 188, 72);
        public static readonly Color OrangeOff = Color.FromArgb(92, 74, 44);
        public static readonly Color Text = Color.FromArgb(236, 240, 246);
        public static readonly Color Muted = Color.FromArgb(146, 160, 182);
        public static readonly Color Dark = Color.FromArgb(16, 20, 28);
        public static readonly Color Close = Color.FromArgb(204, 51, 38);

        /// <summary>
        /// Each call creates a new Segoe UI Font that the caller assigns to a control.
        /// </summary>
        public static Font Ui(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }

        /// <summary>
        /// Uses the Semibold face rather than FontStyle.Bold, and returns a new Font per call.
        /// </summary>
        public static Font Bold(float size)
        {
            return new Font("Segoe UI Semibold", size);
        }
    }
}
