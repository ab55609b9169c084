/*
 * Blends two colours channel by channel and holds a fixed set of shared colour values that other
 * code uses for display.
 */
using System.Drawing;

namespace PrilaLix
{
    public static class ColorExtension
    {
        /// <summary>
        /// Weights color by amount and backColor by 1 − amount on each channel, and the byte cast
        /// truncates the result; e.g. (200,100,0) over black at 0.5 gives (100,50,0). Amount 1
        /// keeps color's channels and 0 gives backColor's; amounts outside 0..1 push channels out
        /// of the byte range.
        /// </summary>
        public static System.Drawing.Color Blend(this System.Drawing.Color color, System.Drawing.Color backColor, double amount)
        {
            byte r = (byte)((color.R * amount) + backColor.R * (1 - amount));
            byte g = (byte)((color.G * amount) + backColor.G * (1 - amount));
            byte b = (byte)((color.B * amount) + backColor.B * (1 - amount));
            // The three-argument FromArgb makes the result fully opaque, so any alpha on either
            // input is dropped.
            return System.Drawing.Color.FromArgb(r, g, b);
        }
        public static Color RedForegroundColor = Color.FromArgb(187, 108, 102);
        public static Color RedBackgroundColor = Color.FromArgb(247, 236, 238);

        public static Color YellowForegroundColor = Color.FromArgb(160, 141, 92);
        public static Color FailedDataBackgroundColor = Color.FromArgb(165, 160, 160);
        public static Color YellowBackgroundColor = Color.FromArgb(253, 245, 211);

        public static Color ValidDataColor = Color.FromArgb(187, 231, 187);
        public static Color UnderLODColor = Color.FromArgb(245, 170, 156);

        public static Color BlueForegroundColor = Color.FromArgb(0, 93, 112);
        public static Color BlueBackgroundColor = Color.FromArgb(229, 238, 240);

        public static Color LorlemexColor = Color.FromArgb(7, 113, 131);

        public static Color HighLODBackgroundColor = Color.FromArgb(251, 245, 225);
        public static Color HighLODForegroundColor = Color.FromArgb(224, 160, 100);

    }
}
