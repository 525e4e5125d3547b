/*
 * Turns plan-view wall lines into wall geometry through a chain of DataTree stages that share only
 * their inputs and outputs and the tolerance from Tol(). The border stages extend and trim lines
 * against a surround and outline, join parallel pieces, simplify polylines, and split curves at
 * T-junctions. The solid stages extrude curves to the height of a bounding box, cut those surfaces
 * with the breps in sc_walls to get border and vertical pieces, rebuild them into planar breps
 * grouped by normal, and offset each brep both ways to give it thickness. Parameter types let each
 * method's output feed the next.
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
        #region Borders

        /// <summary>
        /// Extends the line_temp points that TouchedAndUntouchedPt reports as touched against
        /// surround, using vectors from GetPointVector, and removes duplicates. Per branch it then
        /// keeps one curve, the one crossing the most other curves. Points that do not touch that
        /// kept curve are extended once more against it. The result holds the CuttingLine output
        /// first and then those second extensions.
        /// </summary>
        internal static DataTree<Curve> Surround_line(DataTree<Curve> surround, DataTree<Curve> line_temp)
        {
            DataTree<Curve> outTree = new DataTree<Curve>();
            DataTree<Point3d> points_touch = TouchedAndUntouchedPt(line_temp, surround).touchedPts;
            DataTree<Vector3d> lineVetors = GetPointVector(line_temp, points_touch);
            DataTree<Curve> ExtractLineFirst = DelDupCrv(ExpandCrv(points_touch, lineVetors, surround));
            DataTree<Curve> extract_line_second = new DataTree<Curve>();


            // if the lines in branch is more than onen conneted to start point
            foreach (GH_Path path in ExtractLineFirst.Paths)
            {
                List<Curve> curves = ExtractLineFirst.Branch(path);
                if (curves == null || curves.Count == 0)
                {
                    continue;
                }

                // Starting at -1 means a branch holding one curve, which scores 0, still gets that
                // curve selected.
                Curve selectedCurve = null;
                int maxIntersections = -1;

                // Search for lines who is intersact maximum
                for (int i = 0; i < curves.Count; i++)
                {
                    Curve curveA = curves[i];
                    int intersectionCount = 0;

                    // Each other curve adds at most 1, however many intersection events it yields.
                    // Example: A crosses B and C, while B and C cross only A; A scores 2 and B and
                    // C score 1, so A is kept.
                    for (int j = 0; j < curves.Count; j++)
                    {
                        if (i == j) continue;

                        Curve curveB = curves[j];
                        CurveIntersections intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(curveA, curveB, Tol(), Tol());

                        if (intersections != null && intersections.Count > 0)
                        {
                            intersectionCount++;
                        }
                    }

                    // The comparison is strict, so on a tie the curve with the lower index wins.
                    if (intersectionCount > maxIntersections)
                    {
                        maxIntersections = intersectionCount;
                        selectedCurve = curveA;
                    }
                }
                // Keep the chosen curve
                if (selectedCurve != null)
                {
                    extract_line_second.Add(selectedCurve, path);
                }
            }

            // delete unessecery lines (lines over surround)
            DataTree<Point3d> ptsTouch = PtTouchToCrv(points_touch, extract_line_second).untouched;
            // These are touched points left unconnected by the selected curve; they are extended
            // toward extract_line_second instead of toward surround.
            DataTree<Vector3d> lineVetorsTouch = GetPointVector(line_temp, ptsTouch);
            DataTree<Curve> extract_line_third = ExpandCrv(ptsTouch, lineVetorsTouch, extract_line_second);
            DataTree<Curve> final_line = CuttingLine(extract_line_second , extract_line_third);
            // MergeTree appends into matching paths, so each branch lists the cut curves before
            // the new extensions.
            outTree.MergeTree(final_line);
            outTree.MergeTree(extract_line_third);
            return outTree;
        }

        /// <summary>
        /// Pools line_temp, surround_line and connectLine_next per branch and finds the free line
        /// ends among them. It drops ends that touch Outline, extends the rest through ExpandCrv,
        /// and then thins the extensions so none cross each other.
        /// </summary>
        internal static DataTree<Curve> ConnectLine(DataTree<Curve> Outline, DataTree<Curve> line_temp, DataTree<Curve> surround_line, DataTree<Curve> connectLine_next)
        {
            DataTree<Curve> allInput = new DataTree<Curve>();
            allInput.MergeTree(line_temp);
            allInput.MergeTree(surround_line);
            allInput.MergeTree(connectLine_next);

            DataTree<Point3d> unTouchPts = new DataTree<Point3d>();

            foreach (GH_Path path in allInput.Paths)
            {
                List<Curve> curves = allInput.Branch(path);
                if (curves == null || curves.Count == 0) continue;

                // gather all endpoints
                List<Point3d> allEndPoints = new List<Point3d>();
                foreach (Curve crv in curves)
                {
                    allEndPoints.Add(crv.PointAtStart);
                    allEndPoints.Add(crv.PointAtEnd);
                }

                // A point shared by two curves appears twice in allEndPoints, but both copies
                // reach a count of 2, so neither is reported.
                for (int i = 0; i < allEndPoints.Count; i++)
                {
                    Point3d endpoint = allEndPoints[i];
                    int touchCount = 0;

                    // The curve that owns the endpoint is counted as well. A dangling end
                    // therefore scores 1, and a joint or a point lying on another curve scores 2.
                    for (int j = 0; j < curves.Count; j++)
                    {
                       
                        Curve curve = curves[j];
                        double t;
                        curve.ClosestPoint(endpoint, out t);
                        if (endpoint.DistanceTo(curve.PointAt(t)) < Tol())
                        {
                            touchCount++;

                            // Once a second curve is found the point is settled as connected, so
                            // the remaining curves are not tested.
                            if (touchCount >= 2) // đủ bằng chứng là có nhiều hơn 2 line touch
                                break;
                        }
                    }

                    if (touchCount < 2)
                    {
                        unTouchPts.Add(endpoint, path);
                    }
                }
            }

            // Only free ends that do not touch Outline go on to be extended.
            DataTree<Point3d> endPts = PtTouchToCrv(unTouchPts, Outline).untouched;
            DataTree<Vector3d> lineVector = GetPointVector(allInput, endPts);
            DataTree<Curve> Extract_line = ExpandCrv(endPts, lineVector, allInput);
            DataTree<Curve> Extract_connectLine = new DataTree<Curve>();

            // connectline cuting itsefl
            foreach (GH_Path path in Extract_line.Paths)
            {
                List<Curve> curves = Extract_line.Branch(path);
                if (curves == null || curves.Count == 0) continue;
                // Flags removed curves so they are no longer compared and are left out of the
                // output.
                bool[] isDeleted = new bool[curves.Count];

                for (int i = 0; i < curves.Count; i++)
                {
                    if (isDeleted[i]) continue;
                    for (int j = (i + 1); j < curves.Count; j++)
                    {
                        if (isDeleted[j]) continue;
                        Curve currentCurve = curves[i];
                        Curve otherCurve = curves[j];
                        CurveIntersections intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(currentCurve, otherCurve, Tol(), Tol());

                        if(intersections.Count != 0)
                        {
                            bool hasInternalIntersection = false;
                            foreach (IntersectionEvent ix in intersections)
                            {
                                Interval dA = currentCurve.Domain;
                                Interval dB = otherCurve.Domain;
                                // Each intersection parameter is compared with its curve's domain
                                // ends using Tol() as a parameter distance. This decides whether
                                // the hit is at an end.
                                bool isEndA = Math.Abs(ix.ParameterA - dA.Min) < Tol() || Math.Abs(ix.ParameterA - dA.Max) < Tol();
                                bool isEndB = Math.Abs(ix.ParameterB - dB.Min) < Tol() || Math.Abs(ix.ParameterB - dB.Max) < Tol();

                                // A hit counts as a crossing if it falls inside at least one
                                // curve. Two extensions meeting exactly end to end are kept
                                // together.
                                if (!isEndA || !isEndB)
                                {
                                    hasInternalIntersection = true;
                                    break;
                                }
                            }
                            if (hasInternalIntersection)
                            {
                                // Of two crossing extensions, the longer one is dropped, and the
                                // current one is dropped on equal lengths. Example: i is 5 long
                                // and j is 3 long, so i is removed and the inner loop stops. If i
                                // were 3 long, j would go and i would be checked against the rest.
                                if (currentCurve.GetLength() >= otherCurve.GetLength())
                                {
                                    isDeleted[i] = true;
                                    break; // not neccessary to compare continue other i
                                }
                                else
                                {
                                    isDeleted[j] = true;
                                }
                            }
                        }
                    }

                }
                // Survivors are written in their original order under the same path.
                for (int i = 0; i < curves.Count; i++)
                {
                    if (!isDeleted[i])
                    {
                        Extract_connectLine.Add(curves[i], path);
                    }
                }
            }
            return Extract_connectLine;
        }

        /// <summary>
        /// Pools line_temp, surround_line and connet_line per branch and sorts the straight curves
        /// into groups of one direction. Lines running the same way and the opposite way share a
        /// group. Each group is joined at Tol(); curves that are not linear pass through unjoined.
        /// </summary>
        internal static DataTree<Curve> FinalLine(DataTree<Curve> line_temp, DataTree<Curve> surround_line, DataTree<Curve> connet_line)
        {
            DataTree<Curve> dataTree = new DataTree<Curve>();
            DataTree<Curve> allInput = new DataTree<Curve>();
            allInput.MergeTree(line_temp);
            allInput.MergeTree(surround_line);
            allInput.MergeTree(connet_line);

            // Lines share a group when |dot| > 1 - 1e-6, which allows an angle of about 0.08
            // degrees (acos(0.999999) ≈ 0.0014 rad).
            double cosTolerance = 1e-6; // Độ song song cực gắt

            for (int i = 0; i < allInput.BranchCount; i++)
            {
                GH_Path path = allInput.Paths[i];
                List<Curve> curves = allInput.Branch(path);

                // Nghiêm ngặt 100%: List chứa các cụm Line phẳng, phân tách rạch ròi theo góc 
                List<(Vector3d axis, List<Curve> lines)> angleGroups = new List<(Vector3d, List<Curve>)>();

                foreach (Curve crv in curves)
                {
                    //  NURBS, Polyline, Arc -> bỏ qua bắt nối
                    if (!crv.IsLinear())
                    {
                        // Arcs, NURBS and kinked polylines are copied straight to the output and
                        // never joined.
                        dataTree.Add(crv, path);
                        continue;
                    }

                    //  Line
                    Vector3d dir = crv.PointAtEnd - crv.PointAtStart;
                    // Unitize fails when the start and end coincide; such curves have no direction
                    // and are passed through unjoined.
                    if (!dir.Unitize())
                    {
                        dataTree.Add(crv, path); // ghét bỏ các đoạn thẳng có khoảng cách bằng 0. 
                        continue;
                    }

                    bool assigned = false;
                    for (int g = 0; g < angleGroups.Count; g++)
                    {
                        // A group's axis is the direction of its first line, and later lines are
                        // tested only against that axis. Grouping looks at direction alone, so
                        // parallel but offset lines share a group, and JoinCurves leaves them as
                        // separate results.
                        Vector3d groupAxis = angleGroups[g].axis;
                        double dot = Math.Abs(dir * groupAxis);

                        // Nếu chung phương (song song hoặc đối song)
                        if (dot > 1.0 - cosTolerance)
                        {
                            angleGroups[g].lines.Add(crv);
                            assigned = true;
                            break;
                        }
                    }

                    if (!assigned)
                    {
                        angleGroups.Add((dir, new List<Curve> { crv }));
                    }
                }

                // Bắt dính (Join) trong từng cụm TUYỆT ĐỐI KHÔNG GÓC NÀO
                foreach (var group in angleGroups)
                {
                    // JoinCurves links only pieces whose ends meet within Tol(). A group can
                    // therefore give several joined curves, which are all added to the same path.
                    Curve[] joinedCurves = Curve.JoinCurves(group.lines, Tol());

                    if (joinedCurves != null && joinedCurves.Length > 0)
                    {
                        foreach (Curve joinedCrv in joinedCurves)
                        {
                            dataTree.Add(joinedCrv, path);
                        }
                    }
                    else
                    {
                        // When joining yields nothing, the group's original lines are kept so no
                        // input is lost.
                        foreach (Curve c in group.lines)
                        {
                            dataTree.Add(c, path);
                        }
                    }
                }
            }

            return dataTree;
        }
        #endregion

        /// <summary>
        /// Simplifies polylines per branch by removing interior vertices where the direction turns
        /// by less than 1 degree. Curves that cannot be read as polylines are duplicated unchanged.
        /// </summary>
        internal static DataTree<Curve> CleanCrv(DataTree<Curve> input)
        {
            DataTree<Curve> outTree = new DataTree<Curve>();
            // cos(1°) is about 0.99985. A vertex stays only if the dot of its unit in and out
            // directions falls below that, meaning a turn of more than 1 degree.
            double colinearTolerance = Math.Cos(RhinoMath.ToRadians(1.0));

            foreach (GH_Path path in input.Paths)
            {
                List<Curve> curves = input.Branch(path);
                foreach (Curve crv in curves)
                {
                    Polyline pLine;

                    //  Curve (Arc, Circle, NURBS có bậc > 1) -> bỏ qua cước phí xử lý chạm tường, nhanh chóng add curve
                    if (!crv.TryGetPolyline(out pLine))
                    {
                        // Arcs, circles and NURBS curves are duplicated rather than reused, so the
                        // output never shares instances with the input for these cases.
                        outTree.Add(crv.DuplicateCurve(), path);
                        continue;
                    }

                    //  Line và Polyline chỉ có 2 điểm -> khòg xứ lý chạm tường, nhanh chóng add curve
                    if (pLine.Count < 3)
                    {
                        // A two-point polyline has no interior vertex to test, so it is only
                        // rebuilt as a PolylineCurve.
                        outTree.Add(new PolylineCurve(pLine), path);
                        continue;
                    }

                    // Polyline có 3 điểm trở lên
                    List<Point3d> simplePts = new List<Point3d>();
                    simplePts.Add(pLine[0]); // Thêm điểm đầu tiên

                    // Duyệt từ điểm giữa (index 1) đến áp chót (Count - 1)
                    for (int i = 1; i < pLine.Count - 1; i++)
                    {
                        Vector3d dirIn = pLine[i] - pLine[i - 1];
                        Vector3d dirOut = pLine[i + 1] - pLine[i];

                        // A vertex with a zero-length segment on either side is skipped and not
                        // kept, which removes repeated points. Example: A, A, B gives dirIn = 0 at
                        // index 1, so the copy of A is dropped.
                        if (dirIn.Length < RhinoMath.ZeroTolerance || dirOut.Length < RhinoMath.ZeroTolerance)
                        {
                            continue;
                        }

                        dirIn.Unitize();
                        dirOut.Unitize();

                        // Giữ lại điểm nếu 2 đoạn đủ lệch góc
                        if (dirIn * dirOut < colinearTolerance)
                        {
                            simplePts.Add(pLine[i]);
                        }
                    }

                    // The first and last points are always kept, so the ends of an open polyline
                    // never move.
                    simplePts.Add(pLine[pLine.Count - 1]); // Thêm điểm cuối
                    outTree.Add(new PolylineCurve(simplePts), path);
                }
            }
            return outTree;
        }


        /// <summary>
        /// Finds T-junctions per branch, where an end of curve i lies on curve j away from both of
        /// j's ends. It returns three trees. The first holds each hit curve j once, under the
        /// branch path with j appended. The second holds every point that hit it, under that same
        /// path. The third holds the curves that no end landed on, under the original path.
        /// </summary>
        internal static (DataTree<Curve> t_curves, DataTree<Curve> unTouch_curves, DataTree<Point3d> intersect_points) T_Points(DataTree<Curve> input)
        {
            DataTree<Curve> t_curves = new DataTree<Curve>();
            DataTree<Curve> unTouch_curves = new DataTree<Curve>();
            DataTree<Point3d> intersect_points = new DataTree<Point3d>();

            foreach (GH_Path path in input.Paths)
            {
                List<Curve> curves = input.Branch(path);
                // Only the curve being hit (j) is recorded. A curve whose end rests on another one
                // stays untouched unless something hits it too.
                HashSet<int> touchedIndices = new HashSet<int>(); // Kiểm tra index xem curve nào bị chạm trúng

                for (int i = 0; i < curves.Count; i++)
                {
                    //  Điểm đầu và điểm cuối của crrv hiện tại
                    Point3d start = curves[i].PointAtStart;
                    Point3d end = curves[i].PointAtEnd;

                    for (int j = 0; j < curves.Count; j++)
                    {
                        if (i == j) continue;

                        Point3d otherStart = curves[j].PointAtStart;
                        Point3d otherEnd = curves[j].PointAtEnd;

                        // Example: branch {0;2} and j = 3 give the sub-path {0;2;3}, which pairs
                        // curve j with its junction points.
                        GH_Path currentPath = new GH_Path(path.AppendElement(j));

                        // kiểm tra điểm đầu xem có chạm trúng và song song ở giữa các curve khác có không.
                        if (curves[j].ClosestPoint(start, out double t1))
                        {
                            Point3d pt1 = curves[j].PointAt(t1); // chiếu điểm đầu xuống curve khác
                                                                 // TH điểm đầu chạm trúng và xuyên tâm, điểm chiếu phải có tọa độ gần giống điểm đầu của chính nó
                            if (pt1.DistanceTo(start) < Tol())
                            {
                                // và điểm chiếu cũng KHÔNG ĐƯỢC CHẠM ĐẦU CUỐI của curve khác.
                                if (!(pt1.DistanceTo(otherStart) < Tol() || pt1.DistanceTo(otherEnd) < Tol()))
                                {
                                    // The curve is stored only on its first hit, but every hitting
                                    // endpoint is added. A curve hit twice has one curve and two
                                    // points under its sub-path.
                                    if (!t_curves.PathExists(currentPath))
                                    {
                                        t_curves.Add(curves[j], currentPath); // Lưu curve bị chạm trúng vào cây t_curves
                                    }
                                    intersect_points.Add(start, currentPath); // Lưu luôn tọa độ điểm chạm trúng
                                    touchedIndices.Add(j); // đánh dấu curve này bị chạm rồi
                                }
                            }
                        }


                        // Tương tự như trên nhưng với END (điểm cuối)
                        if (curves[j].ClosestPoint(end, out double t2))
                        {
                            Point3d pt2 = curves[j].PointAt(t2);
                            // TH điểm cuối chạm trúng và xuyên tâm, điểm chiếu phải có tọa độ gần giống điểm cuối của chính nó
                            if (pt2.DistanceTo(end) < Tol())
                            {
                                // và điểm chiếu cũng KHÔNG ĐƯỢC CHẠM ĐẦU CUỐI của curve khác.
                                if (!(pt2.DistanceTo(otherStart) < Tol() || pt2.DistanceTo(otherEnd) < Tol()))
                                {
                                    if (!t_curves.PathExists(currentPath))
                                    {
                                        t_curves.Add(curves[j], currentPath);
                                    }
                                    intersect_points.Add(end, currentPath);
                                    touchedIndices.Add(j);
                                }
                            }
                        }
                    }
                }

                // phân loại những curve ko chạm vào curve nào.
                for (int i = 0; i < curves.Count; i++)
                {
                    // A curve touched at several points is still excluded only once, because the
                    // set holds each index once.
                    if (!touchedIndices.Contains(i))
                    {
                        unTouch_curves.Add(curves[i], path);
                    }
                }
            }

            return (t_curves, unTouch_curves, intersect_points);
        }


        /// <summary>
        /// Splits each curve at the points from the branch with the same path in t_points that lie
        /// within Tol() of the curve. Curves with no matching points, or whose split returns
        /// nothing, are added unchanged.
        /// </summary>
        internal static DataTree<Curve> DivideCrvWithPt(DataTree<Curve> input, DataTree<Point3d> t_points)
        {
            var divided = new DataTree<Curve>();

            foreach (GH_Path path in input.Paths)
            {
                var ptList = t_points.PathExists(path) ? t_points.Branch(path) : new List<Point3d>();

                foreach (Curve c in input.Branch(path))
                {
                    var ts = new List<double>();
                    foreach (var t in ptList)
                    {
                        double param;
                        // ClosestPoint can snap a far point onto the curve, so the distance check
                        // keeps only points actually on it.
                        if (c.ClosestPoint(t, out param) && c.PointAt(param).DistanceTo(t) < Tol())
                            ts.Add(param);
                    }

                    if (ts.Count == 0) divided.Add(c, path);
                    else
                    {
                        // Split takes every collected parameter at once, and all the pieces stay
                        // under the curve's original path.
                        var pieces = c.Split(ts);
                        if (pieces == null || pieces.Length == 0) divided.Add(c, path);
                        else foreach (var p in pieces) divided.Add(p, path);
                    }
                }
            }
            return divided;
        }

        /// <summary>
        /// Extrudes each curve straight up to the height of the bounding box on its parent path.
        /// The lookup takes the extrusion's path with the last element dropped and reads the first
        /// box stored there. Branches with no box produce no surfaces.
        /// </summary>
        internal static DataTree<Surface> ExtrudeCrv(DataTree<Curve> input, DataTree<BoundingBox> boundingBox)
        {
            var divided = UpperBranch(input);
            var bb = UpperBranch(boundingBox);
            var result = new DataTree<Surface>();

            foreach (GH_Path path in divided.Paths)
            {
                GH_Path p2 = path.CullElement();

                if (boundingBox.PathExists(p2))
                {
                    var node = boundingBox.Branch(p2)[0];
                    // The height is rounded to a whole number with Math.Round's default, which
                    // rounds halves to even. Example: Z from 0 to 2.96 gives 3.
                    double height = Math.Round(node.Max.Z - node.Min.Z);

                    // The extra 1% makes the surface rise slightly above the box height. Example:
                    // a height of 3 extrudes to 3.03.
                    var extrudeLine = new Vector3d(0, 0, height * 1.01);

                    foreach (Curve c in divided.Branch(path))
                    {
                        Surface s = Surface.CreateExtrusion(c, extrudeLine);
                        result.Add(s, path);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Intersects each extruded surface with the sc_walls breps filed under the pair (first
        /// path index, 0) after UpperBranch. The resulting curves are kept under the surface's own
        /// path. Example: surface path {3;1;2} is matched with breps at {3;0}.
        /// </summary>
        internal static DataTree<Curve> Border_1(DataTree<Surface> extrude, DataTree<Brep> sc_walls)
        {
            var divided2 = UpperBranch(sc_walls);
            var result2 = new DataTree<Curve>();

            foreach (GH_Path path in extrude.Paths)
            {
                GH_Path p = new GH_Path(path.Indices[0], 0);

                if (divided2.PathExists(p))
                {
                    foreach (Surface s in extrude.Branch(path))
                    {
                        foreach (Brep b in divided2.Branch(p))
                        {
                            // Pairs that do not intersect, or that give only points, add nothing.
                            if (Intersection.BrepSurface(b, s, Tol(), out Curve[] intersectionCurves, out Point3d[] intersectionPoints))
                            {
                                if (intersectionCurves != null && intersectionCurves.Length > 0)
                                {
                                    result2.AddRange(intersectionCurves, path);
                                }
                            }
                        }
                    }
                }
            }

            return result2;
        }

        /// <summary>
        /// Collects the vertical boundary edges of each extruded surface by turning it into a brep
        /// and testing every edge.
        /// </summary>
        internal static DataTree<Curve> VerticLine(DataTree<Surface> extrude)
        {
            var verticLineResult = new DataTree<Curve>();

            foreach (GH_Path path in extrude.Paths)
            {
                foreach (Surface s in extrude.Branch(path))
                {
                    Brep b = s.ToBrep();
                    if (b != null)
                    {
                        foreach (BrepEdge e in b.Edges)
                        {
                            Curve c = e.ToNurbsCurve();
                            if (c != null)
                            {
                                Vector3d v = c.PointAtEnd - c.PointAtStart;
                                v.Unitize();
                                // Direction here is the chord from start to end, and Tol() is
                                // passed as the angle tolerance. IsParallelTo gives 1 or -1 for
                                // edges pointing up or down and 0 otherwise, so both orientations
                                // are kept.
                                if ((v.IsParallelTo(Vector3d.ZAxis, Tol()) != 0))
                                {
                                    verticLineResult.Add(c, path);
                                }
                            }
                        }
                    }
                }
            }
            return verticLineResult;
        }

        /// <summary>
        /// Cuts each vertical line where it meets the sc_walls breps filed at (first index, 0). It
        /// keeps the pieces whose midpoint lies strictly inside that brep. A line that never
        /// crosses the brep's surface gives no intersection points and so adds nothing.
        /// </summary>
        internal static DataTree<Curve> IntersectVertic(DataTree<Curve> verticline, DataTree<Brep> sc_walls)
        {
            var divided2 = UpperBranch(sc_walls);
            var intersect_result = new DataTree<Curve>();

            foreach (GH_Path path in verticline.Paths)
            {
                GH_Path p = new GH_Path(path.Indices[0], 0);

                if (divided2.PathExists(p))
                {
                    foreach (Curve c in verticline.Branch(path))
                    {
                        foreach (Brep b in divided2.Branch(p))
                        {
                            Intersection.CurveBrep(c, b, Tol(), out Curve[] divide_curves, out Point3d[] divide_points);
                            if (divide_points != null && divide_points.Length > 0)
                            {
                                List<double> tList = new List<double>();
                                foreach (Point3d pt in divide_points)
                                {
                                    double t;
                                    if (c.ClosestPoint(pt, out t))
                                        tList.Add(t);
                                }
                                if (tList.Count != 0)
                                {
                                    // Every crossing parameter is applied in one split. The inside
                                    // test on each piece's midpoint then keeps only the spans
                                    // within the brep.
                                    var pieces = c.Split(tList);
                                    if (pieces != null)
                                    {
                                        foreach (var p1 in pieces)
                                        {
                                            var mid = p1.PointAtNormalizedLength(0.5);
                                            if (b.IsPointInside(mid, Tol(), true))
                                                intersect_result.Add(p1, path);
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            return intersect_result;
        }
        /// <summary>
        /// Explodes each border curve into its segments. Curves that DuplicateSegments cannot split
        /// are kept whole, and nulls are skipped. The segments are pooled with the interVertic
        /// pieces and passed to JoinCrv.
        /// </summary>
        internal static DataTree<Curve> Border_2(DataTree<Curve> border, DataTree<Curve> interVertic)
        {
            var divided = new DataTree<Curve>();

            for (int j = 0; j < border.BranchCount; j++)
            {
                var crvList = border.Branches[j];
                var path = border.Paths[j];

                foreach (Curve c in crvList)
                {
                    if (c != null)
                    {
                        var segments = c.DuplicateSegments();

                        if (segments != null && segments.Length > 0)
                        {

                            divided.AddRange(segments, path);
                        }
                        else
                        {
                            divided.Add(c, path);
                        }
                    }
                }
            }

            var listOfJoin = new DataTree<Curve>();
            listOfJoin.MergeTree(divided);
            listOfJoin.MergeTree(interVertic);
            return JoinCrv(listOfJoin);
        }
        /// <summary>
        /// Builds planar breps from each branch's curves and restructures them with LowerBranch.
        /// Breps that already have several faces pass through. Single-face breps are grouped by
        /// face normal, each group is joined, and coplanar faces in the joined result are merged.
        /// </summary>
        internal static DataTree<Brep> WallSurface(DataTree<Curve> border)
        {
            var wall_surface = new DataTree<Brep>();
            foreach (GH_Path path in border.Paths)
            {
                Brep[] breps = Brep.CreatePlanarBreps(border.Branch(path), Tol());

                if (breps != null)
                {
                    wall_surface.AddRange(breps, path);
                }
            }

            DataTree<Brep> lowered = LowerBranch(wall_surface);
            DataTree<Brep> joinedSurfaces = new DataTree<Brep>();
            foreach (GH_Path path in lowered.Paths)
            {
                List<Brep> branchBreps = lowered.Branch(path);

                // Multi-face breps skip grouping and go straight to the output.
                foreach (Brep b in branchBreps.Where(b => b.Faces.Count > 1).ToList())
                {
                    joinedSurfaces.Add(b, path);
                }

                List<Brep> singleFaces = branchBreps.Where(b => b.Faces.Count == 1).ToList();
                List<int> usedIndices = new List<int>();

                for (int i = 0; i < singleFaces.Count; i++)
                {

                    if (!usedIndices.Contains(i))
                    {
                        BrepFace face1 = singleFaces[i].Faces[0];
                        // The normal is sampled at the face point nearest its bounding-box centre;
                        // on a planar face this gives the same normal as anywhere else.
                        face1.ClosestPoint(face1.GetBoundingBox(accurate: false).Center, out var u, out var v);

                        Vector3d normal1 = face1.NormalAt(u, v);
                        normal1.Unitize();
                        List<Brep> parallelGroup = new List<Brep> { singleFaces[i] };

                        usedIndices.Add(i);

                        for (int j = i + 1; j < singleFaces.Count; j++)
                        {
                            if (!usedIndices.Contains(j))
                            {
                                BrepFace face2 = singleFaces[j].Faces[0];

                                face2.ClosestPoint(face2.GetBoundingBox(accurate: false).Center, out var u2, out var v2);

                                Vector3d normal2 = face2.NormalAt(u2, v2);
                                normal2.Unitize();

                                // Absolute components are compared, so opposite normals group
                                // together. So do normals differing only in the sign of some
                                // components, such as (0.6, 0.8, 0) and (0.6, -0.8, 0).
                                if ((Math.Abs(Math.Abs(normal1.X) - Math.Abs(normal2.X)) < Tol()) && (Math.Abs(Math.Abs(normal1.Y) - Math.Abs(normal2.Y)) < Tol()) && (Math.Abs(Math.Abs(normal1.Z) - Math.Abs(normal2.Z)) < Tol()))
                                {

                                    parallelGroup.Add(singleFaces[j]);

                                    usedIndices.Add(j);
                                }


                            }

                        }

                        // JoinBreps merges only faces that share edges within Tol(). Parallel
                        // faces lying apart come back as separate breps.
                        Brep[] joined = Brep.JoinBreps(parallelGroup, Tol());

                        if (joined != null && joined.Length > 0)
                        {
                            foreach (Brep b in joined)
                            {
                                // MergeCoplanarFaces changes the joined brep in place, and its
                                // return value is not used.
                                b.MergeCoplanarFaces(Tol()); // value usually 1e-6 
                                joinedSurfaces.Add(b, path);
                            }
                        }
                        else
                        {
                            // When joining gives nothing, the group's single faces are kept as
                            // they were.
                            foreach (Brep b in parallelGroup)
                            {
                                joinedSurfaces.Add(b, path);
                            }
                        }
                    }
                }
            }
            return joinedSurfaces;
        }

        /// <summary>
        /// Thickens each brep by offsetting it half the wall thickness to each side as a closed
        /// solid. Example: a thickness of 0.2 gives offsets of +0.1 and -0.1, which together span
        /// 0.2 centred on the original surface. A null or empty input returns an empty tree.
        /// </summary>
        internal static DataTree<Brep> ThickWall(DataTree<Brep> input, double wall_material_thickness)
        {
            var offset = new DataTree<Brep>();

            if (input == null || input.DataCount == 0)
            {
                return new DataTree<Brep>();
            }

            foreach (GH_Path path in input.Paths)
            {
                List<Brep> branch = input.Branch(path);

                foreach (Brep b in branch)
                {
                    double halfThickness = wall_material_thickness * 0.5;

                    Brep[] data_sc_inner = Brep.CreateOffsetBrep(b, halfThickness, true, true, Tol(), out Brep[] s_1, out Brep[] s_2); // inner wall   
                    // The blend and wall outputs are required by the call but discarded; the out
                    // variables from the first call are reused here.
                    Brep[] data_sc_outer = Brep.CreateOffsetBrep(b, halfThickness * -1, true, true, Tol(), out s_1, out s_2); // outer wall
                    // Both result arrays are added to the same path as the source brep.
                    if (data_sc_inner != null || data_sc_outer != null)
                    {
                        offset.AddRange(data_sc_inner, path);
                        offset.AddRange(data_sc_outer, path);
                    }

                }

            }
            return offset;
        }
    }
}
