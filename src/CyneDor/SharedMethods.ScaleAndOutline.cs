/*
 * Prepares building geometry held in Grasshopper data trees and derives outlines and split curves
 * from it. ScaleAndMove scales ten brep trees about the origin by one factor and then shifts them
 * together, so that their joint bounding box starts at the origin. It returns the moved trees,
 * that joint box and per-branch boxes for the five building inputs and the window input.
 * BrepOutline reduces a tree of building breps to flat outline curves per branch and lifts each
 * branch's curves to a height taken from the matching input branch. SpliteCurve builds straight
 * connector lines between nearby loose ends and kinks of curved outline segments. IsCurveSrf cuts
 * surfaces with such curves and sorts the pieces by whether they have curved edges; the loops
 * shown keep each item under its input GH_Path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
		/// <summary>
        /// Scales and moves DataTree<Brep> inputs to a target size within the first quadrant, and returns the result.
        /// </summary>
        public static (DataTree<Brep>, DataTree<Brep>, DataTree<Brep>, DataTree<Brep>, DataTree<Brep>, DataTree<Brep>, DataTree<Brep>,
            DataTree<Brep>, DataTree<Brep>, DataTree<Brep>, BoundingBox,
            DataTree<BoundingBox>, DataTree<BoundingBox>, DataTree<BoundingBox>,
            DataTree<BoundingBox>, DataTree<BoundingBox>, DataTree<BoundingBox>) ScaleAndMove(
            DataTree<Brep> input_1, DataTree<Brep> input_2, DataTree<Brep> input_3, DataTree<Brep> input_4, DataTree<Brep> input_5, DataTree<Brep> input_window,
            DataTree<Brep> input_slab_1, DataTree<Brep> input_slab_2, DataTree<Brep> input_slab_3,DataTree<Brep> input_roof, double scale)
        {
            // Helper: Apply a transformation to a tree
            DataTree<Brep> ScaleTree(DataTree<Brep> input, Transform tf)
            {
                // A null or empty tree yields a fresh empty tree, so later steps never get null
                // and the tuple slot for an absent input is still filled.
                if (input == null || input.DataCount == 0) return new DataTree<Brep>();

                var output = new DataTree<Brep>();

                foreach (var path in input.Paths)
                {
                    foreach (var brep in input.Branch(path))
                    {
                        // Each brep is transformed as a duplicate, so the caller's input breps
                        // keep their original size and position.
                        Brep duplicate = brep.DuplicateBrep();
                        duplicate.Transform(tf);
                        output.Add(duplicate, path);
                    }
                }

                return output;
            }

            // Unlike ScaleTree, this changes the breps it receives in place; here those are always
            // the copies made by ScaleTree, so the caller's originals stay untouched.
            DataTree<Brep> MoveTree(DataTree<Brep> input, Transform tf)
            {
                if (input == null || input.DataCount == 0) return new DataTree<Brep>();

                var output = new DataTree<Brep>();

                foreach (var path in input.Paths)
                {
                    foreach (var brep in input.Branch(path))
                    {
                        brep.Transform(tf);
                        output.Add(brep, path);
                    }
                }

                return output;
            }

            // Scale all lists of Breps by a scale
            var scaleTransform = Transform.Scale(Point3d.Origin, scale);

            // Scaling is about the world origin, so positions scale too; with scale 0.5 a brep
            // spanning (10,20,0) to (30,40,10) ends up at (5,10,0) to (15,20,5).
            var scaled_Input_1 = ScaleTree(input_1, scaleTransform);
            var scaled_Input_2 = ScaleTree(input_2, scaleTransform);
            var scaled_Input_3 = ScaleTree(input_3, scaleTransform);
            var scaled_Input_4 = ScaleTree(input_4, scaleTransform);
            var scaled_Input_5 = ScaleTree(input_5, scaleTransform);
            var scaled_InputWindow = ScaleTree(input_window, scaleTransform);
            var scaled_Input_slab_1 = ScaleTree(input_slab_1, scaleTransform);
            var scaled_Input_slab_2 = ScaleTree(input_slab_2, scaleTransform);
            var scaled_Input_slab_3 = ScaleTree(input_slab_3, scaleTransform);
            var scaled_InputRoof = ScaleTree(input_roof, scaleTransform);

            // Combine All input and calculate bounding box
            BoundingBox CalcBoundingBox(List<DataTree<Brep>> trees)
            {
                // Starting from Empty lets the first Union adopt the first brep's box, and any
                // null or empty tree is skipped without enlarging the result.
                BoundingBox bb = BoundingBox.Empty; // Start from an empty bounding box and grow it
                foreach (var tree in trees)
                {
                    if (tree != null && tree.DataCount != 0)
                    {
                        foreach (var path in tree.Paths)
                        {
                            foreach (var brep in tree.Branch(path))
                            {
                                // An accurate box is slower to compute but hugs the geometry, so
                                // the translation below lands the geometry exactly on the origin.
                                bb = BoundingBox.Union(bb, brep.GetBoundingBox(accurate: true));
                            }
                        }
                    }
                }
                return bb;
            }

            List<DataTree<Brep>> all_scaled_Input = new List<DataTree<Brep>>
            {
                scaled_Input_1, scaled_Input_2, scaled_Input_3,
                scaled_Input_4, scaled_Input_5, scaled_InputWindow,
                scaled_Input_slab_1, scaled_Input_slab_2, scaled_Input_slab_3,
                scaled_InputRoof
            };

            // One box over all ten trees means every tree gets the same shift, so the parts keep
            // their relative positions.
            BoundingBox all_scaled_Input_bb = CalcBoundingBox(all_scaled_Input);

            // Move everything so the combined bounding box starts at the origin
            var moveTransform = Transform.Translation(Point3d.Origin - all_scaled_Input_bb.Min);

            // Continuing the example, the joint minimum (5,10,0) gives a translation of
            // (-5,-10,0), so the box becomes (0,0,0) to (10,10,5); everything lies at or above
            // zero on all three axes.
            var moved_Input_1 = MoveTree(scaled_Input_1, moveTransform);
            var moved_Input_2 = MoveTree(scaled_Input_2, moveTransform);
            var moved_Input_3 = MoveTree(scaled_Input_3, moveTransform);
            var moved_Input_4 = MoveTree(scaled_Input_4, moveTransform);
            var moved_Input_5 = MoveTree(scaled_Input_5, moveTransform);
            var moved_InputWindow = MoveTree(scaled_InputWindow, moveTransform);
            var moved_Input_slab_1 = MoveTree(scaled_Input_slab_1, moveTransform);
            var moved_Input_slab_2 = MoveTree(scaled_Input_slab_2, moveTransform);
            var moved_Input_slab_3 = MoveTree(scaled_Input_slab_3, moveTransform);
            var moved_InputRoof = MoveTree(scaled_InputRoof, moveTransform);

            List<DataTree<Brep>> all_moved_Input = new List<DataTree<Brep>>
            {
                moved_Input_1, moved_Input_2, moved_Input_3,
                moved_Input_4, moved_Input_5, moved_InputWindow,
                moved_Input_slab_1, moved_Input_slab_2, moved_Input_slab_3,
                moved_InputRoof
            };

            // This is recomputed after the move rather than derived from the earlier box, and it
            // is returned as the overall extent of the placed model.
            BoundingBox all_moved_Input_bb = CalcBoundingBox(all_moved_Input);

            // Process each individual moved input
    
            DataTree<BoundingBox> CalcIndividualBB(DataTree<Brep> tree)
            {
                // One box is made per branch, not per brep, so every brep under one path shares a
                // single box in the result.
                if (tree == null || tree.DataCount == 0) return new DataTree<BoundingBox>();
        
                var bbTree = new DataTree<BoundingBox>();
                foreach (var path in tree.Paths)
                {
                    // If a branch had no breps, its entry would stay BoundingBox.Empty.
                    BoundingBox branchBB = BoundingBox.Empty; // Use BoundingBox.Empty as initializer
                    foreach (var brep in tree.Branch(path))
                    {
                        branchBB = BoundingBox.Union(branchBB, brep.GetBoundingBox(accurate: true));
                    }
                    bbTree.Add(branchBB, path);
                }
                return bbTree;
            }

            // Calculate bounding boxes for the building parts and windows
            var bb_moved_Input_1 = CalcIndividualBB(moved_Input_1);
            // The slab and roof trees get no per-branch boxes; only the five building inputs and
            // the window input do.
            var bb_moved_Input_2 = CalcIndividualBB(moved_Input_2);
            var bb_moved_Input_3 = CalcIndividualBB(moved_Input_3);
            var bb_moved_Input_4 = CalcIndividualBB(moved_Input_4);
            var bb_moved_Input_5 = CalcIndividualBB(moved_Input_5);
            var bb_moved_InputWindow = CalcIndividualBB(moved_InputWindow);

            // The tuple order is the contract with the callers: ten moved trees, the joint box,
            // then the six per-branch box trees in the same order as their inputs.
            return (moved_Input_1, moved_Input_2, moved_Input_3, moved_Input_4, moved_Input_5, moved_InputWindow, moved_Input_slab_1,
                     moved_Input_slab_2, moved_Input_slab_3, moved_InputRoof, all_moved_Input_bb,
                       bb_moved_Input_1, bb_moved_Input_2, bb_moved_Input_3,
                            bb_moved_Input_4, bb_moved_Input_5, bb_moved_InputWindow);
        }

		/// <summary>
        /// Generate building brep outline as curve seperated by each floor.
		/// Input is single tree of converted buildings.
        /// </summary>
        internal static DataTree<Curve> BrepOutline(DataTree<Brep> input, bool useMaxZ = false)
        {
            // Create main output tree
            DataTree<Curve> outline = new DataTree<Curve>();

            // Extract all horizontal breps z height, only return 2 tree for windows and slab
            DataTree<Brep> exceptVertical = new DataTree<Brep>();
            // The upper and lower results of AngleCalculation are merged into one tree, so a path
            // present in both ends up holding items from each.
            exceptVertical.MergeTree(AngleCalculation(input).upper);
            exceptVertical.MergeTree(AngleCalculation(input).lower);

            // Create crossline from closed breps to get topmost level
            DataTree<Curve> crossline = new DataTree<Curve>();
            // Branches that do not hold exactly two breps are collected here and go through the
            // splitting steps further down.
            DataTree<Brep> check = new DataTree<Brep>();

            // Split closed and planar and other breps first, sorts based on height
            foreach (GH_Path path in exceptVertical.Paths)
            {
                var branch = exceptVertical.Branch(path);
                // A branch with exactly two breps takes a direct route: only the loops of its
                // lower brep become outline curves and no splitting is done.
                if (branch.Count == 2)
                {
                    // The fast, non-accurate box may be looser than the true extent, but it is
                    // only used to order the two breps by their lowest Z.
                    branch.Sort((a, b) => a.GetBoundingBox(false).Min.Z.CompareTo(b.GetBoundingBox(false).Min.Z));

                    foreach (BrepFace face in branch[0].Faces)
                    {
                        foreach (BrepLoop loop in face.Loops)
                        {
                            Curve crv = loop.To3dCurve();
                            if (crv != null)
                            {
                                // Loops are flattened onto WorldXY, so these curves sit at z = 0
                                // until the height shift at the end of the method.
                                Curve projectCrv = Curve.ProjectToPlane(crv, Plane.WorldXY);
                                // The cleaned curve is used when CleanOutlineCurve reports
                                // success; otherwise the plain projected loop is kept, so no loop
                                // is dropped.
                                if (CleanOutlineCurve(projectCrv, out Curve cleanCrv))
                                {
                                    crossline.Add(cleanCrv, path);
                                }
                                else
                                {
                                    crossline.Add(projectCrv, path);
                                }
                            }
                        }
                    }
                }
                else
                {
                    check.AddRange(branch, path);
                }
            }

            // Check upper tree checks its Z height level, boleanunion then boleandifference to extract each breps top crossline
            DataTree<Brep> splitCheck = UpperBranch(check);
            DataTree<Curve> splitCheckLine = new DataTree<Curve>();

            foreach (GH_Path path in splitCheck.Paths)
            {
                foreach (Brep brep in splitCheck.Branch(path))
                {
                    if (brep == null) continue;

                    // Convert faces of the brep into curves, 
                    List<Curve> edgeCurves = new List<Curve>();
                    foreach (var face in brep.Faces)
                    {
                        foreach (var loop in face.Loops)
                        {
                            Curve crv = loop.To3dCurve();
                            if (crv != null)
                            {
                                Curve projectCrv = Curve.ProjectToPlane(crv, Plane.WorldXY);
                                edgeCurves.Add(projectCrv);
                            }
                        }
                    }

                    // Projected loop curves from all faces of one brep are joined with the model
                    // tolerance, so touching pieces become longer curves under that brep's path.
                    Curve[] joinedCurves = Curve.JoinCurves(edgeCurves, Tol());
                    if (joinedCurves != null)
                    {
                        splitCheckLine.AddRange(joinedCurves, path);
                    }
                }
            }

            // Clean up curves within the datatree, full clean up with duplicatine overlapping points and lines
            DataTree<Curve> tempTree = new DataTree<Curve>();
            foreach (GH_Path path in splitCheckLine.Paths)
            {
                foreach (Curve curve in splitCheckLine.Branch(path))
                {
                    // Only curves that can be read as polylines are passed through
                    // CleanOutlineCurve; smooth curves go into tempTree unchanged.
                    if (curve.TryGetPolyline(out Polyline polyline))
                    {
                        CleanOutlineCurve(curve, out Curve cleanCrv);
                        tempTree.Add(cleanCrv, path);
                    }
                    else
                    {
                        tempTree.Add(curve, path);
                    }
                }
            }

            // Convert all crossline curve back to brep, split with lower brep to outline each upper level
            DataTree<Brep> lineToBrep = LineToBrep(splitCheckLine);
            DataTree<Brep> splitBrep = new DataTree<Brep>();
            DataTree<Brep> lowerSplitCheck = LowerBranch(lineToBrep);
            DataTree<Curve> lowerSplitCheckLine = LowerBranch(tempTree);

            foreach (GH_Path path in lowerSplitCheck.Paths)
            {
                foreach (Brep brep in lowerSplitCheck.Branch(path))
                {
                    // When the splitter tree has no branch at this path, an empty list is passed
                    // to Split.
                    List<Curve> splitterCurve = lowerSplitCheckLine.PathExists(path) ? lowerSplitCheckLine.Branch(path) : new List<Curve>();
                    Brep[] split = brep.Split(splitterCurve, Tol());
                    // A null or empty split result adds nothing, so that brep is absent from
                    // splitBrep and from every later step.
                    if (split != null && split.Length > 0)
                    {
                        splitBrep.AddRange(split, path);
                    }
                }
            }
            DataTree<Brep> upperSplitBrep = UpperBranch(splitBrep);

            // Process each brep from splitBrep, extract its naked edges as outline
            DataTree<Curve> finalOutline = new DataTree<Curve>();

            foreach (GH_Path path in upperSplitBrep.Paths)
            {
                var branch = upperSplitBrep.Branch(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    Brep brep = branch[i];
                    if (brep == null) continue;

                    // Extract naked edge curves
                    Curve[] nakeds = brep.DuplicateNakedEdgeCurves(outer: true, inner: true);
                    if (nakeds == null || nakeds.Length == 0) continue;

                    // Join the curves so they do not overlap
                    Curve[] joinedNaked = Curve.JoinCurves(nakeds, Tol());
                    if (joinedNaked == null || joinedNaked.Length == 0) continue;

                    // Convert to polylines, add to output
                    foreach (var curve in joinedNaked)
                    {
                        // As before, only polyline-like joined curves are cleaned; smooth ones are
                        // added as they are.
                        if (curve.TryGetPolyline(out Polyline polyline))
                        {
                            CleanOutlineCurve(curve, out Curve cleanCrv);
                            finalOutline.Add(cleanCrv, path);
                        }
                        else
                        {
                            finalOutline.Add(curve, path);
                        }
                    }
                }
            }

            // Clean up brep within the datatree, full clean up with removing duplicate brep, duplicating breps and merging faces
            DataTree<Brep> splitBreps = LineToBrep(finalOutline);
            DataTree<Brep> cleanedBreps = new DataTree<Brep>();
            DataTree<Brep> lowerBranch = LowerBranch(splitBreps);

            foreach (var path in lowerBranch.Paths)
            {
                var breps = lowerBranch.Branch(path);
                var cleanedList = new List<Brep>();

                foreach (var brep in breps)
                {
                    if (brep == null) continue;

                    // Two breps count as duplicates when they have the same vertex count and every
                    // vertex lies within Tol() * 100 of some vertex of the kept one; with Tol() =
                    // 0.001 that is 0.1 units.
                    var verts = brep.Vertices.Select(v => v.Location).ToList();
                    // Each new brep is compared with every brep kept so far in the branch, so the
                    // first of a duplicate group wins and the work grows with the square of the
                    // branch size.
                    bool exists = cleanedList.Any(existing =>
                    {
                        var existingVerts = existing.Vertices.Select(v => v.Location).ToList();
                        if (existingVerts.Count != verts.Count) return false;
                        return verts.All(v => existingVerts.Any(ev => ev.DistanceTo(v) < Tol() * 100));
                    });
                    if (!exists)
                        cleanedList.Add(brep);
                }

                foreach (var cleanBrep in cleanedList)
                    cleanedBreps.Add(cleanBrep, path);
            }

            // Merge curves in horizontal direction, one brep/floor left
            DataTree<Brep> mergedBreps = new DataTree<Brep>();
            foreach (var path in cleanedBreps.Paths)
            {
                var breps = cleanedBreps.Branch(path);
                // Joining happens per branch only, so breps under different paths never merge.
                var merged = Brep.JoinBreps(breps, Tol());
                if (merged != null)
                {
                    foreach (var mergedBrep in merged)
                    {
                        if (mergedBrep != null)
                        {
                            // Create a copy of the brep and merge its coplanar faces
                            Brep mergedCopy = mergedBrep.DuplicateBrep();
                            mergedCopy.MergeCoplanarFaces(Tol());
                            mergedBreps.Add(mergedCopy, path);
                        }
                    }
                }
            }

            // Convert to breps to curve and output
            DataTree<Curve> outlineHorizontal = BrepToLine(mergedBreps);
            // The direct-route curves of the two-brep branches are merged into the same tree, so
            // they get lifted together with the others.
            outlineHorizontal.MergeTree(crossline);

            // Original bbox
            DataTree<BoundingBox> bbToColor = new DataTree<BoundingBox>();
            // One box is stored per input brep, in branch order, so index 0 below is always the
            // first brep of that path.
            foreach (var path in input.Paths)
            {
                foreach (Brep brep in input.Branch(path))
                {
                    BoundingBox bbox = brep.GetBoundingBox(accurate: true);
                    bbToColor.Add(bbox, path);
                }
            }

            foreach (var path in outlineHorizontal.Paths)
            {
                // Select the height from the corresponding bbox branch, use useMaxZ to decide if using .Max.Z or .Min.Z
                double plusZ = useMaxZ ? bbToColor.Branch(path)[0].Max.Z : bbToColor.Branch(path)[0].Min.Z;

                // Create transformation matrix
                Transform moveUp = Transform.Translation(new Vector3d(0.0, 0.0, plusZ));

                // Add transformed curves
                foreach (Curve crv in outlineHorizontal.Branch(path))
                {
                    // The curves are moved in place, which also changes the curves that were
                    // merged in from crossline.
                    crv.Transform(moveUp);
                    outline.Add(crv, path);
                }
            }


            return outline;
        }

		/// <summary>
        /// Split outline curve into multiple segment, intersect and output valid curve that lies on srf.
        /// </summary>
        internal static DataTree<Curve> SpliteCurve(DataTree<Curve> outline, DataTree<Brep> srf)
        {
            DataTree<Curve> allegdelines = new DataTree<Curve>();
            DataTree<Curve> polylines = new DataTree<Curve>();

            // Duplicate the segments of each outline curve, separate curved segments from straight ones
            foreach (var path in outline.Paths)
            {
                var branch = outline.Branch(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    var curve = branch[i];

                    // Each outline curve is broken into its segments; segments that cannot be read
                    // as polylines go to allegdelines for pairing, and straight ones to polylines
                    // for the edge test.
                    var duplicateCurve = curve.DuplicateSegments();

                    foreach (Curve segment in duplicateCurve)
                    {
                        if (!segment.TryGetPolyline(out Polyline polyline))
                        {
                            allegdelines.Add(segment, path);
                        }
                        else
                        {
                            polylines.Add(segment, path);
                        }
                    }
                }
            }

            // Join all segmented line
            DataTree<Curve> joinedSegment = JoinCrv(allegdelines);
            DataTree<Curve> outputCurve = new DataTree<Curve>();

            // Label potential detach point
            foreach (var path in joinedSegment.Paths)
            {
                List<Curve> branch = joinedSegment.Branch(path);
                List<Point3d> allVertices = new List<Point3d>();
                List<int> curveIndex = new List<int>();
                // A corner counts as a kink when the tangent turns by 1 degree or more across a
                // discontinuity.
                double angleTolerance = RhinoMath.ToRadians(1); // Smaller the value, the more kinks are detected

                for (int i = 0; i < branch.Count; i++)
                {
                    Curve crv = branch[i];
                    if (crv == null) continue;

                    // Only open curves add their start and end points; closed curves contribute
                    // only their kinks. curveIndex records which curve each point came from.
                    if (!crv.IsClosed)
                    {
                        allVertices.Add(crv.PointAtStart);
                        curveIndex.Add(i);

                        allVertices.Add(crv.PointAtEnd);
                        curveIndex.Add(i);
                    }

                    double lastT = crv.Domain.Min;
                    double currentT = crv.Domain.Max;

                    // The search restarts just past each discontinuity found, and it stops when
                    // GetNextDiscontinuity finds no more G2 breaks between lastT and the domain
                    // end.
                    while (true)
                    {
                        bool found = crv.GetNextDiscontinuity(Continuity.G2_continuous, lastT, currentT, out double discontinuityT);
                        if (!found) break;

                        lastT = discontinuityT; // Move t forward for next iteration

                        // Tangents are sampled a tiny step on each side of the break; for a domain
                        // of length 10 the step is 0.001.
                        double epsilon = crv.Domain.Length * 0.0001;
                        Vector3d tangentBefore = crv.TangentAt(discontinuityT - epsilon);
                        Vector3d tangentAfter = crv.TangentAt(discontinuityT + epsilon);

                        double angle = Vector3d.VectorAngle(tangentBefore, tangentAfter);

                        if (angle >= angleTolerance)
                        {
                            allVertices.Add(crv.PointAt(discontinuityT));
                            curveIndex.Add(i);
                        }

                    }
                }

                // Unordered index pairs are stored with the smaller index first, so a line found
                // from j and again from k is made only once.
                var pairsMade = new HashSet<(int, int)>();
                for (int j = 0; j < allVertices.Count; j++)
                {
                    double bestDistance = double.MaxValue;

                    // Find the closest distance between the vertex to the other vertex
                    for (int k = 0; k < allVertices.Count; k++)
                    {
                        // Examine to not match with itself and from the same curve
                        if (j == k || curveIndex[j] == curveIndex[k]) continue;

                        double dist = allVertices[j].DistanceTo(allVertices[k]);

                        // Correct matching vertex
                        if (dist >= Tol() && dist < bestDistance)
                        {
                            bestDistance = dist;
                        }
                    }

                    // A point with no partner on another curve gets no connector.
                    if (bestDistance == double.MaxValue) continue;

                    // Create curve if found the correct pair
                    for (int k = 0; k < allVertices.Count; k++)
                    {
                        if (j == k || curveIndex[j] == curveIndex[k]) continue;

                        double dist = allVertices[j].DistanceTo(allVertices[k]);

                        // Every partner within Tol() of the best distance is paired, so ties give
                        // several lines; for example, with points 0 and 3 nearest at 2.5 the line
                        // is made at j = 0 and skipped at j = 3.
                        if (Math.Abs(dist - bestDistance) <= Tol() && pairsMade.Add((Math.Min(j, k), Math.Max(j, k))))
                        {
                            Curve lineCrv = new Line(allVertices[j], allVertices[k]).ToNurbsCurve();

                            // A candidate is dropped when IsEdgeMatched against the straight
                            // segments of the same outline returns true.
                            if (!IsEdgeMatched(lineCrv, polylines))
                            {
                                // Check if the line intersects the other outline curves besides the endpoint
                                bool touchesOtherCurves = false;
                                foreach (var otherPath in outline.Paths)
                                {
                                    foreach (var otherCrv in outline.Branch(otherPath))
                                    {
                                        // The candidate is tested against every outline curve in
                                        // every path, not only those of its own branch.
                                        var intersections = Intersection.CurveCurve(lineCrv, otherCrv, Tol(), Tol());
                                        foreach (var evt in intersections)
                                        {
                                            Point3d ptA = evt.PointA;

                                            // Allow intersection if at beginning/end of new line (1 tol's tolerance)
                                            if (ptA.DistanceTo(allVertices[j]) < Tol() ||
                                                ptA.DistanceTo(allVertices[k]) < Tol())
                                                continue;

                                            touchesOtherCurves = true;
                                            break;
                                        }
                                        if (touchesOtherCurves) break;
                                    }
                                    if (touchesOtherCurves) break;
                                }

                                // The line must also pass IsCrvOutside against the first brep in
                                // the same srf path, so srf needs a non-empty branch for every
                                // path that gets here.
                                if (!touchesOtherCurves && !IsCrvOutside(srf.Branch(path)[0], lineCrv))
                                {
                                    outputCurve.Add(lineCrv, path);
                                }
                            }
                        }
                    }

                }
            }
            return outputCurve;
        }

        /// <summary>
        /// Cut surface with the split curves and separate the pieces with straight edges from the pieces with curved edges.
        /// </summary>        
        internal static (DataTree<Brep> output_Brep, DataTree<Brep> error_Brep) IsCurveSrf(DataTree<Brep> srf, DataTree<Curve> spliteCrv)
        {
            // Cut surface and remove outer hole
            DataTree<Brep> holelessSurface = CutSurface(srf, spliteCrv);
            
            // Check if any boundary edge is curved (merged with catch curve)
            DataTree<Brep> output = new DataTree<Brep>();
            DataTree<Brep> curveOutput = new DataTree<Brep>();

            foreach (var path in holelessSurface.Paths)
            {
                foreach (var brep in holelessSurface.Branch(path))
                {
                    bool hasCurvedEdge = false;
                    int count = 0;

                    foreach (var edge in brep.Edges)
                    {
                        // An edge whose curve cannot be read as a polyline marks the piece as
                        // curved; for example, a piece bounded by four lines goes to output, while
                        // one with an arc edge goes to curveOutput.
                        if (!edge.EdgeCurve.TryGetPolyline(out Polyline _))
                        {
                            hasCurvedEdge = true;
                            count++;
                        }
                    }

                    if (hasCurvedEdge)
                    {
                        curveOutput.Add(brep, path);
                    }
                    else
                    {
                        output.Add(brep, path);
                    }
                }
            }
            // The second tuple item, named error_Brep, holds the pieces with at least one curved
            // edge.
            return (output, curveOutput);
        }
    }
}
