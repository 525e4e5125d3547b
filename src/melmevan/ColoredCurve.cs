using Rhino.Geometry;
using System.Drawing;

namespace melmevan
{
    /// <summary>A preview curve and the color RedPreviewConduit draws it in.</summary>
    public class ColoredCurve
    {
        public Curve Curve { get; set; }
        /// <summary>
        /// Kept per curve so one conduit can draw several outline kinds in different colors.
        /// </summary>
        public Color Color { get; set; }
    }

    /// <summary>A preview text and the color RedPreviewConduit draws it in.</summary>
    public class ColoredText
    {
        public TextEntity Text { get; set; }
        public Color Color { get; set; }
    }
}
