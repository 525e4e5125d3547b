/*
 * Flattens a Grasshopper tree of Breps into JSON strings. Surfaces walks each branch's non-null
 * Breps face by face and records the branch path with a normal for each face. Curves walks each
 * face's loops and keeps only those that convert to a polyline, recording the vertices and the
 * loop type. The Extract methods choose which of these lists to serialize: walls get both, slabs
 * only curves, roofs only surfaces, and curved walls also get one height per Brep. A null tree
 * yields empty JSON arrays rather than an error, because every walk goes through Paths.
 */
using Grasshopper;
using Grasshopper.Kernel.Data;
using Newtonsoft.Json;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Turns a job's pieces into the JSON the backend stores: each face as SurfaceData (its branch and
        /// normal) and each face loop as CurveData (its branch, vertices and loop type).
        /// </summary>
        public static class SurfaceDataExtractor
        {
            public static (string surfaces, string curves) ExtractWall(DataTree<Brep> input)
            {
                // Surfaces and Curves each walk the tree on their own, so a surface entry and a
                // curve entry for the same face are linked only by their Branch string.
                return (JsonConvert.SerializeObject(Surfaces(input)), JsonConvert.SerializeObject(Curves(input)));
            }

            public static (string surfaces, string curves, string heights) ExtractCrvWall(DataTree<Brep> input)
            {
                // Heights are listed per non-null Brep, not per branch, so a branch holding two
                // Breps gives two entries with the same Branch.
                var heights = new List<object>();
                foreach (GH_Path path in Paths(input))
                    foreach (Brep brep in input.Branch(path).Where(b => b != null))
                    {
                        // Passing true asks for an accurate bounding box; the height is its Z
                        // extent only, so a wall from Z = 0 to Z = 3 gives 3 whatever its
                        // footprint.
                        BoundingBox box = brep.GetBoundingBox(true);
                        // Anonymous objects serialize with the property names Branch and Height,
                        // giving entries such as {"Branch":"{0;1}","Height":3.0}.
                        heights.Add(new { Branch = path.ToString(), Height = box.Max.Z - box.Min.Z });
                    }
                return (JsonConvert.SerializeObject(Surfaces(input)), JsonConvert.SerializeObject(Curves(input)), JsonConvert.SerializeObject(heights));
            }

            public static string ExtractSlab(DataTree<Brep> input) => JsonConvert.SerializeObject(Curves(input));

            public static string ExtractRoof(DataTree<Brep> input) => JsonConvert.SerializeObject(Surfaces(input));

            /// <summary>
            /// Guards only the tree itself; with null, every Extract method returns "[]" for each
            /// of its strings.
            /// </summary>
            private static IEnumerable<GH_Path> Paths(DataTree<Brep> input) => input == null ? Enumerable.Empty<GH_Path>() : input.Paths;

            private static List<SurfaceData> Surfaces(DataTree<Brep> input)
            {
                var result = new List<SurfaceData>();
                foreach (GH_Path path in Paths(input))
                    foreach (Brep brep in input.Branch(path).Where(b => b != null))
                        foreach (BrepFace face in brep.Faces)
                        {
                            // The normal is taken at the midpoint of the face's untrimmed
                            // parameter domain in both directions.
                            Vector3d normal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
                            // NormalAt evaluates the underlying surface, which ignores the face's
                            // orientation flag; flipping the normal makes it follow the face as
                            // the Brep uses it.
                            if (face.OrientationIsReversed) normal.Reverse();
                            // Invariant formatting keeps the dot as the decimal separator, so the
                            // commas always separate components; up to six decimals are kept and
                            // trailing zeros dropped, so (0, 0, 1) becomes "0,0,1" and 0.70710678
                            // becomes "0.707107".
                            result.Add(new SurfaceData { Branch = path.ToString(), Vector = FormattableString.Invariant($"{normal.X:0.######},{normal.Y:0.######},{normal.Z:0.######}") });
                        }
                return result;
            }

            private static List<CurveData> Curves(DataTree<Brep> input)
            {
                var result = new List<CurveData>();
                foreach (GH_Path path in Paths(input))
                    foreach (Brep brep in input.Branch(path).Where(b => b != null))
                        foreach (BrepFace face in brep.Faces)
                            foreach (BrepLoop loop in face.Loops)
                            {
                                // Loops that yield no curve, or whose curve is not made only of
                                // straight segments (a circular hole, for example), are skipped,
                                // so such faces add no curve entry for that loop.
                                Curve crv = loop.To3dCurve();
                                if (crv == null || !crv.TryGetPolyline(out Polyline pl)) continue;
                                // Points are joined with ";" and their coordinates with "," to
                                // three decimals; a closed unit-square loop gives
                                // "0,0,0;1,0,0;1,1,0;0,1,0;0,0,0", with the start point repeated
                                // at the end.
                                string vertices = string.Join(";", pl.Select(p => FormattableString.Invariant($"{p.X:0.###},{p.Y:0.###},{p.Z:0.###}")));
                                // The loop type is stored as its enum name, such as Outer or
                                // Inner.
                                result.Add(new CurveData { Branch = path.ToString(), Vertices = vertices, LoopType = loop.LoopType.ToString() });
                            }
                return result;
            }
        }
    }
}
