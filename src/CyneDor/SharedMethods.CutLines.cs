/*
 * Finds straight cut lines inside planar outline regions, each running from a selected corner
 * vertex to a nearby vertex or edge point on the same path. MakeCutlines is the vertex route.
 * Concave and Convex pick start vertices from the outer and inner polylines by turn direction,
 * EveryPt lists the candidate end vertices, LineToBrep builds planar surfaces, and
 * MadeCutWithPts_info keeps the nearest lines that pass the tests. ClosestPtOnPoly followed by
 * Cutlines_new is an edge route that aims at closest points on outline segments instead.
 * JudgeCutlines_right then chooses among equally near lines. IsCrvIntersect and IsCrvOutside are
 * the shared validity tests, and every comparison reads its tolerance through Tol.
 */
using Grasshopper;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;


namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Reads the active document's model absolute tolerance on every call, so all distance and
        /// parameter comparisons follow the current document units; an active document is needed.
        /// </summary>
        internal static double Tol()
        {
            return RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
        }

        /// <summary>
        /// Builds planar Breps from all curves of a branch together, so an outline and the inner
        /// curves sharing its path can form one surface. A branch for which no planar Brep can be
        /// made is left out entirely, which the later PathExists checks rely on.
        /// </summary>
        internal static DataTree<Brep> LineToBrep(DataTree<Curve> input)
        {
            DataTree<Brep> outputSrf_DT = new DataTree<Brep>();

            for (int n = 0; n < input.BranchCount; n++)
            {
                GH_Path path = input.Paths[n];

                Brep[] srf = Brep.CreatePlanarBreps(input.Branches[n], Tol());

                if (srf != null)
                {
                    outputSrf_DT.AddRange(srf, path);
                }
            }

            return outputSrf_DT;
        }

        /// <summary>
        /// Splits each curve where an endpoint of another curve in the same branch lies on it
        /// within Tol. For example, a segment from (0,0) to (10,0) touched by a segment starting at
        /// (4,0) comes out as pieces 0–4 and 4–10. Curves with no such contact, or whose split
        /// yields nothing, pass through unchanged.
        /// </summary>
        internal static DataTree<Curve> SpliteOverlappedCrv(DataTree<Curve> input)
        {
            DataTree<Curve> output_DT = new DataTree<Curve>();

            foreach (var path in input.Paths)
            {
                var originalCurves = new List<Curve>(input.Branch(path));

                foreach (var currentCrv in originalCurves)
                {
                    var splitPoints = new List<double>();

                    foreach (var otherCrv in originalCurves)
                    {
                        // Identity is compared rather than geometry, so a separate but identical
                        // curve still counts as another curve.
                        if (!ReferenceEquals(currentCrv, otherCrv))
                        {
                            foreach (var pt in new[] { otherCrv.PointAtStart, otherCrv.PointAtEnd })
                            {
                                if (currentCrv.ClosestPoint(pt, out double t, Tol()))
                                {
                                    // The explicit distance check keeps only endpoints that really
                                    // lie on this curve, not merely near its closest point.
                                    if (currentCrv.PointAt(t).DistanceTo(pt) < Tol())
                                    {
                                        splitPoints.Add(t);
                                    }
                                }
                            }
                        }
                    }

                    if (splitPoints.Count > 0)
                    {
                        // Parameters are sorted so they run along the curve; the same parameter
                        // appears twice when two other curves end at the same point.
                        splitPoints.Sort();
                        Curve[] splitSegments = currentCrv.Split(splitPoints);

                        if (splitSegments != null && splitSegments.Length > 0)
                        {
                            output_DT.AddRange(splitSegments, path);
                        }
                        else
                        {
                            output_DT.Add(currentCrv, path);
                        }
                    }
                    else
                    {
                        output_DT.Add(currentCrv, path);
                    }
                }
            }

            return output_DT;
        }

        /// <summary>
        /// Returns true when the cut line crosses no segment of the polyline at an interior point,
        /// and false at the first such crossing. Segments touching concaveIndex or targetIndex are
        /// skipped, since the cut line meets those at its own ends.
        /// </summary>
        internal static bool IsCrvIntersect(Polyline pl, LineCurve cutLine, int concaveIndex, int targetIndex)
        {
            Line cutLn = new Line(cutLine.PointAtStart, cutLine.PointAtEnd);

            for (int i = 0; i < pl.Count - 1; i++)
            {
                // The polyline is treated as closed with its last point repeating the first, so
                // the modulo maps the end of the last segment back to index 0. For example, with 5
                // points (4 distinct), segment 3 runs from vertex 3 to vertex 0.
                int nextIndex = (i + 1) % (pl.Count - 1);

                if (i != concaveIndex && nextIndex != concaveIndex && i != targetIndex && nextIndex != targetIndex)
                {
                    var segmentLn = new Line(pl[i], pl[nextIndex]);

                    // The lines are intersected as infinite lines, so the parameter window below
                    // is what limits a hit to both finite segments. Parameters within Tol of 0 or
                    // 1 count as touching at an end and do not reject the cut.
                    if (Intersection.LineLine(cutLn, segmentLn, out double t1, out double t2, Tol(), false))
                    {
                        if (t1 > Tol() && t1 < 1.0 - Tol() && t2 > Tol() && t2 < 1.0 - Tol())
                        {
                            return false; 
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Judges a cut line by its midpoint alone: a midpoint farther than Tol from the surface
        /// means outside. A null surface or line also counts as outside, so callers drop it. For
        /// example, in an L-shaped region, a line joining the two tips of the L has its midpoint in
        /// the empty corner and is reported outside.
        /// </summary>
        internal static bool IsCrvOutside(Brep srf, Curve cutLine)
        {
            if (srf == null || cutLine == null)
            {
                return true;
            }

            Point3d midPt = cutLine.PointAtNormalizedLength(0.5);
            Point3d closestPt = srf.ClosestPoint(midPt);

            if (midPt.DistanceTo(closestPt) > Tol())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects polyline vertices where the path turns clockwise as seen from +Z, meaning a
        /// negative Z in the cross product of the incoming and outgoing directions. Which corners
        /// this picks therefore depends on each curve's winding. Each hit is stored both as a point
        /// and as (point, vertex index, distinct vertex count, polyline) under the same path.
        /// Curves that cannot be read as polylines are skipped.
        /// </summary>
        internal static (DataTree<Point3d> concavePoint, DataTree<(Point3d, int, int, Polyline)> concavePolyline) Concave(DataTree<Curve> input)
        {
            DataTree<Point3d> concavePts = new DataTree<Point3d>();
            DataTree<(Point3d, int, int, Polyline)> StartPt_info = new DataTree<(Point3d, int, int, Polyline)>();

            if (input == null) return (concavePts, StartPt_info);

            for (int i = 0; i < input.BranchCount; i++)
            {
                GH_Path path = input.Paths[i];
                foreach (Curve crv in input.Branches[i])
                {
                    if (crv.TryGetPolyline(out Polyline poly))
                    {
                        // n counts distinct vertices, assuming the closing point repeats the
                        // first. prev and next wrap within 0..n-1, so the closing duplicate is
                        // never used as a neighbour.
                        int n = poly.Count - 1;

                        for (int j = 0; j < n; j++)
                        {
                            int prev = (j == 0) ? n - 1 : j - 1;
                            int next = (j == n - 1) ? 0 : j + 1;

                            Vector3d v1 = poly[j] - poly[prev];
                            Vector3d v2 = poly[next] - poly[j];
                            v1.Unitize();
                            v2.Unitize();

                            // Example: on the counter-clockwise square (0,0),(1,0),(1,1),(0,1),
                            // vertex (1,0) has v1 = (1,0,0) and v2 = (0,1,0), giving Z = 1, so it
                            // is not taken here but is taken by Convex. A collinear vertex gives Z
                            // = 0 and is taken by neither method.
                            if (Vector3d.CrossProduct(v1, v2).Z < 0)
                            {
                                concavePts.Add(poly[j], path);

                                StartPt_info.Add((poly[j], j, n, poly), path);
                            }
                        }
                    }
                }
            }
            return (concavePts, StartPt_info);
        }

        /// <summary>
        /// Mirrors Concave with the opposite sign: it records vertices turning counter-clockwise
        /// seen from +Z, using the same tuple layout, and also skips null curves.
        /// </summary>
        internal static (DataTree<Point3d> convexPoint, DataTree<(Point3d, int, int, Polyline)> convexPolyline) Convex(DataTree<Curve> input)
        {
            DataTree<Point3d> convexPts = new DataTree<Point3d>();
            DataTree<(Point3d, int, int, Polyline)> StartPt_info = new DataTree<(Point3d, int, int, Polyline)>();

            if (input == null) return (convexPts, StartPt_info);

            for (int i = 0; i < input.BranchCount; i++)
            {
                GH_Path path = input.Paths[i];
                foreach (var crv in input.Branches[i])
                {
                    if (crv != null && crv.TryGetPolyline(out Polyline poly))
                    {
                        int n = poly.Count - 1;

                        for (int j = 0; j < n; j++)
                        {
                            int prev = (j == 0) ? n - 1 : j - 1;
                            int next = (j == n - 1) ? 0 : j + 1;

                            Vector3d v1 = (poly[j] - poly[prev]);
                            Vector3d v2 = (poly[next] - poly[j]);
                            v1.Unitize();
                            v2.Unitize();

                            if (Vector3d.CrossProduct(v1, v2).Z > 0)
                            {
                                convexPts.Add(poly[j], path);

                                StartPt_info.Add((poly[j], j, n, poly), path);
                            }
                        }
                    }
                }
            }
            return (convexPts, StartPt_info);
        }

        /// <summary>
        /// Lists every distinct polyline vertex per path in two forms: as a tree, and as a flat
        /// list carrying the path, vertex index, distinct vertex count and polyline. The flat list
        /// lets MadeCutWithPts_info filter candidates by path and by their position on their own
        /// polyline.
        /// </summary>
        internal static (DataTree<Point3d>, List<(GH_Path, Point3d, int, int, Polyline)>) EveryPt(DataTree<Curve> input)
        {
            DataTree<Point3d> everyPts = new DataTree<Point3d>();
            List<(GH_Path, Point3d, int, int, Polyline)> everyPts_info = new List<(GH_Path, Point3d, int, int, Polyline)>();

            foreach (var path in input.Paths)
            {
                foreach (var crv in input.Branch(path))
                {
                    if (crv.TryGetPolyline(out Polyline poly))
                    {
                        int n = poly.Count - 1;
                        for (int i = 0; i < n; i++)
                        {
                            Point3d pt = poly[i];
                            everyPts.Add(pt, path);

                            everyPts_info.Add((path, pt, i, n, poly));
                        }
                    }
                }
            }
            return (everyPts, everyPts_info);
        }

        /// <summary>
        /// Rebuilds outline curves from Brep edges by joining each Brep's edge curves within Tol.
        /// Each joined curve then goes through CleanOutlineCurve; its result is used when it
        /// reports success, and the joined curve otherwise.
        /// </summary>
        internal static DataTree<Curve> BrepToLine(DataTree<Brep> input)
        {
            DataTree<Curve> outputCrv_DT = new DataTree<Curve>();

            foreach (var path in input.Paths)
            {
                List<Brep> brps = input.Branch(path);

                for (int i = 0; i < brps.Count; i++)
                {
                    Curve[] crvs = Curve.JoinCurves(brps[i].DuplicateEdgeCurves(), Tol());

                    foreach (Curve crv in crvs)
                    {
                        if (crv == null) continue;

                        if (CleanOutlineCurve(crv, out Curve cleanCrv))
                        {
                            outputCrv_DT.Add(cleanCrv, path);
                        }
                        else
                        {
                            outputCrv_DT.Add(crv, path);
                        }
                    }
   
                }
            }
            return outputCrv_DT;
        }

        /// <summary>
        /// For each start vertex, gathers end vertices from the same path, then keeps cut lines to
        /// the nearest ones that pass the tests. Each output entry pairs the start's vertex index
        /// with a line.
        /// </summary>
        internal static DataTree<(int, Curve)> MadeCutWithPts_info(DataTree<(Point3d, int, int, Polyline)> StartPt_info, List<(GH_Path, Point3d, int, int, Polyline)> everyPts_info, DataTree<Brep> Srf)
        {
            DataTree<(int, Curve)> outputCrv_info = new DataTree<(int, Curve)>();

            for (int i = 0; i < StartPt_info.BranchCount; i++)
            {
                GH_Path path = StartPt_info.Paths[i];

                foreach (var info in StartPt_info.Branches[i])
                {
                    Point3d curr = info.Item1;
                    int startInd = info.Item2;

                    var candidates = new List<(Point3d, double)>();

                    foreach (var ptinfo in everyPts_info)
                    {
                        if (!ptinfo.Item1.Equals(path)) continue;

                        // Points within Tol of the start are not targets, including the same
                        // vertex listed again from another curve.
                        if (curr.DistanceTo(ptinfo.Item2) <= Tol()) continue;


                        // IndexOf compares points exactly. If the start is a vertex of the
                        // candidate's polyline, their cyclic index distance is taken. Example with
                        // n = 8 and the start at index 0: candidate 7 gives diff 7 and min(7, 1) =
                        // 1, so it is skipped; candidate 3 gives min(3, 5) = 3, so it is kept.
                        // Neighbours and second neighbours along the same polyline are thus never
                        // targets.
                        int otherIdx = ptinfo.Item5.IndexOf(curr); 

                        if (otherIdx >= 0)
                        {
                            int diff = Math.Abs(otherIdx - ptinfo.Item3);

                            if (Math.Min(diff, ptinfo.Item4 - diff) <= 2)
                            {
                                continue; 
                            }
                        }


                        double dist = curr.DistanceToSquared(ptinfo.Item2);
                        candidates.Add((ptinfo.Item2, dist));
                    }

                    candidates.Sort((a, b) => a.Item2.CompareTo(b.Item2));

                    bool foundValidCut = false;

                    int j = 0;

                    // Candidates are tried in groups. Each group holds every following candidate
                    // whose squared distance is within Tol of the group's first, so equally far
                    // vertices are tested together and every one that passes is kept. The loop
                    // stops after the first group with any passing line, and earlier groups whose
                    // lines all fail are passed over.
                    while (j < candidates.Count && !foundValidCut)
                    {
                        double currentDist = candidates[j].Item2;
                        var samePtCrvs = new List<Point3d>();

                        while (j < candidates.Count && Math.Abs(candidates[j].Item2 - currentDist) <= Tol())
                        {
                            samePtCrvs.Add(candidates[j].Item1);
                            j++;
                        }

                        bool doFind = false;
                        foreach (var ep in samePtCrvs)
                        {
                            var cutLn = new LineCurve(curr, ep);

                            // A line passes when it crosses no edge of the start's own polyline,
                            // the path has a surface, and its midpoint lies on the first surface
                            // of that branch.
                            if (IsCrvIntersect(info.Item4, cutLn, startInd, info.Item3) && Srf.PathExists(path) && !IsCrvOutside(Srf.Branch(path)[0], cutLn))
                            {
                                    outputCrv_info.Add((startInd, cutLn), path);
                                doFind = true;
                            }
                        }

                        if (doFind)
                        {
                            foundValidCut = true;
                        }
                    }
                }
            }
            return outputCrv_info;
        }

        /// <summary>
        /// Runs the vertex route. Start points come from Concave on the outer curves and Convex on
        /// the inner curves. Candidate vertices and planar surfaces come from both sets merged. The
        /// chosen lines are returned without their start indices, together with all vertices and
        /// the start points.
        /// </summary>
        internal static (DataTree<Curve> finalLines, DataTree<Point3d> pointsResult, DataTree<Point3d> intersectionPointResult) MakeCutlines(DataTree<Curve> Out, DataTree<Curve> In)
        {
            DataTree<(Point3d, int, int, Polyline)> StartPt_info = new DataTree<(Point3d, int, int, Polyline)>();

            List<(GH_Path, Point3d, int, int, Polyline)> everyPts_info = new List<(GH_Path, Point3d, int, int, Polyline)>();

            DataTree<Point3d> startPts = new DataTree<Point3d>();


            var concave = Concave(Out);
            var convex = Convex(In);

            // MergeTree appends into the branch with the same path, so outer and inner data for
            // one path share a branch. This lets them form one surface and offer candidate
            // vertices to each other.
            startPts.MergeTree(concave.concavePoint);
            startPts.MergeTree(convex.convexPoint);

            StartPt_info.MergeTree(concave.concavePolyline);
            StartPt_info.MergeTree(convex.convexPolyline);

            DataTree<Curve> combined = new DataTree<Curve>();
            combined.MergeTree(Out);
            combined.MergeTree(In);

            var every = EveryPt(combined);
            DataTree<Point3d> everyPt = new DataTree<Point3d>();
            everyPt.MergeTree(every.Item1);
            everyPts_info.AddRange(every.Item2);

            DataTree<Brep> srf = LineToBrep(combined);

            DataTree<(int, Curve)> figureLine_NoSpl = MadeCutWithPts_info(StartPt_info, everyPts_info, srf);

            DataTree<Curve> figureLineCrv_NoSpl = new DataTree<Curve>();
            foreach (var path in figureLine_NoSpl.Paths)
            {
                var cands = figureLine_NoSpl.Branch(path);

                foreach (var cand in cands)
                {
                    figureLineCrv_NoSpl.Add(cand.Item2, path);
                }    
            }

            // The third element carries the start points collected above.
            return (figureLineCrv_NoSpl, everyPt, startPts);
        }

        /// <summary>
        /// For each start whose path exists in the outline tree, projects the start onto every
        /// segment of that path's curves and records (path, start, closest point). Projections
        /// within Tol of the start are skipped, such as those onto the two edges meeting at the
        /// start vertex. The result has one entry per start per segment and is keyed by path and
        /// position, not by vertex index.
        /// </summary>
        internal static List<(GH_Path, Point3d, Point3d)> ClosestPtOnPoly(DataTree<(Point3d, int, int, Polyline)> StartPt_info, DataTree<Curve> outline)
        {
            var closetPts_info = new List<(GH_Path, Point3d, Point3d)>();

            foreach (GH_Path path in StartPt_info.Paths)
            {
                if (outline.PathExists(path))
                {
                    var allSegments = new List<Curve>();

                    foreach (var crv in outline.Branch(path))
                    {
                        if (crv != null)
                        {
                            allSegments.AddRange(crv.DuplicateSegments());
                        }
                    }

                    foreach (var info in StartPt_info.Branch(path))
                    {
                        Point3d curr = info.Item1;

                        foreach (Curve crv in allSegments)
                        {
                            if (crv.ClosestPoint(curr, out double t))
                            {
                                Point3d closestPt = crv.PointAt(t);

                                if (curr.DistanceTo(closestPt) > Tol())
                                {
                                    closetPts_info.Add((path, info.Item1, closestPt));
                                }
                            }
                        }
                    }
                }
            }
            return closetPts_info;
        }

        /// <summary>
        /// Edge-route counterpart of MadeCutWithPts_info: targets are the projected points from
        /// ClosestPtOnPoly rather than vertices. Each start yields at most one entry, holding all
        /// equally near valid lines.
        /// </summary>
        internal static DataTree<(int, List<Curve>)> Cutlines_new(DataTree<(Point3d, int, int, Polyline)> StartPt_info, List<(GH_Path, Point3d, Point3d)> closetPts_info, DataTree<Brep> srf)
        {
            DataTree<(int, List<Curve>)> targetCandidates = new DataTree<(int, List<Curve>)>();

            double tol = Tol();

            for (int i = 0; i < StartPt_info.BranchCount; i++)
            {
                GH_Path path = StartPt_info.Paths[i];
                var branchList = StartPt_info.Branch(path);

                foreach (var info in branchList)
                {
                    Point3d curr = info.Item1;
                    int startInd = info.Item2;
                    int n = info.Item3;
                    Polyline poly = info.Item4;

                    // Projections are matched back to this start by path and by position within
                    // tol, since ClosestPtOnPoly does not carry the vertex index.
                    List<Point3d> localClosetPts = closetPts_info
                        .Where(x => x.Item1.Equals(path) && x.Item2.DistanceTo(curr) <= tol)
                        .Select(x => x.Item3)
                        .ToList();

                    if (localClosetPts.Count == 0) continue; 

                    // Builds the four segments around the start, with indices wrapped modulo n.
                    // Shifts -2..1 give (s-2,s-1), (s-1,s), (s,s+1) and (s+1,s+2); for example, s
                    // = 0 and n = 6 give 4-5, 5-0, 0-1 and 1-2. Projections lying on these are
                    // dropped, so a cut never ends on an edge at or one step from the start
                    // corner.
                    var safeLines = new List<Line>();
                    for (int shift = -2; shift <= 1; shift++)
                    {
                        int idx1 = (startInd + shift + n) % n; 
                        int idx2 = (startInd + shift + 1 + n) % n;
                        safeLines.Add(new Line(poly[idx1], poly[idx2]));
                    }

                    var filteredPoints = new List<(Point3d, double)>();
                    foreach (var cand in localClosetPts)
                    {
                        bool isSafe = false;
                        foreach (var safeLn in safeLines)
                        {
                            if (safeLn.ClosestPoint(cand, true).DistanceTo(cand) <= tol)
                            {
                                isSafe = true;
                                break;
                            }
                        }
                        if (!isSafe)
                        {
                            filteredPoints.Add((cand, curr.DistanceToSquared(cand)));
                        }
                    }

                    if (filteredPoints.Count == 0) continue;

                    filteredPoints.Sort((a, b) => a.Item2.CompareTo(b.Item2));

                    bool foundExactMatch = false;
                    int m = 0;
                    // Uses the same equal-distance grouping as MadeCutWithPts_info: groups are
                    // tried nearest first, and the loop stops at the first group that yields any
                    // valid line.
                    while (m < filteredPoints.Count && !foundExactMatch)
                    {
                        double currentDist = filteredPoints[m].Item2;

                        var samePtCrvs = new List<Point3d>();
                        while (m < filteredPoints.Count && Math.Abs(filteredPoints[m].Item2 - currentDist) <= tol)
                        {
                            samePtCrvs.Add(filteredPoints[m].Item1);
                            m++;
                        }

                        var validCutLines = new List<Curve>();
                        foreach (var ep in samePtCrvs)
                        {
                            var cutLn = new LineCurve(curr, ep);

                            if (IsCrvIntersect(poly, cutLn, startInd, n) && srf.PathExists(path))
                            {

                                // Unlike MadeCutWithPts_info, any surface in the branch may accept
                                // the midpoint, and one accepting surface is enough.
                                foreach (var brpInfo in srf.Branch(path))
                                {
                                    bool isOut = IsCrvOutside(brpInfo, cutLn);
                                    if (!isOut)
                                        {
                                            validCutLines.Add(cutLn);
                                            break;
                                        }
                                    
                                    
                                }
                            }
                        }

                        if (validCutLines.Count > 0)
                        {
                           targetCandidates.Add((startInd, validCutLines), path);
                            foundExactMatch = true; 
                        }
                    }
                }
            }
            return targetCandidates;
        }

        /// <summary>
        /// Chooses among the lines recorded for one start. A single line passes through unchanged.
        /// With several lines, every line whose two ends both lie within Tol of a point in pts on
        /// the same path is kept; if none qualify, the first line is kept. For example, given a
        /// line to a listed vertex and a line to a mid-edge point, only the vertex line remains.
        /// Paths absent from pts produce nothing.
        /// </summary>
        internal static DataTree<Curve> JudgeCutlines_right(DataTree<List<Curve>> cand, DataTree<Point3d> pts)
        {
            DataTree<Curve> processedLines = new DataTree<Curve>();

            foreach (GH_Path path in cand.Paths)
            {
                if (!pts.PathExists(path)) continue;

                var localEveryPts = pts.Branch(path);

                foreach (var myCurves in cand.Branch(path))
                {
                    if (myCurves == null || myCurves.Count == 0) continue;

                    if (myCurves.Count == 1)
                    {
                        processedLines.Add(myCurves[0], path);
                        continue;
                    }

                    var validCurves = new List<Curve>();

                    foreach (Curve c in myCurves)
                    {
                        Point3d start = c.PointAtStart;
                        Point3d end = c.PointAtEnd;

                        bool startExists = localEveryPts.Any(p => p.DistanceTo(start) <= Tol());
                        bool endExists = localEveryPts.Any(p => p.DistanceTo(end) <= Tol());

                        if (startExists && endExists)
                        {
                            validCurves.Add(c);
                        }
                    }

                    if (validCurves.Count > 0)
                    {
                        foreach (var target in validCurves)
                        {
                            processedLines.Add(target, path);
                        }
                    }
                    else
                    {
                        processedLines.Add(myCurves[0], path);
                    }
                }
            }
            return processedLines;
        }
    }
}
