/*
 * Draws temporary preview geometry in Rhino viewports: translucent red breps with wires, colored
 * curves and colored text, taken from three public lists that callers fill or replace.
 * PostDrawObjects renders these items after document objects. CalculateBoundingBox reports their
 * extent so views do not clip them. Both passes skip null lists and null entries.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;
using Color = System.Drawing.Color;
using Geometry = Rhino.Geometry;

namespace melmevan
{
    public class RedPreviewConduit : DisplayConduit
    {
        private readonly DisplayMaterial _material;
        public List<Brep> BrepsToDraw { get; set; } = new List<Brep>();
        public List<ColoredCurve> ColoredCurves { get; set; } = new List<ColoredCurve>();
        public List<ColoredText> ColoredTexts { get; set; } = new List<ColoredText>();
        /// <summary>
        /// An alpha of 150 out of 255 gives a see-through red, used both for the shaded material
        /// and for the wire edges.
        /// </summary>
        private readonly Color _brepColor = Color.FromArgb(150, 255, 0, 0);

        public RedPreviewConduit() {
            // The second argument sets the material's transparency to 0.5.
            _material = new DisplayMaterial(_brepColor, 0.5);
        }

        protected override void PostDrawObjects(DrawEventArgs e) {
            if (BrepsToDraw != null) {
                foreach (var brep in BrepsToDraw) {
                    if (brep != null) {
                        e.Display.DrawBrepShaded(brep, _material);
                        e.Display.DrawBrepWires(brep, _brepColor, -1);
                    }
                }
            }

            if (ColoredCurves != null) {
                foreach (var cc in ColoredCurves) {
                    if (cc?.Curve != null) {
                        // Each curve keeps its own color and is drawn 2 pixels thick.
                        e.Display.DrawCurve(cc.Curve, cc.Color, 2);
                    }
                }
            }

            if (ColoredTexts != null) {
                foreach (var ct in ColoredTexts) {
                    if (ct?.Text == null)
                        continue;
                    // The try sits inside the loop, so one text that fails still lets the
                    // remaining texts draw.
                    try {
                        e.Display.DrawText(ct.Text, ct.Color);
                    } catch {
                        // Fallback: draw a dot at the text plane origin if DrawText fails
                        e.Display.DrawDot(ct.Text.Plane.Origin, "", ct.Color, System.Drawing.Color.Black);
                    }
                }
            }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) {
            // Include bounding box for all shapes
            if (BrepsToDraw != null) {
                foreach (var brep in BrepsToDraw) {
                    if (brep != null) {
                        // Passing false requests the quick, less exact box, which is enough for
                        // view extents.
                        e.IncludeBoundingBox(brep.GetBoundingBox(false));
                    }
                }
            }

            if (ColoredCurves != null) {
                foreach (var cc in ColoredCurves) {
                    if (cc?.Curve != null) {
                        e.IncludeBoundingBox(cc.Curve.GetBoundingBox(false));
                    }
                }
            }

            if (ColoredTexts != null) {
                foreach (var ct in ColoredTexts) {
                    // Only the plane origin is included, as a zero-size box, so the glyphs
                    // themselves may extend past the reported box.
                    if (ct?.Text != null) {
                        // For text, let's use a simple bounding approach using its plane
                        e.IncludeBoundingBox(new BoundingBox(ct.Text.Plane.Origin, ct.Text.Plane.Origin));
                    }
                }
            }
        }
    }
}
