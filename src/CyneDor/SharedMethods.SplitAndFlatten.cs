/*
 * Helper routines on Grasshopper data trees that cut, offset and unroll Rhino breps, and derive
 * layout lines from closed outlines. Most methods walk one tree branch by branch, look up the
 * branch with the same GH_Path in a second tree, and write results under that path, so lines only
 * reach breps whose paths match theirs. The two SplitByLines variants cap and merge every split
 * piece and keep only the piece with the largest volume. FlattenBreps_crv unrolls each brep and
 * turns it about Z so that a traced iso curve lies along Y. The curve routines sort closed
 * boundaries, classify quad outlines against cut lines and draw midpoint-to-midpoint or parallel
 * lines, with tolerances taken from Tol().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Returns two trees keyed by the paths of inputA: lines joining nearby intersection points
        /// of the A and B outlines in the same branch. Lines whose midpoint lies on an A outline go
        /// to weldCurves, the rest go to intersectionCurves, and both trees are passed through
        /// DelDupCrv before returning.
        /// </summary>
        internal static (DataTree<Curve> intersectionCurves, DataTree<Curve> weldCurves) ConnectIntersection_TwoTrees(DataTree<Brep> inputA, DataTree<Brep> inputB)
        {
            var intersectionCurves = new DataTree<Curve>();
            var weldCurves = new DataTree<Curve>();
            // Points closer than this to each other are never paired. For example, with points
            // (0,0), (0.05,0) and (5,0), the first point skips the second at 0.05 and links to the
            // third at 5.
            double maxDistanceBetweenPointsA = 0.1;

            // With a null input both empty trees come back, so callers never receive null.
            if (inputA == null || inputB == null)
            {
                return (intersectionCurves, weldCurves);
            }

            var curvesA = BrepOutline(inputA, false);
            var curvesB = BrepOutline(inputB, false);

            // Outlines are keyed by the path's string form, so the A and B branches are matched by
            // path text, and null curves are removed before intersecting.
            var dictA = new Dictionary<string, List<Curve>>();
            foreach (GH_Path path in curvesA.Paths)
            {
                dictA[path.ToString()] = curvesA.Branch(path).Where(c => c != null).ToList();
            }

            var dictB = new Dictionary<string, List<Curve>>();
            foreach (GH_Path path in curvesB.Paths)
            {
                dictB[path.ToString()] = curvesB.Branch(path).Where(c => c != null).ToList();
            }

            // Only paths that have outlines in both trees are processed; a branch present in only
            // one input adds nothing to either output.
            foreach (GH_Path pathA in inputA.Paths)
            {
                string pathKey = pathA.ToString();
                if (dictA.ContainsKey(pathKey) && dictB.ContainsKey(pathKey))
                {
                    var crvA = dictA[pathKey];
                    var crvB = dictB[pathKey];

                    var intersectionPoints = new List<Point3d>();
                    foreach (var intersetCrvA in crvA)
                    {
                        foreach (var intersetCrvB in crvB)
                        {
                            // Every A outline is tested against every B outline using Tol() for
                            // both the intersection and the overlap tolerance, and only PointA of
                            // each event is kept. An overlap event therefore adds one point and
                            // not a span.
                            var events = Rhino.Geometry.Intersect.Intersection.CurveCurve(intersetCrvA, intersetCrvB, Tol(), Tol());
                            if (events != null)
                            {
                                foreach (var evt in events)
                                {
                                    intersectionPoints.Add(evt.PointA);
                                }
                            }
                        }
                    }

                    // At least two points are needed to form a line; a branch with zero or one hit
                    // adds nothing.
                    if (intersectionPoints.Count >= 2)
                    {
                        var lines = new List<Curve>();
                        // Each point links to its nearest other point that is farther than
                        // maxDistanceBetweenPointsA. Mutual neighbours produce both i→j and j→i,
                        // so the same segment can appear twice before DelDupCrv runs.
                        for (int i = 0; i < intersectionPoints.Count; i++)
                        {
                            int nearestIndex = -1;
                            double minDistance = double.MaxValue;

                            for (int j = 0; j < intersectionPoints.Count; j++)
                            {
                                if (i == j)
                                    continue;

                                double distance = intersectionPoints[i].DistanceTo(intersectionPoints[j]);

                                if (distance > maxDistanceBetweenPointsA && distance < minDistance)
                                {
                                    minDistance = distance;
                                    nearestIndex = j;
                                }
                            }

                            // nearestIndex stays -1 when every other point lies within the 0.1
                            // threshold, and then no line is made for that point.
                            if (nearestIndex >= 0)
                            {
                                lines.Add(new LineCurve(intersectionPoints[i], intersectionPoints[nearestIndex]).ToNurbsCurve());
                            }
                        }

                        foreach (var line in lines)
                        {
                            // The midpoint decides the class: if it lies within Tol() of any A
                            // outline, the line runs along A and is treated as a weld.
                            var midPt = line.PointAtNormalizedLength(0.5);
                            bool belongsToA = false;

                            foreach (var curve in crvA)
                            {
                                double t;
                                if (curve.ClosestPoint(midPt, out t))
                                {
                                    if (curve.PointAt(t).DistanceTo(midPt) <= Tol())
                                    {
                                        belongsToA = true;
                                        break;
                                    }
                                }
                            }

                            if (belongsToA)
                            {
                                weldCurves.Add(line, pathA);
                            }
                            else
                            {
                                intersectionCurves.Add(line, pathA);
                            }
                        }
                    }
                }
            }

            intersectionCurves = DelDupCrv(intersectionCurves);
            weldCurves = DelDupCrv(weldCurves);
            return (intersectionCurves, weldCurves);
        }

        /// <summary>
        /// Splits every brep of a branch with that branch's cut lines and keeps a single brep per
        /// branch: the capped piece with the largest volume among the pieces of all breps in that
        /// branch. Branches with no usable brep are left out of the result.
        /// </summary>
        internal static DataTree<Brep> SplitByLines(DataTree<Brep> breps, DataTree<Curve> cutLines)
        {
            var splittedBreps = new DataTree<Brep>();

            foreach (GH_Path path in breps.Paths)
            {
                var brepList = breps.Branch(path);
                // A branch with no matching cut-line path gets an empty list, so its breps pass
                // through unsplit but are still capped and measured below.
                var curveList = cutLines.PathExists(path) ? cutLines.Branch(path) : new List<Curve>();

                var tempResults = new List<Brep>();

                foreach (var brep in brepList)
                {
                    if (brep == null) continue;

                    if (curveList.Count == 0)
                    {
                        tempResults.Add(brep);
                        continue;
                    }

                    // The cut lines are used as cutters with Vector3d.ZAxis as the direction. A
                    // null or empty result keeps the brep whole rather than dropping it.
                    var splitResult = brep.Split(curveList.Cast<GeometryBase>(), Vector3d.ZAxis, true, Tol());
                    if (splitResult != null && splitResult.Length > 0)
                    {
                        tempResults.AddRange(splitResult);
                    }
                    else
                    {
                        tempResults.Add(brep);
                    }
                }

                if (tempResults.Count == 0)
                    continue;

                Brep largestBrep = null;
                // Starting from double.MinValue means the first non-null piece is always taken,
                // even when its volume is 0.
                double maxVolume = double.MinValue;

                foreach (var item in tempResults)
                {
                    if (item == null) continue;

                    // closes the planar holes of brep
                    Brep currentBrep = item.CapPlanarHoles(Tol()) ?? item;
                    // merges coplanar cutting faces, since this doesn't happen automatically
                    currentBrep.MergeCoplanarFaces(Tol());

                    // Volume falls back to 0 when VolumeMassProperties.Compute returns null, for
                    // example on a piece that stays open after capping. Such a piece only wins if
                    // no other piece has a positive volume.
                    double vol = VolumeMassProperties.Compute(currentBrep)?.Volume ?? 0.0;

                    if (vol > maxVolume)
                    {
                        maxVolume = vol;
                        largestBrep = currentBrep;
                    }
                }

                if (largestBrep != null)
                {
                    splittedBreps.Add(largestBrep, path);
                }
            }

            return splittedBreps;
        }

        /// <summary>
        /// Works like SplitByLines, but picks the largest piece per brep rather than per branch,
        /// over the tree returned by UpperBranch. Each brep's pieces are matched to cut lines one
        /// path level higher.
        /// </summary>
        internal static DataTree<Brep> SplitByLines_Flat(DataTree<Brep> breps, DataTree<Curve> cutLines)
        {
            var splittedBreps = new DataTree<Brep>();
            // A null brep tree returns an empty tree. A null cutLines tree has no such guard.
            if (breps == null) return splittedBreps;

            var flatBreps = UpperBranch(breps);
            
            foreach (GH_Path path in flatBreps.Paths)
            {
                var brepList = flatBreps.Branch(path);
                
                // Construct cut lines path 
                GH_Path curvePath = path.Length >= 2
                    ? new GH_Path(path.Indices.Take(path.Length - 1).ToArray())
                    : path;
                
                // For example, a brep at {0;2;5} takes its cut lines from {0;2}, while a
                // single-index path such as {3} looks up {3} itself.
                var curveList = cutLines.PathExists(curvePath) ? cutLines.Branch(curvePath) : new List<Curve>();

                foreach (var brep in brepList)
                {
                    if (brep == null) continue;

                    // With no cut lines the brep is written unchanged, without capping or merging,
                    // which differs from SplitByLines.
                    if (curveList.Count == 0)
                    {
                        splittedBreps.Add(brep, path);
                        continue;
                    }

                    var splitResult = brep.Split(curveList.Cast<GeometryBase>(), Vector3d.ZAxis, true, Tol());
                    if (splitResult == null || splitResult.Length == 0)
                    {
                        splittedBreps.Add(brep, path);
                        continue;
                    }

                    Brep largestBrep = null;
                    double maxVolume = double.MinValue;

                    // Each piece is capped with CapPlanarHoles, falling back to the uncapped
                    // piece, then its coplanar faces are merged in place, and its volume is
                    // compared. Only the largest piece of this brep is added under its own path.
                    foreach (var item in splitResult)
                    {
                        if (item == null) continue;

                        Brep currentBrep = item.CapPlanarHoles(Tol()) ?? item;
                        currentBrep.MergeCoplanarFaces(Tol());

                        double vol = VolumeMassProperties.Compute(currentBrep)?.Volume ?? 0.0;

                        if (vol > maxVolume)
                        {
                            maxVolume = vol;
                            largestBrep = currentBrep;
                        }
                    }

                    if (largestBrep != null)
                    {
                        splittedBreps.Add(largestBrep, path);
                    }
                }
            }

            return splittedBreps;
        }

        /// <summary>
        /// Gives each brep thickness by offsetting only its first face by the negative wall
        /// thickness. The bool arguments of CreateFromOffsetFace ask for a one-sided offset that is
        /// made into a solid.
        /// </summary>
        internal static DataTree<Brep> ExtrudeWideSrf_crv(DataTree<Brep> wideSrf, double wall_material_thickness)
        {
            var extrudedwideSrf = new DataTree<Brep>();

            foreach (GH_Path path in wideSrf.Paths)
            {
                foreach (var brep in wideSrf.Branch(path))
                {
                    // Only Faces[0] is offset, so any other faces of a multi-face brep are
                    // ignored.
                    var face = brep.Faces[0];

                    // get the surface normal at the center of the face
                    face.ClosestPoint(face.GetBoundingBox(false).Center, out var u, out var v);
                    var normal = face.NormalAt(u, v);

                    // extrude the surface along the normal direction
                    double extrudeDistance = -wall_material_thickness;

                    // The negative distance offsets against the face normal. When the offset
                    // fails, the original brep is kept so that each input brep still yields one
                    // output item.
                    var extruded = Brep.CreateFromOffsetFace(face, extrudeDistance, Tol(), false, true);
                    if (extruded != null)
                    {
                        extrudedwideSrf.Add(extruded, path);                       
                    }
                    else
                    {
                        extrudedwideSrf.Add(brep, path);
                    }
                }
            }


            return extrudedwideSrf;
        }

        /// <summary>
        /// Unrolls each brep flat and rotates it about Z so that the unrolled copy of one
        /// near-vertical iso curve runs along the Y axis. The unrolled curves are returned in a
        /// second tree under the same paths.
        /// </summary>
        internal static (DataTree<Brep> flattenedSrf, DataTree<Curve> unrollLines) FlattenBreps_crv(DataTree<Brep> wideSrf_crv)
        {
            var flattenedSrf = new DataTree<Brep>();
            var unrollLines = new DataTree<Curve>();

            foreach (var path in wideSrf_crv.Paths)
            {
                var breps = wideSrf_crv.Branch(path);

                foreach (var brep in breps)
                {
                    // Both iso curves come from the untrimmed underlying surface: one along u at
                    // the maximum v, and one along v at the minimum u.
                    var originalSurface = brep.Faces[0].UnderlyingSurface();

                    var isocrv0 = originalSurface.IsoCurve(0, originalSurface.Domain(1).Max); //横轴
                    var isocrv1 = originalSurface.IsoCurve(1, originalSurface.Domain(0).Min); //竖轴

                    Curve lowestCurve = null;
                    var iso0_vec = isocrv0.PointAtEnd - isocrv0.PointAtStart;
                    var iso1_vec = isocrv1.PointAtEnd - isocrv1.PointAtStart;
                    iso0_vec.Unitize();
                    iso1_vec.Unitize();

                    // An iso curve is chosen when its start-to-end direction has |Z| > 0.9,
                    // meaning it lies within about 25.8° of vertical. The u-direction curve is
                    // tested first.
                    if (Math.Abs(iso0_vec.Z) > 0.9)
                        lowestCurve = isocrv0;
                    else if (Math.Abs(iso1_vec.Z) > 0.9)
                        lowestCurve = isocrv1;

                    // When neither iso curve is near vertical, the brep is passed through as it
                    // is, neither unrolled nor rotated.
                    if (lowestCurve == null)
                    {
                        flattenedSrf.Add(brep, path);
                        continue;
                    }                   

                    // unroll
                    var unroller = new Unroller(brep)
                    {
                        ExplodeOutput = false
                    };

                    // The chosen iso curve is unrolled together with the brep, so its flat copy
                    // shows where that edge direction ends up after unrolling.
                    unroller.AddFollowingGeometry(lowestCurve);

                    var unrolledBreps = unroller.PerformUnroll(
                        out var unrollCurves,
                        out var _,
                        out var _);

                    // A failed unroll falls back to the original brep so the branch keeps its item
                    // count.
                    if (unrolledBreps == null || unrolledBreps.Length == 0)
                    {
                        flattenedSrf.Add(brep, path);
                        continue;
                    }

                    // Only the first unrolled brep is kept.
                    var flatBrep = unrolledBreps[0];

                    // rotate flattened surface to be parallel to y axis
                    if (unrollCurves != null && unrollCurves.Length > 0)
                    {
                        // The first unrolled curve is the flat copy of the chosen iso curve, and
                        // its direction is used to align the piece.
                        var outlineCrv = unrollCurves[0];
                        var outlineVec = outlineCrv.PointAtEnd - outlineCrv.PointAtStart;
                        outlineVec.Unitize();
                        var parallelVec = Vector3d.YAxis;
                        double angle = Vector3d.VectorAngle(outlineVec, parallelVec);

                        // The skip test folds the angle into 0..π/2, so a curve pointing along -Y
                        // (angle π) folds to 0 and is not rotated. The rotation below still uses
                        // the unfolded angle.
                        if (angle > Math.PI / 2)
                        {
                            angle = Math.PI - angle;
                        }

                        // 0.01 rad is about 0.57°; smaller misalignments are left as they are.
                        if (angle > 0.01)
                        {
                            Point3d basePoint = outlineCrv.PointAtStart;
                            double rotateAngle = Vector3d.VectorAngle(outlineVec, parallelVec);

                            // The sign of the cross product's Z picks the turn direction. For a
                            // curve along +X the angle is π/2 and cross(X, Y) = +Z, so the piece
                            // turns +90° about its start point and the curve ends up along +Y.
                            var cross = Vector3d.CrossProduct(outlineVec, parallelVec);
                            if (cross.Z < 0) 
                                rotateAngle = -rotateAngle;

                            var xform = Transform.Rotation(rotateAngle, Vector3d.ZAxis, basePoint);
                            flatBrep.Transform(xform);
                        }
                    }

                    flattenedSrf.Add(flatBrep, path);

                    if (unrollCurves != null)
                    {
                        unrollLines.AddRange(unrollCurves, path);
                    }
                }
            }

            return (flattenedSrf, unrollLines);
        }

        /// <summary>
        /// Fills each brep's bounding box with lines parallel to Y, spaced curve_distance apart
        /// along X. Each line is projected onto the brep along Z, and projected curves lying on a
        /// brep edge are dropped. Results are grouped per piece.
        /// </summary>
        internal static DataTree<Curve> DrawCurveLines(DataTree<Brep> placedCrvBreps, double curve_distance)
        {
            var allParallelLines = new DataTree<Curve>();

            // early return if inputs are null or curve_distance invalid
            if (placedCrvBreps == null ||
                placedCrvBreps.DataCount == 0 ||
                curve_distance <= 0)
            {
                // A null or empty tree, or a spacing of zero or less, returns an empty tree; a
                // spacing of zero or less would otherwise never end the X loop.
                return new DataTree<Curve>();
            }

            // main process - Generate parallel lines for each timber piece
            foreach (var path in placedCrvBreps.Paths)
            {
                var breps = placedCrvBreps.Branch(path);

                // Track piece indices within the branch
                var pieceIndex = 0;
                foreach (var brep in breps)
                {
                    var bbox = brep.GetBoundingBox(true);
                    // Lines are drawn in the plane of the box bottom, so the projection along Z
                    // reaches surfaces that lie above them.
                    double zPlane = bbox.Min.Z;

                    // Generate parallel lines along X axis
                    var rawParallelLines = new List<Curve>();
                    double currentX = bbox.Min.X;

                    // The loop includes Max.X itself. For example, a box 10 wide with a spacing of
                    // 3 gives lines at offsets 0, 3, 6 and 9, four lines in all.
                    while (currentX <= bbox.Max.X)
                    {
                        var lineStart = new Point3d(currentX, bbox.Min.Y, zPlane);
                        var lineEnd = new Point3d(currentX, bbox.Max.Y, zPlane);
                        var parallelLine = new Line(lineStart, lineEnd);
                        rawParallelLines.Add(new LineCurve(parallelLine));
                        currentX += curve_distance;
                    }

                    // cache brep edge curves
                    var breptEdgeCurves = new List<Curve>();
                    // Edge copies are made once per brep and reused for every projected line
                    // below.
                    foreach (var edge in brep.Edges)
                    {
                        breptEdgeCurves.Add(edge.DuplicateCurve());
                    }

                    // Build unique path for this piece: {first path index, pieceIndex}
                    var uniquePath = new GH_Path(new int[] { path.Indices[0], pieceIndex });

                    // process each line independently
                    foreach (var parallelLine in rawParallelLines)
                    {
                        // project line to brep surface
                        var projectedCrvs = Curve.ProjectToBrep(parallelLine, brep, Vector3d.ZAxis, Tol());

                        // ensure projection exists
                        if (projectedCrvs == null || projectedCrvs.Length == 0)
                            continue;

                        // filter out curves that coincide with brep edges
                        foreach (var proCrv in projectedCrvs)
                        {
                            // A projection whose midpoint lies within Tol() of any edge is treated
                            // as running along the boundary and is discarded.
                            var midPoint = proCrv.PointAtNormalizedLength(0.5);
                            bool isBrepEdgeCurve = false;

                            foreach (var edgeCurve in breptEdgeCurves)
                            {
                                if (edgeCurve.ClosestPoint(midPoint, out var t, Tol()))
                                {
                                    var edgePoint = edgeCurve.PointAt(t);
                                    if (midPoint.DistanceTo(edgePoint) < Tol())
                                    {
                                        isBrepEdgeCurve = true;
                                        break;
                                    }
                                }
                            }

                            if (!isBrepEdgeCurve)
                            {
                                allParallelLines.Add(proCrv, uniquePath);
                            }
                        }
                    }

                    // The index only advances per brep, so a brep whose lines all get filtered out
                    // still uses up its index.
                    pieceIndex++;
                }
            }

            return allParallelLines;
        }

        /// <summary>
        /// Sorts each branch's closed curves by containment in the world XY plane. A branch holding
        /// one curve sends it to outerBoundary. In branches with several curves, curves lying
        /// inside another curve go to sortedBoundary and the rest go to innerBoundary.
        /// </summary>
        internal static (DataTree<Curve> outerBoundary, DataTree<Curve> innerBoundary, DataTree<Curve> sortedBoundary) SeperateCrv(DataTree<Curve> input)
        {
            var outerBoundary = new DataTree<Curve>();
            var innerBoundary = new DataTree<Curve>();
            var sortedBoundary = new DataTree<Curve>();

            foreach (var path in input.Paths)
            {
                var crvs = input.Branch(path);
                bool[] isHole = new bool[crvs.Count];

                for (int i = 0; i < crvs.Count; i++)
                {
                    // Clockwise curves are reversed in place, so the curve objects held by the
                    // input tree are changed and every curve leaves counterclockwise.
                    if (crvs[i].ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.Clockwise)
                    {
                        crvs[i].Reverse();
                    }
                }

                if (crvs.Count == 1)
                {
                    outerBoundary.Add(crvs[0], path);
                    continue;
                }

                for (int i = 0; i < crvs.Count; i++)
                {
                    // A curve counts as lying inside another when its midpoint tests Inside
                    // another curve with a 0.01 tolerance. Points on a boundary count as not
                    // inside.
                    Point3d testPoint = crvs[i].PointAtNormalizedLength(0.5);

                    for (int j = 0; j < crvs.Count; j++)
                    {
                        if (i != j &&
                            crvs[j].Contains(testPoint, Plane.WorldXY, 0.01) == PointContainment.Inside)
                        {
                            isHole[i] = true;
                            break;
                        }
                    }
                }

                for (int i = 0; i < crvs.Count; i++)
                {
                    if (isHole[i])
                    {
                        sortedBoundary.Add(crvs[i], path);
                    }
                    else
                    {
                        innerBoundary.Add(crvs[i], path);
                    }
                }
            }

            return (outerBoundary, innerBoundary, sortedBoundary);
        }

        // add points to edges = double the intersection points
        internal static (DataTree<Point3d> Point, DataTree<Point3d> pureLinesPoint, DataTree<Curve> finalLines) Divide1Crv(DataTree<Curve> input)
        {
            // Each of the three components comes from its own MakeCutlines call with null as the
            // second argument.
            var Point = MakeCutlines(input, null).pointsResult;
            var pureLinesPoint = MakeCutlines(input, null).intersectionPointResult;
            var finalLines = MakeCutlines(input, null).finalLines;

            return (Point, pureLinesPoint, finalLines);
        }

        internal static (DataTree<Point3d> Point, DataTree<Point3d> pureLinesPoint, DataTree<Curve> finalLines) DivideMultiCrv(DataTree<Curve> Out, DataTree<Curve> In)
        {
            // Same as Divide1Crv, but each MakeCutlines call receives both the Out and the In
            // curve trees.
            var Point = MakeCutlines(Out, In).pointsResult;
            var pureLinesPoint = MakeCutlines(Out, In).intersectionPointResult;
            var finalLines = MakeCutlines(Out, In).finalLines;

            return (Point, pureLinesPoint, finalLines);
        }

        internal static (DataTree<Curve> AllCutLines, DataTree<Brep> SpliteSrf) DivideSrf(DataTree<Brep> Srf, DataTree<Curve> CutLines1, DataTree<Curve> CutLines2)
        {
            var AllCutLines = new DataTree<Curve>();
            // Both cut-line trees are merged by path into one tree before deduplication.
            AllCutLines.MergeTree(CutLines1);
            AllCutLines.MergeTree(CutLines2);

            var AllCutLinesResult = DelDupCrv(AllCutLines);

            // The surfaces are cut with the merged tree, while the returned lines are the
            // DelDupCrv result.
            var SpliteSrf = CutSurface(Srf, AllCutLines);

            return (AllCutLinesResult, SpliteSrf);
        }

        /// <summary>
        /// Classifies each closed outline from BrepToLine per branch by comparing its segments with
        /// that branch's cut lines. If every segment matches a cut line, the outline goes to
        /// square; otherwise it goes to quadri when it has four segments, and to others in any
        /// other case. Curves that are not polylines are dropped.
        /// </summary>
        internal static (DataTree<Curve> square, DataTree<Curve> quadri, DataTree<Curve> others) Piece(DataTree<Brep> SpliteSrf, DataTree<Curve> CutLines)
        {
            var square = new DataTree<Curve>();
            var quadri = new DataTree<Curve>();
            var others = new DataTree<Curve>();

            var LineResult = BrepToLine(SpliteSrf);

            foreach (var path in LineResult.Paths)
            {
                var DashedSrfList = LineResult.Branch(path);
                var CutLinesList = CutLines.PathExists(path) ? CutLines.Branch(path) : new List<Curve>();

                foreach (var crv in DashedSrfList)
                {
                    bool AllMatch = true;

                    if (crv.TryGetPolyline(out Rhino.Geometry.Polyline polyline))
                    {
                        // A segment matches a cut line when their lengths agree within Tol() and
                        // their ends coincide in either direction, so the direction of a cut line
                        // does not matter.
                        for (int i = 0; i < polyline.Count - 1; i++)
                        {
                            var startPoint = polyline[i];
                            var endPoint = polyline[i + 1];

                            bool found = false;

                            foreach (var cut in CutLinesList)
                            {
                                if (Math.Abs(cut.GetLength() - startPoint.DistanceTo(endPoint)) > Tol())
                                    continue;

                                var cutStart = cut.PointAtStart;
                                var cutEnd = cut.PointAtEnd;

                                if ((startPoint.DistanceTo(cutStart) < Tol() && endPoint.DistanceTo(cutEnd) < Tol()) ||
                                    (startPoint.DistanceTo(cutEnd) < Tol() && endPoint.DistanceTo(cutStart) < Tol()))
                                {
                                    found = true;
                                    break;
                                }
                            }

                            // One unmatched segment is enough to end the scan for this outline.
                            if (!found)
                            {
                                AllMatch = false;
                                break;
                            }
                        }

                        if (AllMatch)
                        {
                            square.Add(crv, path);
                        }
                        else if (polyline.Count - 1 == 4)
                        {
                            quadri.Add(crv, path);
                        }
                        else
                        {
                            others.Add(crv, path);
                        }
                    }
                }
            }

            return (square, quadri, others);
        }
    
        /// <summary>
        /// Draws one line per quad outline, joining the midpoints of two of its sides. Which two
        /// depends on how many sides OverlappedIndex reports against the branch's cut lines.
        /// Non-polylines, and counts above 3, yield no line.
        /// </summary>
        internal static DataTree<Curve> SquareLine(DataTree<Curve> input, DataTree<Curve> CutLines)
        {
            var newLines = new DataTree<Curve>();

            foreach (var path in input.Paths)
            {
                var cutLinesList = CutLines.PathExists(path) ? CutLines.Branch(path) : new List<Curve>();
                var crvList = input.Branch(path);

                foreach (var crv in crvList)
                {
                    if (crv.TryGetPolyline(out Rhino.Geometry.Polyline polyline))
                    {
                        var lineList = new List<Line>();
                        for (int i = 0; i < polyline.Count - 1; i++)
                        {
                            lineList.Add(new Line(polyline[i], polyline[i + 1]));
                        }

                        List<int> overlappedIndex = OverlappedIndex(crv, cutLinesList);

                        // Two reported sides are joined midpoint to midpoint directly, whether or
                        // not they are opposite each other.
                        if (overlappedIndex.Count == 2)
                        {
                            var pt1 = lineList[overlappedIndex[0]].PointAt(0.5);
                            var pt2 = lineList[overlappedIndex[1]].PointAt(0.5);
                            var line = new Line(pt1, pt2);

                            newLines.Add(line.ToNurbsCurve(), path);
                        }
                        else if (overlappedIndex.Count == 1)
                        {
                            int idx0 = overlappedIndex[0];
                            // (idx + 2) % 4 picks the opposite side of a four-sided outline. For
                            // example, side 3 pairs with side 1.
                            int idx1 = (idx0 + 2) % 4;
                            var pt1 = lineList[idx0].PointAt(0.5);
                            var pt2 = lineList[idx1].PointAt(0.5);

                            var line = new Line(pt1, pt2);
                            newLines.Add(line.ToNurbsCurve(), path);
                        }
                        else if (overlappedIndex.Count == 3)
                        {
                            int goodIndex = -1;
                            int goodIndex_opposite = -1;
                            bool found = false;

                            // Among three reported sides, the first pair whose indices differ by
                            // exactly 2 is used. For example, {0,1,2} joins sides 0 and 2, and
                            // when no such pair exists no line is added.
                            for (int i = 0; i < overlappedIndex.Count; i++)
                            {
                                for (int j = i + 1; j < overlappedIndex.Count; j++)
                                {
                                    int idx1 = overlappedIndex[i];
                                    int idx2 = overlappedIndex[j];
                                    if (Math.Abs(idx1 - idx2) == 2)
                                    {
                                        goodIndex = idx1;
                                        goodIndex_opposite = idx2;
                                        found = true;
                                        break;
                                    }
                                }
                                if (found) break;
                            }


                            if (goodIndex != -1 && goodIndex_opposite != -1)
                            {
                                var pt1 = lineList[goodIndex].PointAt(0.5);
                                var pt2 = lineList[goodIndex_opposite].PointAt(0.5);

                                var line = new Line(pt1, pt2);
                                newLines.Add(line.ToNurbsCurve(), path);
                            }
                        }
                        else if (overlappedIndex.Count == 0)
                        {
                            var segments = new List<Line>(lineList);

                            // With no reported sides, an outline with all sides equal within Tol()
                            // joins the midpoints of sides 0 and 2.
                            bool allSameLength = true;
                            double firstLength = segments[0].Length;

                            for (int i = 1; i < segments.Count; i++)
                            {
                                if (Math.Abs(segments[i].Length - firstLength) > Tol())
                                {
                                    allSameLength = false;
                                    break;
                                }
                            }

                            Point3d pt1, pt2;

                            if (allSameLength)
                            {
                                pt1 = segments[0].PointAt(0.5);
                                pt2 = segments[2].PointAt(0.5);
                            }
                            else
                            {
                                // With ties, the first longest side is kept, because only a
                                // strictly greater length replaces it.
                                Line longestSegment = segments[0];
                                double maxLength = longestSegment.Length;
                                for (int i = 1; i < segments.Count; i++)
                                {
                                    if (segments[i].Length > maxLength)
                                    {
                                        maxLength = segments[i].Length;
                                        longestSegment = segments[i];
                                    }
                                }

                                var remainingSegments = new List<Line>();
                                foreach (var segment in lineList)
                                {
                                    // Sides that share an endpoint with the longest side are its
                                    // neighbours. For a 4 by 2 rectangle with sides 4, 2, 4, 2,
                                    // sides 1 and 3 are collected, so the line joins the midpoints
                                    // of the two short sides and runs parallel to the long sides.
                                    if (!segment.Equals(longestSegment) &&
                                        (segment.From.DistanceTo(longestSegment.From) < Tol() ||
                                         segment.To.DistanceTo(longestSegment.From) < Tol() ||
                                         segment.From.DistanceTo(longestSegment.To) < Tol() ||
                                         segment.To.DistanceTo(longestSegment.To) < Tol()))
                                    {
                                        remainingSegments.Add(segment);
                                    }
                                }

                                // The line is built from the first two neighbours, in side order.
                                pt1 = remainingSegments[0].PointAt(0.5);
                                pt2 = remainingSegments[1].PointAt(0.5);
                            }

                            var line = new Line(pt1, pt2);
                            newLines.Add(line.ToNurbsCurve(), path);
                        }
                    }
                }
            }

            return newLines;
        }
    }
}
