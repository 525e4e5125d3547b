/*
 * Builds connector lines from the edges of touched regions to the cutMid curves lying inside them.
 * It keeps polylines with at least two right-angle corners and narrows them with UpperBranch.
 * Then, per path, it collects the cutMid curves and cutMidPt points inside those outlines and the
 * squareline_set endpoints lying on them. Each such endpoint is projected onto every inside cutMid
 * curve, giving connectors and projection points on a sub-path per curve, and cutMidPt points are
 * joined to the farthest projection on their matching sub-path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Collections;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Returns the endpoint-to-curve connectors, the point-to-farthest-projection connectors,
        /// and their merged, post-processed union, in that order. Sub-paths are the source path
        /// with the cutMid curve's index appended; for example, {0;2} holds the third inside curve
        /// of path {0}.
        /// </summary>
        internal static (DataTree<Curve>, DataTree<Curve>, DataTree<Curve>) Touched_line(DataTree<Curve> touchedCrv, DataTree<Curve> cutMid, DataTree<Point3d> cutMidPt, DataTree<Curve> squareline_set, DataTree<Curve> CutLines)
        {
            DataTree<Curve> touchedCrvwithTwoVertical = new DataTree<Curve>();

            // 筛选出具有至少两个垂直连接线的曲线
            foreach (GH_Path path in touchedCrv.Paths)
            {
                foreach (Curve curve in touchedCrv.Branch(path))
                {
                    Polyline pl;
                    if (curve.TryGetPolyline(out pl))
                    {
                        // A closed polyline repeats its first point, so Count - 1 distinct
                        // vertices are walked and the modulo wraps the neighbours around.
                        int pointCount = pl.Count - 1;
                        int verticalCount = 0;
                        for (int i = 0; i < pointCount; i++)
                        {
                            Point3d p1 = pl[(i - 1 + pointCount) % pointCount];
                            Point3d p2 = pl[i];
                            Point3d p3 = pl[(i + 1) % pointCount];
                            Vector3d v1 = p1 - p2;
                            Vector3d v2 = p3 - p2;
                            v1.Unitize();
                            v2.Unitize();
                            // A corner counts when the unit edge vectors have an absolute dot
                            // product below Tol(). A rectangle scores 4 and passes.
                            if (Math.Abs(Vector3d.Multiply(v1, v2)) < Tol())
                            {
                                verticalCount++;
                            }
                        }

                        // 如果至少有两个垂直连接线
                        if (verticalCount >= 2)
                        {
                            touchedCrvwithTwoVertical.Add(curve, path);
                        }
                    }
                }
            }

            // 只保留位于上边的曲线
            DataTree<Curve> upperBranch = UpperBranch(touchedCrvwithTwoVertical);

            // 选择在中间线上的曲线
            DataTree<Curve> aboveMidCurves = new DataTree<Curve>();
            foreach (GH_Path path in upperBranch.Paths)
            {
                // cutMid is searched across all its paths, so one cutMid curve can be attached to
                // several upper-branch paths.
                foreach (Curve midCurve in cutMid.AllData())
                {
                    // The test point is the curve's middle by arc length. It must be strictly
                    // Inside an outline, measured in that outline's own plane.
                    Point3d midPoint = midCurve.PointAtNormalizedLength(0.5);
                    bool isAboveHorizontalCurve = false;
                    foreach (Curve horizon in upperBranch.Branch(path))
                    {
                        horizon.TryGetPlane(out Plane plane);
                        if (horizon.Contains(midPoint, plane, Tol()) == PointContainment.Inside)
                        {
                            isAboveHorizontalCurve = true;
                            break;
                        }
                    }
                    if (isAboveHorizontalCurve)
                    {
                        aboveMidCurves.Add(midCurve, path);
                    }
                }
            }

            // 找到在上边的中间线分割点
            DataTree<Point3d> aboveMidCurve_Points = new DataTree<Point3d>();
            foreach (GH_Path path in upperBranch.Paths)
            {
                foreach (Point3d cutPoint in cutMidPt.AllData())
                {
                    bool isInside = false;
                    foreach (Curve crv in upperBranch.Branch(path))
                    {
                        crv.TryGetPlane(out Plane plane);
                        PointContainment containment = crv.Contains(cutPoint, plane, Tol());
                        // Unlike the curve test above, points on the outline itself (Coincident)
                        // also count.
                        if (containment == PointContainment.Inside || containment == PointContainment.Coincident)
                        {
                            isInside = true;
                            break;
                        }
                    }
                    if (isInside)
                    {
                        aboveMidCurve_Points.Add(cutPoint, path);
                    }
                }
            }

            // 添加 squareline_set 的端点
            DataTree<Point3d> squareline_set_endpoints = new DataTree<Point3d>();
            foreach (Curve curve in squareline_set.AllData())
            {
                // Added without a path. The endpoints are only read through AllData, so the branch
                // they land in does not matter.
                squareline_set_endpoints.Add(curve.PointAtStart);
                squareline_set_endpoints.Add(curve.PointAtEnd);
            }

            // 在 upperBranch 曲线上找到最近的点
            DataTree<Point3d> closestPointsTree = new DataTree<Point3d>();
            foreach (GH_Path path in upperBranch.Paths)
            {
                List<Point3d> validPoints = new List<Point3d>();

                foreach (Point3d endpoint in squareline_set_endpoints.AllData())
                {
                    foreach (Curve curve in upperBranch.Branch(path))
                    {
                        if (curve.ClosestPoint(endpoint, out double t))
                        {
                            // An endpoint counts when it lies within Tol() of any curve of the
                            // branch. An endpoint shared by two square lines is listed twice.
                            if (curve.PointAt(t).DistanceTo(endpoint) < Tol())
                            {
                                validPoints.Add(endpoint);
                                break;
                            }
                        }
                    }
                }

                // 进一步过滤掉已经在 aboveMidCurve_Points.AllData() 中的点
                foreach (Point3d validPoint in validPoints)
                {
                    // Endpoints coinciding with any inside cutMidPt point, from any path, are
                    // dropped.
                    if (!aboveMidCurve_Points.AllData().Any(mp => mp.DistanceTo(validPoint) < Tol()))
                    {
                        closestPointsTree.Add(validPoint, path);
                    }
                }
            }

            DataTree<Point3d> splitPoints = new DataTree<Point3d>();
            DataTree<Curve> linesTree = new DataTree<Curve>();

            // 创建树形结构以存储连线和对应的点
            foreach (GH_Path path in closestPointsTree.Paths)
            {
                if (aboveMidCurves.PathExists(path))
                {
                    List<Curve> curves = aboveMidCurves.Branch(path);
                    if (curves != null && curves.Count > 0)
                    {
                        for (int i = 0; i < curves.Count; i++)
                        {
                            Curve curve = curves[i];
                            // Each inside cutMid curve gets its own sub-path, so projections and
                            // connectors for different curves stay apart.
                            GH_Path subPath = path.AppendElement(i);

                            foreach (Point3d point in closestPointsTree.Branch(path))
                            {
                                // Every remaining endpoint is projected onto this curve, and the
                                // connector runs from the endpoint to its projection.
                                if (curve.ClosestPoint(point, out double t))
                                {
                                    Point3d closestPoint = curve.PointAt(t);
                                    splitPoints.Add(closestPoint, subPath);
                                    linesTree.Add(new Line(point, closestPoint).ToNurbsCurve(), subPath);
                                }
                            }
                        }
                    }
                }
            }

            // 处理 additionalSplitPoints 和 aboveMidCurves
            DataTree<Point3d> additionalSplitPoints = new DataTree<Point3d>();

            foreach (GH_Path path in aboveMidCurves.Paths)
            {
                List<Curve> aboveMidCurvesInPath = aboveMidCurves.Branch(path);
                List<Point3d> aboveMidPointsInPath = aboveMidCurve_Points.PathExists(path) ? aboveMidCurve_Points.Branch(path) : null;

                for (int i = 0; i < aboveMidCurvesInPath.Count; i++)
                {
                    GH_Path newPath = path.AppendElement(i);
                    // Points are paired with curves by list position: the i-th point of the path
                    // goes to the i-th curve's sub-path. Curves beyond the point count get none.
                    if (aboveMidPointsInPath != null && i < aboveMidPointsInPath.Count)
                    {
                        additionalSplitPoints.Add(aboveMidPointsInPath[i], newPath);
                    }
                }
            }

            // 新增从 additionalSplitPoints 到最远的点并连接
            DataTree<Curve> additionalClosestPointsTree = new DataTree<Curve>();
            foreach (GH_Path path in additionalSplitPoints.Paths)
            {
                List<Point3d> additionalPoints = additionalSplitPoints.Branch(path);
                List<Point3d> closestPoints = splitPoints.Branch(path);

                // Sub-paths with no projections are skipped.
                if (closestPoints == null || closestPoints.Count == 0)
                    continue;

                foreach (Point3d additionalPoint in additionalPoints)
                {
                    // For each point the projection at the largest distance is chosen. On ties the
                    // first one found wins, because the comparison is strict.
                    double maxDistance = double.MinValue;
                    Point3d farthestPoint = Point3d.Unset;
                    foreach (Point3d closestPoint in closestPoints)
                    {
                        double distance = additionalPoint.DistanceTo(closestPoint);
                        if (distance > maxDistance)
                        {
                            maxDistance = distance;
                            farthestPoint = closestPoint;
                        }
                    }
                    if (farthestPoint != Point3d.Unset)
                    {
                        additionalClosestPointsTree.Add(new Line(additionalPoint, farthestPoint).ToNurbsCurve(), path);
                    }

                }
            }

            // 将新的线段添加到 LineandModifiedLines 树中
            DataTree<Curve> LineandModifiedLines = new DataTree<Curve>();
            LineandModifiedLines.MergeTree(linesTree);
            LineandModifiedLines.MergeTree(additionalClosestPointsTree);

            // The merged tree goes through LowerBranch twice, then SpliteOverlappedCrv, then
            // DelDupCrv. The other two returned trees are not post-processed.
            DataTree<Curve> outCurves = DelDupCrv(SpliteOverlappedCrv(LowerBranch(LowerBranch(LineandModifiedLines))));

            return (linesTree, additionalClosestPointsTree, outCurves);



        }


    }
}
