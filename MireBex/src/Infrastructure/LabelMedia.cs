using System;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// The page the printer is given, in millimetres. A roll turned by 90° feeds its label
    /// sideways, so page width and height swap; sheets are never turned.
    /// </summary>
    public class LabelMedia
    {
        /// <summary>Widths a label printer takes (a 4-inch head is about 108 mm).</summary>
        private const double MinWidth = 15, MaxWidth = 110;
        /// <summary>Label lengths along the roll.</summary>
        private const double MinLength = 10, MaxLength = 300;

        public double Width { get; private set; }
        public double Height { get; private set; }
        public bool Rotated { get; private set; }

        public static LabelMedia For(double pageWidth, double pageHeight, bool isSheet, bool rotate90)
        {
            bool rotated = rotate90 && !isSheet;
            return new LabelMedia
            {
                Width = rotated ? pageHeight : pageWidth,
                Height = rotated ? pageWidth : pageHeight,
                Rotated = rotated
            };
        }

        public static double ClampWidth(double width) => Math.Max(MinWidth, Math.Min(MaxWidth, width));

        public static double ClampLength(double length) => Math.Max(MinLength, Math.Min(MaxLength, length));
    }
}
