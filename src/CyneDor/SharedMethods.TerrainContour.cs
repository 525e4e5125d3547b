/*
 * Builds terrain and site model geometry in Grasshopper data trees. Slab breps go through an
 * outline, surface, transform, extrude and flatten chain of helpers. Terrain surfaces are closed
 * with a lofted skirt that hangs one material thickness below their bounding box, then sliced into
 * horizontal contour curves at that thickness, with open contour ends bridged by straight lines
 * before joining. Contour surfaces are then split around buildings and by a grid of vertical
 * cutting planes. Contour curves and building footprint loops are finally projected onto the
 * pieces at matching heights, with Tol() as the shared tolerance for joins, splits, projections
 * and height comparisons.
 */
using Grasshopper;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Runs the slab chain in a fixed order, each helper consuming the previous helper's tree,
        /// and reports progress at 10, 30, 50, 70, 90 and 100. Both the extrusion and the flattened
        /// base are built from the transformed surfaces, not from the untransformed ones. The
        /// second tuple item returned is also the transformed tree.
        /// </summary>
        internal static (DataTree<Brep> sc_slab, DataTree<Brep> model_srf, DataTree<Brep> buildingBase) ProcessSlab(
            DataTree<Brep> sc_slab,
            double slab_material_thickness,
            Action<int> reportProgress = null)
        {
            // Null or item-free input yields three empty trees and no progress calls at all.
            if (sc_slab == null || sc_slab.DataCount == 0)
            {
                return (new DataTree<Brep>(), new DataTree<Brep>(), new DataTree<Brep>());
            }

            reportProgress?.Invoke(10);

            DataTree<Curve> outline = SharedMethods.BrepOutline(sc_slab, true);
            reportProgress?.Invoke(30);

            DataTree<Brep> model_srf_temp = SharedMethods.LineToBrep(outline);
            reportProgress?.Invoke(50);

            DataTree<Brep> base_srf_trans = SharedMethods.Vector_Z_transform(model_srf_temp);
            reportProgress?.Invoke(70);

            DataTree<Brep> sc_slab_out = SharedMethods.ExtrudeZ(base_srf_trans, slab_material_thickness, true);
            reportProgress?.Invoke(90);

            DataTree<Brep> buildingBase = SharedMethods.FlattenBreps(base_srf_trans);
            reportProgress?.Invoke(100);

            return (sc_slab_out, base_srf_trans, buildingBase);
        }

        /// <summary>
        /// Joins each branch separately and keeps, under the same path, only the joined brep whose
        /// bounding box has the largest volume. Branches for which JoinBreps returns null are left
        /// out of the result.
        /// </summary>
        internal static DataTree<Brep> JoinSurface(DataTree<Brep> input)
        {
            DataTree<Brep> base_srf = new DataTree<Brep>();
            foreach (GH_Path path in input.Paths)
            {
                Brep[] base_joined = Brep.JoinBreps(input.Branch(path), Tol());
                if (base_joined != null)
                {
                    base_srf.Add(base_joined.OrderByDescending(b => b.GetBoundingBox(false).Volume).First(), path);
                }
            }
            return base_srf;
        }

        /// <summary>
        /// Gathers the naked edges of every brep, joins them into boundary curves per branch, and
        /// lofts the longest boundary down to a horizontal plane one thickness below bb. Returns
        /// null when no boundary is found, when that boundary is flat within tolerance, or when
        /// projection or lofting fails.
        /// </summary>
        internal static Brep OutLoft(DataTree<Brep> input, BoundingBox bb, double thickness)
        {
            DataTree<Curve> blist = new DataTree<Curve>();
            foreach (GH_Path path in input.Paths)
            {
                List<Brep> list = input.Branch(path);
                for (int i = 0; i < list.Count; i++)
                {
                    Brep b = list[i];
                    if (b != null)
                    {
                        var edgeCurve = new List<Curve>();
                        foreach (BrepEdge j in b.Edges)
                        {
                            // Naked edges have one adjacent face, so they trace the open border of
                            // the surface rather than its internal seams.
                            if (j.Valence == EdgeAdjacency.Naked)
                            {
                                edgeCurve.Add(j.EdgeCurve);
                            }
                        }
                        var join_crvs = Curve.JoinCurves(edgeCurve, Tol());
                        if (join_crvs != null)
                        {
                            foreach (var joinCrv in join_crvs)
                            {
                                blist.Add(joinCrv, path);
                            }
                        }
                    }
                }
            }

            Curve crv_top = null;
            // crv_top is reassigned on every path, so the curve that is lofted is the longest one
            // in the last branch of blist.
            foreach (GH_Path path in blist.Paths)
            {
                List<Curve> branchCurves = blist.Branch(path);
                // Sorts in descending length order, so index 0 is the longest boundary in the
                // branch.
                branchCurves.Sort((a, b) => b.GetLength().CompareTo(a.GetLength()));
                crv_top = branchCurves[0];
            }

            if (crv_top != null)
            {
                BoundingBox bb_crv_top = crv_top.GetBoundingBox(false);
                // A boundary whose Z extent is below tolerance, for example one lying entirely at
                // Z = 5, makes a skirt of zero height, so no loft is made.
                if (bb_crv_top.Max.Z - bb_crv_top.Min.Z < Tol())
                {
                    return null;
                }
            }

            Curve crv_top_botZ = null;
            if (crv_top != null)
            {
                // The plane sits at bb.Min.Z - thickness. With bb.Min.Z = 0 and thickness = 3, the
                // projected copy lies at Z = -3, so the lowest contour level still cuts the skirt.
                Plane base_plane1 = new Plane(new Point3d(bb.Min.X, bb.Min.Y, bb.Min.Z - thickness), Vector3d.ZAxis);
                crv_top_botZ = Curve.ProjectToPlane(crv_top, base_plane1);
            }

            Brep loft = null;
            if (crv_top != null && crv_top_botZ != null)
            {
                // Lofting the boundary to its flattened copy gives a side wall around the terrain,
                // and only the first loft result is used.
                Brep[] loft1 = Brep.CreateFromLoft(new List<Curve> { crv_top, crv_top_botZ }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
                if (loft1 != null && loft1.Length != 0)
                {
                    loft = loft1[0];
                }
            }

            return loft;
        }

        /// <summary>
        /// Closes the terrain with the skirt, slices the result at every thickness step from
        /// bb.Min.Z to bb.Max.Z, bridges the open ends on each level with straight lines, and joins
        /// each level through JoinCrv. Progress runs 5 to 60 while slicing, up to 90 while
        /// bridging, and then 100.
        /// </summary>
        internal static DataTree<Curve> Contour_Entire(DataTree<Brep> srf, Brep loft, BoundingBox bb, double thickness, Action<int> reportProgress = null)
        {
            DataTree<Brep> srfLoft = new DataTree<Brep>();
            srfLoft.MergeTree(srf);
            srfLoft.Add(loft);

            Brep combined = null;
            // combined is overwritten for each branch, so the brep that is sliced is the largest
            // joined piece of the last branch.
            foreach (GH_Path path in srfLoft.Paths)
            {
                var joined = Brep.JoinBreps(srfLoft.Branch(path), Tol());
                if (joined != null)
                {
                    combined = joined.OrderByDescending(b => b.GetBoundingBox(false).Volume).First();
                }
            }

            reportProgress?.Invoke(5);

            DataTree<Curve> contour = new DataTree<Curve>();
            int crvIndex = 0;
            double startZ = bb.Min.Z;
            double endZ = bb.Max.Z;
            double totalHeight = endZ - startZ;

            // Only levels that return curves get a path, numbered in order, so the paths have no
            // gaps. With bb Z from 0 to 10 and thickness 3, levels 0, 3, 6 and 9 are tried.
            for (double z = startZ; z <= endZ; z += thickness)
            {
                Plane plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
                var crvs = Brep.CreateContourCurves(combined, plane);
                if (crvs != null && crvs.Length > 0)
                {
                    GH_Path gH_Path2 = new GH_Path(crvIndex);
                    contour.AddRange(crvs, gH_Path2);
                    crvIndex++;
                }

                // Report progress based on Z position in the loop (5-60%)
                if (totalHeight > Tol() && reportProgress != null)
                {
                    // With Z from 0 to 10 at z = 6, this reports 5 + (int)(0.6 * 55) = 38.
                    reportProgress(5 + (int)(((z - startZ) / totalHeight) * 55));
                }
            }

            DataTree<Curve> lines = new DataTree<Curve>();
            int pathIndex = 0;
            int totalPaths = contour.Paths.Count;

            foreach (GH_Path path in contour.Paths)
            {
                List<Curve> curvesOnPath = contour.Branch(path);
                List<Point3d> endpoints = new List<Point3d>();
                // Closed contours need no bridging, so only the two ends of open curves are
                // collected. Entries 2k and 2k+1 therefore come from the same curve.
                foreach (Curve crv in curvesOnPath)
                {
                    if (!crv.IsClosed)
                    {
                        endpoints.Add(crv.PointAtStart);
                        endpoints.Add(crv.PointAtEnd);
                    }
                }

                if (endpoints.Count > 0)
                {
                    var used = new HashSet<int>();
                    var generatedLines = new List<Curve>();
                    // Greedy pairing: each unused endpoint is joined to its nearest unused
                    // endpoint later in the list, and both are then marked used. With ends A, B,
                    // C, D where C is nearest to A, lines A–C and then B–D are made. An odd count
                    // leaves the last unmatched end without a line.
                    for (int i = 0; i < endpoints.Count; i++)
                    {
                        if (!used.Contains(i))
                        {
                            double minDist = double.MaxValue;
                            int bestIndex = -1;
                            for (int j = i + 1; j < endpoints.Count; j++)
                            {
                                if (!used.Contains(j))
                                {
                                    double dist = endpoints[i].DistanceTo(endpoints[j]);
                                    if (dist < minDist)
                                    {
                                        minDist = dist;
                                        bestIndex = j;
                                    }
                                }
                            }
                            if (bestIndex != -1)
                            {
                                generatedLines.Add(new LineCurve(endpoints[i], endpoints[bestIndex]));
                                used.Add(i);
                                used.Add(bestIndex);
                            }
                        }
                    }

                    lines.AddRange(generatedLines, path);
                    pathIndex++;

                    // Only levels that have open curves advance pathIndex, so this stage can stop
                    // below 90 before the final 100.
                    if (totalPaths > 0 && reportProgress != null)
                    {
                        reportProgress?.Invoke(60 + pathIndex * 30 / totalPaths);
                    }
                }
            }

            DataTree<Curve> joinedCurves = new DataTree<Curve>();
            joinedCurves.MergeTree(contour);
            // Bridging lines carry the same path as their contour level, so merging places each
            // level's segments and lines in one branch for JoinCrv.
            joinedCurves.MergeTree(lines);
            DataTree<Curve> closedCurve = JoinCrv(joinedCurves);
            reportProgress?.Invoke(100);

            return closedCurve;
        }

        /// <summary>
        /// Slices only the first brep in srf (so srf must hold at least one) at each thickness step
        /// from bb.Min.Z up to bb.Max.Z. It returns every level that produced curves except the
        /// lowest one.
        /// </summary>
        internal static DataTree<Curve> Contour(DataTree<Brep> srf, BoundingBox bb, double thickness)
        {
            int index = 0;
            DataTree<Curve> output = new DataTree<Curve>();
            for (double z = bb.Min.Z; z <= bb.Max.Z; z += thickness)
            {
                Plane plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
                var crvs = Brep.CreateContourCurves(srf.AllData()[0], plane);
                if (crvs != null && crvs.Length > 0)
                {
                    GH_Path gH_Path2 = new GH_Path(index);
                    output.AddRange(crvs, gH_Path2);
                    index++;
                }
            }

            // Exclude the first path from output
            DataTree<Curve> result = new DataTree<Curve>();
            // The remaining levels are renumbered from zero, so levels {0},{1},{2} become {0},{1}.
            int newIndex = 0;
            foreach (GH_Path path in output.Paths.Skip(1))
            {
                result.AddRange(output.Branch(path), new GH_Path(newIndex));
                newIndex++;
            }
            return result;
        }

        /// <summary>
        /// Uses the same slicing as Contour but keeps every level, including the lowest one, under
        /// its original sequential path.
        /// </summary>
        internal static DataTree<Curve> Contour_debug(DataTree<Brep> srf, BoundingBox bb, double thickness)
        {
            int index = 0;
            DataTree<Curve> output = new DataTree<Curve>();
            for (double z = bb.Min.Z; z <= bb.Max.Z; z += thickness)
            {
                Plane plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
                var crvs = Brep.CreateContourCurves(srf.AllData()[0], plane);
                if (crvs != null && crvs.Length > 0)
                {
                    GH_Path gH_Path2 = new GH_Path(index);
                    output.AddRange(crvs, gH_Path2);
                    index++;
                }
            }
            return output;
        }

        /// <summary>
        /// Turns each contour into a surface through LineToBrep, splits it with every building
        /// whose bounding box overlaps it, and drops the pieces that fall inside a building.
        /// Surfaces that meet no building, or whose split fails or returns nothing, are kept whole
        /// on their original path.
        /// </summary>
        internal static DataTree<Brep> Contour_SpliteByBuildings(
            DataTree<Curve> contour,
            DataTree<Brep> buildings,
            Action<int> reportProgress = null)
        {
            DataTree<Brep> crossSurfaces = SharedMethods.LineToBrep(contour);
            List<Brep> allBuildings = new List<Brep>();
            foreach (GH_Path path in buildings.Paths)
            {
                allBuildings.AddRange(buildings.Branch(path));
            }

            DataTree<Brep> splitted = new DataTree<Brep>();

            int totalPaths = crossSurfaces.Paths.Count;
            int currentPath = 0;

            foreach (GH_Path path in crossSurfaces.Paths)
            {
                List<Brep> list = crossSurfaces.Branch(path);
                for (int i = 0; i < list.Count; i++)
                {
                    Brep b = list[i];
                    if (b != null)
                    {
                        BoundingBox bb = b.GetBoundingBox(false);
                        List<Brep> intersecting = new List<Brep>();
                        // Bounding boxes are used as a quick filter, so only buildings whose boxes
                        // overlap the surface's box are passed to Split.
                        foreach (Brep building in allBuildings)
                        {
                            if (building != null)
                            {
                                BoundingBox bbBuilding = building.GetBoundingBox(false);
                                BoundingBox intersection = BoundingBox.Intersection(bb, bbBuilding);
                                if (intersection.IsValid)
                                {
                                    intersecting.Add(building);
                                }
                            }
                        }

                        if (intersecting.Count == 0)
                        {
                            splitted.Add(b, path);
                        }
                        else
                        {
                            Brep[] pieces = b.Split(intersecting, Tol());
                            if (pieces == null || pieces.Length == 0)
                            {
                                splitted.Add(b, path);
                            }
                            else
                            {
                                foreach (Brep piece in pieces)
                                {
                                    if (piece != null)
                                    {
                                        BoundingBox pieceBb = piece.GetBoundingBox(false);
                                        bool isInside = false;
                                        foreach (Brep building in intersecting)
                                        {
                                            if (building != null)
                                            {
                                                BoundingBox buildingBb = building.GetBoundingBox(false);
                                                BoundingBox pieceIntersection = BoundingBox.Intersection(pieceBb, buildingBb);
                                                // A piece counts as inside when its box is fully
                                                // contained in a building's box, so the overlap
                                                // equals the piece's own box. For example, piece
                                                // (2,2,0)-(4,4,0) inside building
                                                // (0,0,-1)-(10,10,30) is discarded.
                                                if (pieceIntersection.IsValid && pieceIntersection.Min == pieceBb.Min && pieceIntersection.Max == pieceBb.Max)
                                                {
                                                    isInside = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (!isInside)
                                        {
                                            splitted.Add(piece, path);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                currentPath++;
                if (totalPaths > 0 && reportProgress != null)
                {
                    // Progress is reported once per contour path as a share of 100, using integer
                    // division.
                    reportProgress?.Invoke(currentPath * 100 / totalPaths);
                }
            }
            return splitted;
        }

        /// <summary>
        /// Cuts every brep with a grid of vertical planes spaced 20 units closer than the given
        /// length along X and width along Y. The grid is laid over the union bounding box of all
        /// inputs. Each piece gets its own path made from the source path plus a per-branch
        /// counter.
        /// </summary>
        internal static DataTree<Brep> SpliteUntilSizeIn(
            DataTree<Brep> input,
            double length,
            double width,
            Action<int> reportProgress = null)
        {
            BoundingBox refBounds = BoundingBox.Empty;

            // Calculate bounding box of all input breps
            foreach (GH_Path inputPath in input.Paths)
            {
                foreach (Brep inputBrep in input.Branch(inputPath))
                {
                    if (inputBrep != null)
                    {
                        refBounds.Union(inputBrep.GetBoundingBox(false));
                    }
                }
            }

            double diag = refBounds.Diagonal.Length;
            List<Brep> dividers = new List<Brep>();
            // With bounds X 0..250 and length 120, dStep is 100, so cutting planes sit at x = 100
            // and x = 200. The loop starts one step in from Min and stays below Max, so no plane
            // lies on the outer boundary.
            double dStep = length - 20.0;
            double wStep = width - 20.0;

            for (double x = refBounds.Min.X + dStep; x < refBounds.Max.X; x += dStep)
            {
                // Each plane extends ±diag in both directions, which is at least the full bounding
                // box diagonal, so it crosses every input brep.
                PlaneSurface cut = new PlaneSurface(new Plane(new Point3d(x, refBounds.Center.Y, refBounds.Center.Z), Vector3d.XAxis), new Interval(-diag, diag), new Interval(-diag, diag));
                dividers.Add(cut.ToBrep());
            }

            for (double y = refBounds.Min.Y + wStep; y < refBounds.Max.Y; y += wStep)
            {
                PlaneSurface cut = new PlaneSurface(new Plane(new Point3d(refBounds.Center.X, y, refBounds.Center.Z), Vector3d.YAxis), new Interval(-diag, diag), new Interval(-diag, diag));
                dividers.Add(cut.ToBrep());
            }

            DataTree<Brep> dsplitted = new DataTree<Brep>();
            int totalPaths = input.Paths.Count;
            int currentPath = 0;

            foreach (GH_Path path in input.Paths)
            {
                List<Brep> segs = input.Branch(path);
                int next = 0;
                for (int i = 0; i < segs.Count; i++)
                {
                    Brep b = segs[i];
                    if (b != null)
                    {
                        if (dividers.Count == 0)
                        {
                            // With no dividers, the item index i becomes the last path index, so
                            // item 1 of {3} goes to {3;1}.
                            GH_Path target = new GH_Path(path.Indices.Append(i).ToArray());
                            dsplitted.Add(b, target);
                        }
                        else
                        {
                            Brep[] pieces = b.Split(dividers, Tol());
                            if (pieces == null || pieces.Length == 0)
                            {
                                // A failed split still takes the next counter value, so the
                                // counter stays unique within the branch.
                                GH_Path target = new GH_Path(path.Indices.Append(next++).ToArray());
                                dsplitted.Add(b, target);
                            }
                            else
                            {
                                // All items in one branch share the counter next. If item 0 yields
                                // {p;0} and {p;1}, the first piece of item 1 goes to {p;2}.
                                for (int k = 0; k < pieces.Length; k++)
                                {
                                    GH_Path target = new GH_Path(path.Indices.Append(next++).ToArray());
                                    dsplitted.Add(pieces[k], target);
                                }
                            }
                        }
                    }
                }

                currentPath++;
                if (totalPaths > 0 && reportProgress != null)
                {
                    reportProgress?.Invoke(currentPath * 100 / totalPaths);
                }
            }
            return dsplitted;
        }

        /// <summary>
        /// For each piece, selects the contour curves whose mid-parameter height matches the
        /// piece's rounded centre height and projects them along world Z onto the piece. The
        /// projections are added to the piece's own path.
        /// </summary>
        internal static DataTree<Curve> ProjectSameZcrv(
            DataTree<Brep> spliteUntilSizeIn,
            DataTree<Curve> contour)
        {
            var projected_crv = new DataTree<Curve>();
            var base_plane = Plane.WorldXY;

            foreach (GH_Path inputPath in spliteUntilSizeIn.Paths)
            {
                foreach (var spliteUntilSizeInItem in spliteUntilSizeIn.Branch(inputPath))
                {
                    BoundingBox bb = spliteUntilSizeInItem.GetBoundingBox(true);

                    // Both heights are rounded to three decimals before comparing. A centre at
                    // 12.00049 and a curve at 12.0002 both round to 12.0 and match.
                    double targetZ = Math.Round(bb.Center.Z, 3);

                    base_plane.Origin = new Point3d(0, 0, targetZ);

                    foreach (GH_Path contourPath in contour.Paths)
                    {
                        foreach (var crv in contour.Branch(contourPath))
                        {
                            if (crv != null)
                            {
                                double crvZ = Math.Round(crv.PointAt(crv.Domain.Mid).Z, 3);

                                if (Math.Abs(targetZ - crvZ) <= Tol())
                                {
                                    // Only the plane's normal, which is the world Z axis, is
                                    // passed here. The origin set above does not affect the
                                    // projection.
                                    var projectedCrv = Curve.ProjectToBrep(crv, spliteUntilSizeInItem, base_plane.Normal, Tol());
                                    if (projectedCrv != null)
                                    {
                                        projected_crv.AddRange(projectedCrv, inputPath);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return projected_crv;
        }

        /// <summary>
        /// Extracts the bottom loops of each building and projects each loop along Z onto every
        /// split piece at the highest piece level that is not above the loop. Only projected
        /// segments whose midpoint falls inside the piece's first face are kept, on that piece's
        /// path.
        /// </summary>
        internal static DataTree<Curve> ProjectBuildings(DataTree<Brep> spliteUntilSizeIn, DataTree<Brep> sc_building)
        {
            DataTree<Curve> op_project = new DataTree<Curve>();

            var sc_building_curves = new List<Curve>();
            foreach (Brep input in sc_building.AllData())
            {
                if (input != null)
                {
                    // Faces whose box centre lies within tolerance of the lowest vertex height are
                    // treated as the footprint, and all their loops, outer and inner, are
                    // collected.
                    double minZ = input.Vertices.Min(vertex => vertex.Location.Z);
                    foreach (BrepFace face in input.Faces)
                    {
                        BoundingBox bb = face.GetBoundingBox(false);
                        if (Math.Abs(bb.Center.Z - minZ) <= Tol())
                        {
                            foreach (BrepLoop j in face.Loops)
                            {
                                sc_building_curves.Add(j.To3dCurve());
                            }
                        }
                    }
                }
            }

            var breps = new List<(GH_Path, Brep, double)>();
            foreach (GH_Path key in spliteUntilSizeIn.Paths)
            {
                foreach (Brep b in spliteUntilSizeIn.Branch(key))
                {
                    if (b != null)
                    {
                        // Each piece is stored with its box centre height, so level matching below
                        // compares these values.
                        breps.Add((key, b, b.GetBoundingBox(false).Center.Z));
                    }
                }
            }

            foreach (Curve c in sc_building_curves)
            {
                double srcZ = c.PointAt(c.Domain.Mid).Z;

                // With pieces at Z 0, 3 and 6 and a footprint at 4.5, the target is 3. A footprint
                // below every piece gives double.MinValue and is skipped.
                double targetZ = breps.Where(item => item.Item3 <= srcZ)
                                           .Select(item => item.Item3)
                                   .DefaultIfEmpty(double.MinValue).Max();

                if (targetZ == double.MinValue)
                {
                    continue;
                }

                // Every piece whose height is within tolerance of the target level receives the
                // projection, not only one of them.
                foreach (var (path, targetBrep, z) in breps.Where(item => Math.Abs(item.Item3 - targetZ) <= Tol()))
                {
                    Curve[] projectedCrv = Curve.ProjectToBrep(c, targetBrep, Vector3d.ZAxis, Tol());
                    if (projectedCrv != null)
                    {
                        foreach (Curve pc in projectedCrv)
                        {
                            Point3d mid = pc.PointAt(pc.Domain.Mid);
                            // The test uses only the piece's first face. Segments whose midpoint
                            // lands on that face's boundary or outside its trims are dropped.
                            BrepFace bf = targetBrep.Faces[0];

                            // Get UV for this point
                            double u, v;
                            // ClosestPoint gives the surface parameters of the nearest point, and
                            // IsPointOnFace then checks those parameters against the face trims.
                            bf.ClosestPoint(mid, out u, out v);

                            if (bf.IsPointOnFace(u, v) == PointFaceRelation.Interior)
                            {
                                op_project.Add(pc, path);
                            }
                        }
                    }
                }
            }
            return op_project;
        }
    }
}
