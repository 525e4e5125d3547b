/*
 * Turns each branch of elseCrv into planar regions, splits them along the same path's verticLine
 * curves, and sorts the resulting outlines into four groups. A region whose outline contains the
 * middle of a cutMid curve is returned as split. Otherwise a four-sided outline goes through
 * SquareLine together with the merged cut and vertical lines, and another outline may yield an
 * IsSquareLike curve. The rest are returned unclassified.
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
        /// Returns, in order, the SquareLine result, the IsSquareLike curves, the outlines holding
        /// a cutMid midpoint, and the outlines fitting no group, including any that are not
        /// polylines.
        /// </summary>
        internal static (DataTree<Curve>, DataTree<Curve>, DataTree<Curve>, DataTree<Curve>) Splite_elsCrv(DataTree<Curve> elseCrv, DataTree<Curve> verticLine, DataTree<Curve> CutLines, DataTree<Curve> cutMid)
        {
            DataTree<Curve> moveLines_set = new DataTree<Curve>();
            DataTree<Curve> crvWithcutLine_set = new DataTree<Curve>();
            DataTree<Curve> splitedLine_set = new DataTree<Curve>();
            DataTree<Curve> noCrv_set = new DataTree<Curve>();
            DataTree<Curve> tempsplite_SetL = new DataTree<Curve>();

            for (int i = 0; i < elseCrv.BranchCount; i++)
            {
                GH_Path path = elseCrv.Paths[i];
                List<Curve> curves = elseCrv.Branches[i];
                List<Brep> breps = new List<Brep>();

                // All curves of a branch are handed together to CreatePlanarBreps. When it returns
                // null, the branch yields no regions at all.
                Brep[] planarBreps = Brep.CreatePlanarBreps(curves, Tol());
                if (planarBreps != null)
                {
                    List<Curve> lines = verticLine.PathExists(path) ? verticLine.Branch(path) : null;

                    foreach (Brep brep in planarBreps)
                    {
                        if (lines == null || lines.Count == 0)
                        {
                            breps.Add(brep);
                        }
                        else
                        {
                            // A failed or empty split keeps the unsplit region, so every planar
                            // brep contributes at least one region.
                            Brep[] splitBreps = brep.Split(lines, Tol());
                            if (splitBreps != null && splitBreps.Length > 0)
                            {
                                breps.AddRange(splitBreps);
                            }
                            else
                            {
                                breps.Add(brep);
                            }
                        }
                    }

                    foreach (Brep brep in breps)
                    {
                        // Only the first joined loop is kept; any further loops of the same region
                        // are not carried forward.
                        Curve[] joinedCurves = Curve.JoinCurves(brep.DuplicateNakedEdgeCurves(true, true), Tol());
                        if (joinedCurves != null && joinedCurves.Length > 0)
                        {
                            tempsplite_SetL.Add(joinedCurves[0], path);
                        }
                    }
                }
            }

            DataTree<Curve> combinedCutLines = new DataTree<Curve>();
            combinedCutLines.MergeTree(CutLines);
            combinedCutLines.MergeTree(verticLine);

            foreach (var path in tempsplite_SetL.Paths)
            {
                foreach (Curve curve in tempsplite_SetL.Branch(path))
                {
                    Polyline pl;
                    // The flag only records whether the outline converts to a polyline. Outlines
                    // that do not convert go straight to noCrv_set.
                    bool isClosed = curve.TryGetPolyline(out pl);
                    if (!isClosed)
                    {
                        noCrv_set.Add(curve, path);
                        continue;
                    };

                    var cutMidCurves = cutMid.PathExists(path) ? cutMid.Branch(path) : new List<Curve>();
                    bool containsMidPoint = false;
                    foreach (var midCurve in cutMidCurves)
                    {
                        Point3d midPoint = midCurve.PointAt(midCurve.Domain.Mid);
                        // Containment is tested in the world XY plane and must be strictly Inside,
                        // so a midpoint on the boundary does not count.
                        if (curve.Contains(midPoint, Plane.WorldXY, Tol()) == PointContainment.Inside)
                        {
                            containsMidPoint = true;
                            break;
                        }
                    }

                    if (containsMidPoint)
                    {
                        splitedLine_set.Add(curve, path);
                    }
                    else if (pl.Count - 1 == 4)
                    {
                        // Count - 1 == 4 means a closed outline of five points, that is, four
                        // segments. Such outlines are collected for SquareLine and never reach
                        // IsSquareLike.
                        moveLines_set.Add(curve, path);
                    }
                    else if (IsSquareLike(pl, out Curve squareLine))
                    {
                        crvWithcutLine_set.Add(squareLine, path);
                    }
                    else
                    {
                        noCrv_set.Add(curve, path);
                    }
                }
            }

            DataTree<Curve> filteredSquareLinesSet = SquareLine(moveLines_set, combinedCutLines);

            return (filteredSquareLinesSet, crvWithcutLine_set, splitedLine_set, noCrv_set);
        }
    }
}
