/*
 * Turns Grasshopper trees of Breps into wall parts, labels and Rhino document objects. ProcessWall
 * is the main pipeline: each helper's output trees feed the next step, material_thickness is
 * passed to several of them, and an optional callback gets progress values from 10 to 100. The
 * other methods finish that output. OffsetFlatBreps grows flat parts by half a tolerance,
 * CreateVerticalLabels and BakeObject both name items "firstPathIndex-position" so labels match
 * baked sublayers, PaintCrv and PaintText place geometry on a colored child layer, and ZoomToBrep
 * frames the result. All document work goes through RhinoDoc.ActiveDoc, so a document must be
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Geometry.Intersect;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI.Canvas;
using System.Drawing;
using Rhino.Display;

namespace CyneDor
{
    internal static partial class SharedMethods

    {
        /// <summary>
        /// Returns a tree with one Brep per input Brep, in the same branch. Each loop of the first
        /// face is offset so the part grows by half of laser_tolerance on every edge.
        /// </summary>
        internal static DataTree<Brep> OffsetFlatBreps(DataTree<Brep> breps, double laser_tolerance)
        {
            DataTree<Brep> offsetBreps = new DataTree<Brep>();

            // Half the tolerance is applied to each edge; for example laser_tolerance 0.2 gives an
            // offset of 0.1.
            double laser_tolerance_offset = laser_tolerance / 2;

            foreach (GH_Path path in breps.Paths)
            {
                foreach (var brep in breps.Branch(path))
                {
                    // Offsets are computed in the world XY plane for every Brep, whatever plane
                    // the Brep lies in.
                    Plane plane = Plane.WorldXY;

                    var offsetCurvesAll = new List<Curve>();

                    // Only the loops of Faces[0] are read; any other faces of the Brep do not
                    // affect the result.
                    foreach (var face in brep.Faces[0].Loops)
                    {
                        Curve curve = face.To3dCurve();

                        if (curve != null)
                        {
                            bool isOuter = face.LoopType == BrepLoopType.Outer;

                            // The curve is offset both ways because which sign moves a loop
                            // outward depends on its direction, so the side is chosen by length
                            // below.
                            Curve[] PositiveOffsetcurve = curve.Offset(plane, laser_tolerance_offset, Tol(), CurveOffsetCornerStyle.Sharp);
                            Curve[] NegativetiveOffsetcurve = curve.Offset(plane, -laser_tolerance_offset, Tol(), CurveOffsetCornerStyle.Sharp);

                            // Only the first piece of each offset is kept. A failed offset (null
                            // or empty array) becomes null here.
                            Curve offsetCurve1 = (PositiveOffsetcurve != null && PositiveOffsetcurve.Length > 0) ? PositiveOffsetcurve[0] : null;
                            Curve offsetCurve2 = (NegativetiveOffsetcurve != null && NegativetiveOffsetcurve.Length > 0) ? NegativetiveOffsetcurve[0] : null;

                            Curve chosenCurve;
                            // If both offsets fail, the loop keeps its original size. If only one
                            // succeeds, that one is used whichever side it lies on.
                            if (offsetCurve1 == null && offsetCurve2 == null)
                            {
                                chosenCurve = curve;  // 如果两条都没偏移成功，就保留原始曲线
                            }
                            else if (offsetCurve1 == null)
                            {
                                chosenCurve = offsetCurve2;
                            }
                            else if (offsetCurve2 == null)
                            {
                                chosenCurve = offsetCurve1;
                            }
                            else
                            {
                                // Both offsets succeeded, so their lengths decide the side.
                                double offsetCurveLength1 = offsetCurve1.GetLength();
                                double offsetCurveLength2 = offsetCurve2.GetLength();

                                // An outer loop takes the longer offset and an inner loop the
                                // shorter one, so holes shrink while the outline grows. Example:
                                // an outer square of side 10 with offset 0.1 gives lengths 40.8
                                // and 39.2, so the 40.8 curve (side 10.2) is chosen.
                                chosenCurve = isOuter
                                    ? (offsetCurveLength1 > offsetCurveLength2 ? offsetCurve1 : offsetCurve2)
                                    : (offsetCurveLength1 < offsetCurveLength2 ? offsetCurve1 : offsetCurve2);
                            }

                            offsetCurvesAll.Add(chosenCurve);
                        }
                    }

                    // The outer loop and the hole curves are passed together, so the planar Brep
                    // is rebuilt with its holes.
                    Brep[] createdBreps = Brep.CreatePlanarBreps(offsetCurvesAll, Tol());

                    // When no planar Brep can be made, the original Brep is kept, so each branch
                    // keeps the same count and order as the input.
                    offsetBreps.Add((createdBreps != null && createdBreps.Length > 0 ? createdBreps[0] : brep), path);
                }

            }
            return offsetBreps;
        }


        /// <summary>
        /// Makes one upright text label per Brep, placed at its area centroid and reading
        /// "firstPathIndex-position". The text matches the sublayer names that BakeObject creates.
        /// </summary>
        internal static DataTree<TextEntity> CreateVerticalLabels(DataTree<Brep> input)
        {
            DataTree<TextEntity> resultTree = new DataTree<TextEntity>();
            // A null tree gives an empty tree rather than an exception.
            if (input == null) return resultTree;
            foreach (GH_Path path in input.Paths)
            {
                List<Brep> breps = input.Branch(path);
                for (int i = 0; i < breps.Count; i++)
                {
                    Brep brep = breps[i];
                    // A null Brep gets no label, but i still advances, so later labels keep their
                    // true position in the branch.
                    if (brep == null) continue;
                    Point3d center;
                    // If area mass properties cannot be computed, the label falls back to the
                    // center of the bounding box.
                    var massProps = AreaMassProperties.Compute(brep);
                    if (massProps != null)
                        center = massProps.Centroid;
                    else
                        center = brep.GetBoundingBox(true).Center;
                    // Only the first path index is used; for example the Brep at position 3 in
                    // branch {2} is labeled "2-3".
                    string text = string.Format("{0}-{1}", path.Indices[0], i);
                    var textEnt = new TextEntity();
                    // X axis and Z axis as the plane axes make the text stand vertically in a
                    // plane parallel to world XZ, not lie flat on XY.
                    textEnt.Plane = new Plane(center, Vector3d.XAxis, Vector3d.ZAxis);
                    textEnt.PlainText = text;
                    // The height is in document units and is the same for every label.
                    textEnt.TextHeight = 5;
                    resultTree.Add(textEnt, path);
                }
            }
            return resultTree;
        }


        /// <summary>
        /// Merges any number of Brep trees, skipping null ones, and zooms every view to their
        /// combined bounding box.
        /// </summary>
        internal static void ZoomToBrep(params DataTree<Brep>[] inputs)
        {
            DataTree<Brep> mergedTree = new DataTree<Brep>();

            foreach (var tree in inputs)
            {
                if (tree != null)
                    mergedTree.MergeTree(tree);
            }

            // The box starts empty and each Union grows it to include another Brep's tight
            // bounding box.
            BoundingBox bbox = BoundingBox.Empty;
            foreach (GH_Path path in mergedTree.Paths)
            {
                foreach (Brep brep in mergedTree.Branch(path))
                {
                    if (brep != null)
                        bbox.Union(brep.GetBoundingBox(true));
                }
            }

            // With no non-null Breps the box stays empty and invalid, so the views are left
            // unchanged.
            if (!bbox.IsValid)
            {
                return;
            }

            // Every view of the active document is zoomed, not only the active one.
            foreach (RhinoView view in RhinoDoc.ActiveDoc.Views)
            {
                view.ActiveViewport.ZoomBoundingBox(bbox);
                view.Redraw();
            }
        }


        /// <summary>
        /// Adds each Brep to its own sublayer named "firstPathIndex-position", under layerName or
        /// under upperLayer::layerName. Existing layers are reused and missing ones are created.
        /// </summary>
        internal static void BakeObject(DataTree<Brep> input, string layerName, string upperLayer = null)
        {
            // A null or empty tree returns before any layer is created.
            if (input == null || input.DataCount == 0)
                return;

            var doc = RhinoDoc.ActiveDoc;

            string baseFullLayerName;
            int baseLayerIndex;

            // Without upperLayer, layerName is looked up as a full path, and a new top-level layer
            // is added if it is missing.
            if (string.IsNullOrEmpty(upperLayer))
            {
                baseFullLayerName = layerName;
                // FindByFullPath returns RhinoMath.UnsetIntIndex when no layer has this full path.
                baseLayerIndex = doc.Layers.FindByFullPath(baseFullLayerName, RhinoMath.UnsetIntIndex);
                if (baseLayerIndex == RhinoMath.UnsetIntIndex)
                {
                    var newLayer = new Rhino.DocObjects.Layer { Name = layerName };
                    baseLayerIndex = doc.Layers.Add(newLayer);
                }
            }
            else
            {
                // Ensure upper layer exists
                int upperLayerIndex = doc.Layers.FindByFullPath(upperLayer, RhinoMath.UnsetIntIndex);
                if (upperLayerIndex == RhinoMath.UnsetIntIndex)
                {
                    var newUpper = new Rhino.DocObjects.Layer { Name = upperLayer };
                    upperLayerIndex = doc.Layers.Add(newUpper);
                }

                // Ensure child layer exists
                baseFullLayerName = upperLayer + "::" + layerName;
                // The child is looked up by its full "upper::name" path, so a layer with the same
                // name under another parent does not match.
                baseLayerIndex = doc.Layers.FindByFullPath(baseFullLayerName, RhinoMath.UnsetIntIndex);
                if (baseLayerIndex == RhinoMath.UnsetIntIndex)
                {
                    var newChild = new Rhino.DocObjects.Layer
                    {
                        Name = layerName,
                        ParentLayerId = doc.Layers[upperLayerIndex].Id
                    };
                    baseLayerIndex = doc.Layers.Add(newChild);
                }
            }

            // Add Breps to a sublayer in the chosen base layer
            foreach (GH_Path path in input.Paths)
            {
                List<Brep> group = input.Branch(path);
                // Only the first path index goes into the sublayer name, the same scheme as
                // CreateVerticalLabels.
                int pathIndex = path.Indices[0];

                for (int i = 0; i < group.Count; i++)
                {
                    Brep brep = group[i];
                    // Null Breps are skipped but still take up a position number.
                    if (brep == null) continue;

                    string subLayerName = string.Format("{0}-{1}", pathIndex, i);
                    string fullSubLayerName = baseFullLayerName + "::" + subLayerName;

                    // An existing sublayer is reused, so baking the same tree again adds duplicate
                    // objects to the same layers.
                    int subLayerIndex = doc.Layers.FindByFullPath(fullSubLayerName, RhinoMath.UnsetIntIndex);
                    if (subLayerIndex == RhinoMath.UnsetIntIndex)
                    {
                        var subLayer = new Rhino.DocObjects.Layer
                        {
                            Name = subLayerName,
                            ParentLayerId = doc.Layers[baseLayerIndex].Id
                        };
                        subLayerIndex = doc.Layers.Add(subLayer);
                    }

                    // Only the layer is set; the other object attributes keep their defaults.
                    ObjectAttributes attributes = new ObjectAttributes
                    {
                        LayerIndex = subLayerIndex
                    };

                    doc.Objects.AddBrep(brep, attributes);
                }
            }

            // The views are redrawn once after all Breps are added.
            doc.Views.Redraw();
        }

        
        /// <summary>
        /// Collects every loop curve of every face, sorted by loop type into two trees that keep
        /// the input branch paths. The tuple returns outer loops first, then inner loops.
        /// </summary>
        internal static (DataTree<Curve> outs, DataTree<Curve> ins) Sort_InOrOut(DataTree<Brep> objectBreps)
        {
            DataTree<Curve> inputInnerLoops = new DataTree<Curve>();
            DataTree<Curve> inputOuterLoops = new DataTree<Curve>();

            foreach (GH_Path path in objectBreps.Paths)
            {
                var group = objectBreps.Branch(path);

                foreach (var brep in group)
                {
                    if (brep != null)
                    {
                        // Unlike OffsetFlatBreps, every face is read here, not only the first.
                        foreach (var face in brep.Faces)
                        {
                            foreach (var loop in face.Loops)
                            {
                                Curve crv = loop.To3dCurve();

                                if (crv != null)
                                {
                                    // Loops that are neither Outer nor Inner are dropped, as are
                                    // loops whose 3D curve is null.
                                    if (loop.LoopType == BrepLoopType.Outer)
                                    {
                                        inputOuterLoops.Add(crv, path);
                                    }
                                    else if (loop.LoopType == BrepLoopType.Inner)
                                    {
                                        inputInnerLoops.Add(crv, path);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return (inputOuterLoops, inputInnerLoops);
        }


        /// <summary>
        /// Adds every non-null curve to the child layer layerName_upper::layerName_lower, creating
        /// either layer if it is missing. The curves take their color from that layer.
        /// </summary>
        internal static void PaintCrv(
            DataTree<Curve> input,
            string layerName_upper,
            string layerName_lower,
            (int r,int g,int b) color)
        {
            var doc = RhinoDoc.ActiveDoc;

            // 1. 首先找有没有父层 layerName_upper
            int parentLayerIndex = doc.Layers.FindByFullPath(layerName_upper, RhinoMath.UnsetIntIndex);
            // A missing parent is created as a top-level layer with default properties.
            if (parentLayerIndex == RhinoMath.UnsetIntIndex)
            {
                // 如果parent不存在，就先新建一个
                var parentLayer = new Rhino.DocObjects.Layer { Name = layerName_upper };
                parentLayerIndex = doc.Layers.Add(parentLayer);
            }

            // 2. 对照拼出完整层名： "layerName_upper::layerName_lower"
            string fullLayerName = layerName_upper + "::" + layerName_lower;
            int childLayerIndex = doc.Layers.FindByFullPath(fullLayerName, RhinoMath.UnsetIntIndex);
            // The color is set only when the child layer is created. An existing child keeps its
            // current color, and the curves show that color because they use ColorFromLayer.
            if (childLayerIndex == RhinoMath.UnsetIntIndex)
            {
                // 2.2 让这个child 层是parent的子层
                var childLayer = new Rhino.DocObjects.Layer
                {
                    Name = layerName_lower,
                    ParentLayerId = doc.Layers[parentLayerIndex].Id,
                    // 在创建时就顺便设置颜色
                    Color = Color.FromArgb(color.r, color.g, color.b)
                };
                childLayerIndex = doc.Layers.Add(childLayer);
            }

            // 3 把所有曲线都加到 child 层上
            var attributes = new ObjectAttributes
            {
                LayerIndex = childLayerIndex,
                ColorSource = ObjectColorSource.ColorFromLayer
            };

            // An empty tree still creates the layers and redraws, but adds no objects.
            foreach (GH_Path path in input.Paths)
            {
                List<Curve> curveList = input.Branch(path);
                foreach (var crv in curveList)
                {
                    if (crv == null) continue;
                    doc.Objects.AddCurve(crv, attributes);
                }
            }

            doc.Views.Redraw();
        }


        /// <summary>
        /// Works the same way as PaintCrv, with the same layer lookup, creation and color rule, but
        /// adds TextEntity objects instead of curves.
        /// </summary>
        internal static void PaintText(
            DataTree<TextEntity> input,
            string layerName_upper,
            string layerName_lower,
            (int r, int g, int b) color)
        {
            var doc = RhinoDoc.ActiveDoc;

            // 1. 首先找有没有父层 layerName_upper
            int parentLayerIndex = doc.Layers.FindByFullPath(layerName_upper, RhinoMath.UnsetIntIndex);
            if (parentLayerIndex == RhinoMath.UnsetIntIndex)
            {
                // 如果parent不存在，就先新建一个
                var parentLayer = new Rhino.DocObjects.Layer { Name = layerName_upper };
                parentLayerIndex = doc.Layers.Add(parentLayer);
            }

            // 2. 对照拼出完整层名： "layerName_upper::layerName_lower"
            string fullLayerName = layerName_upper + "::" + layerName_lower;
            int childLayerIndex = doc.Layers.FindByFullPath(fullLayerName, RhinoMath.UnsetIntIndex);
            if (childLayerIndex == RhinoMath.UnsetIntIndex)
            {
                // 2.2 让这个child 层是parent的子层
                var childLayer = new Rhino.DocObjects.Layer
                {
                    Name = layerName_lower,
                    ParentLayerId = doc.Layers[parentLayerIndex].Id,
                    // 在创建时就顺便设置颜色
                    Color = Color.FromArgb(color.r, color.g, color.b)
                };
                childLayerIndex = doc.Layers.Add(childLayer);
            }

            // 3 把所有文字都加到 child 层上
            var attributes = new ObjectAttributes
            {
                LayerIndex = childLayerIndex,
                ColorSource = ObjectColorSource.ColorFromLayer
            };

            foreach (GH_Path path in input.Paths)
            {
                List<TextEntity> txtList = input.Branch(path);
                foreach (var txt in txtList)
                {
                    if (txt == null) continue;
                    // Each label keeps its own plane and height; only the layer and the color
                    // source come from the attributes.
                    doc.Objects.AddText(txt, attributes);
                }
            }

            doc.Views.Redraw();
        }



        /// <summary>
        /// Runs the full wall pipeline: outlines, split and cleaned curves, extruded and thickened
        /// wall surfaces, cut lines at corners, and flattened parts. Every stage works on trees
        /// from earlier stages, so steps must stay in this order.
        /// </summary>
        internal static (DataTree<Brep> wallFlat, DataTree<Brep> dividerLine, DataTree<Brep> junctionFlat, DataTree<Brep> wallDivider_Flat, DataTree<Brep> slotFlat, DataTree<Brep> wallSrf) ProcessWall(
            DataTree<Brep> inputTree,
            double material_length,
            double material_width,
            double material_thickness,
            double curve_distance,
            DataTree<BoundingBox> boundingBox,
            Action<int> reportProgress = null) // Optional action for progress reporting
        {
            // Null or empty input returns six nulls, so callers must check the results before use.
            if (inputTree == null || inputTree.DataCount == 0)
                return (null, null, null, null, null, null);

            // Surface to line;
            DataTree<Curve> outPut_Curve = BrepOutline(inputTree, false);

            // Inset surface
            DataTree<Brep> line_to_brep = LineToBrep(outPut_Curve);

            // Brep geometry to line
            DataTree<Curve> outPut_Shortest = BrepToLine(line_to_brep);

            // The callback is optional; the fixed values 10, 22, 42, 60, 78, 90 and 100 mark the
            // finished stages.
            if (reportProgress != null)
            {
                reportProgress(10);
            }

            // Spilit Curve to shorter lines
            DataTree<Curve> outPut_divideCrv = SpliteCurve(outPut_Shortest, line_to_brep);

            // Sperate Right and short Surface
            // 1. How to get right surface
            var outPut_right_divideSrv_Tuple = IsCurveSrf(line_to_brep, outPut_divideCrv);
            // output_Brep goes on to BrepToLine and DivideSrf. error_Brep, after UpperBranch,
            // feeds LineLookLikeCrv and CleanedCrv.
            DataTree<Brep> outPut_right_divideSrv_Brep = outPut_right_divideSrv_Tuple.output_Brep;
            DataTree<Brep> outPut_right_divideSrv = UpperBranch(outPut_right_divideSrv_Tuple.error_Brep);


            DataTree<Curve> outPut_sorted = BrepToLine(outPut_right_divideSrv_Brep);

            if (reportProgress != null)
            {
                reportProgress(22);
            }

            // The curves are split into two trees that CleanedCrv then filters together with the
            // surface tree.
            var outPut_LookLike_result = LineLookLikeCrv(outPut_right_divideSrv);
            DataTree<Curve> outPut_LookLikeLine = outPut_LookLike_result.outPut_LookLike;
            DataTree<Curve> outPut_NotLookLikeLine = outPut_LookLike_result.outPut_NotLookLike;

            //  How to clean enmpty list
            var outPut_Clean_result = CleanedCrv(outPut_right_divideSrv, outPut_LookLikeLine, outPut_NotLookLikeLine);

            // filteredOnlyCurve feeds the middle-line stage. filteredFourSquare is held until it
            // is merged into CleanLine further down.
            DataTree<Curve> outPut_CleanedLine = outPut_Clean_result.filteredOnlyCurve;
            DataTree<Curve> outPut_CleanedLine_low = outPut_Clean_result.filteredFourSquare;

            // get middle branch line
            DataTree<Curve> line_middle = MiddleCrv(outPut_CleanedLine);
            // line_middle_lower is used twice: for the extrusion just below and later by
            // DivideCrvConcaveConvex.
            DataTree<Curve> line_middle_lower = LowerBranch(line_middle);

            // Get surface



            DataTree<Surface> middel_surface = ExtrudeCrv(line_middle_lower, boundingBox);

            // extrusion top face
            DataTree<Curve> topFaceOutlines_1 = Border_1(middel_surface, inputTree);
            // Two outline sources, one from Border_1 and one from the VerticLine/IntersectVertic
            // pair, are combined by Border_2 into the bound lines that cut the surfaces.
            DataTree<Curve> topFaceOutlines_2 = IntersectVertic(VerticLine(middel_surface), inputTree);

            DataTree<Curve> top_bound_line = Border_2(topFaceOutlines_1, topFaceOutlines_2);

            DataTree<Brep> tempSrf = new DataTree<Brep>();

            // Each Surface becomes a Brep under the same path, so CutSurface gets the same branch
            // structure as the bound lines.
            foreach (GH_Path path in middel_surface.Paths)
            {
                foreach (Surface srf in middel_surface.Branch(path))
                {
                    tempSrf.Add(srf.ToBrep(), path);
                }
            }

            DataTree<Brep> outPut_CutSrf = CutSurface(tempSrf, top_bound_line);

            // Read from the inside out: SelectVaildSrf, DivideCrvConcaveConvex, UpperBranch,
            // ThickWall with material_thickness, Union, then LowerBranch. The Upper/Lower pair
            // wraps the thickening and union.
            DataTree<Brep> final_right_divideSrv = LowerBranch(
                Union(
                    ThickWall(
                        UpperBranch(
                            DivideCrvConcaveConvex(
                                SelectVaildSrf(outPut_CutSrf, top_bound_line),
                                line_middle_lower
                            )
                        ),
                        material_thickness
                    )
                )
            );

            // connect intersections, output curves and points
            DataTree<Curve> intersection_line = ConnectIntersection(final_right_divideSrv);

            // create slot of vertical and horizontal surface
            DataTree<Brep> joinery = LowerBranch(SplitByLines(UpperBranch(final_right_divideSrv), intersection_line));

            // seperate curve by direction
            var (outPut_OfX, outPut_OfY, outPut_OfZ) = SeperateCrv(outPut_sorted);

            // Only the finalLines item of each result is used.
            var middleXYZ_1 = Divide1Crv(outPut_OfX).finalLines;

            var middle = DivideMultiCrv(outPut_OfY, outPut_OfZ).finalLines;

            // The cut lines are applied to output_Brep from IsCurveSrf, not to the cut surfaces
            // above.
            var (allCutLines, spliteSrf) = DivideSrf(outPut_right_divideSrv_Brep, middleXYZ_1, middle);

            // Each piece tree has its own use: upperCrx2 goes to Surround_line, leftCrx2 to
            // SquareLine, and middleCrx2 to Divide_elseCrv and Splite_elsCrv.
            var (upperCrx2, leftCrx2, middleCrx2) = Piece(spliteSrf, allCutLines);

            // get square lines
            DataTree<Curve> squrareLine1 = SquareLine(leftCrx2, allCutLines);

            var (crvWithoutAddCutLine, equalCurves, midPoints, remain3) = Divide_elseCrv(middleCrx2, allCutLines);

            // The fourth item of this tuple is discarded.
            var (filteredSquareLines, crvWithCutLine, splitedLine, _) = Splite_elsCrv(middleCrx2, crvWithoutAddCutLine, allCutLines, equalCurves);

            // merge all lines;
            DataTree<Curve> allLine = new DataTree<Curve>();
            // The four line sets are merged before Touched_line, which also receives splitedLine,
            // equalCurves and midPoints.
            allLine.MergeTree(squrareLine1);
            allLine.MergeTree(filteredSquareLines);
            allLine.MergeTree(crvWithCutLine);
            allLine.MergeTree(remain3);

            // Only the third item of Touched_line's result is used.
            DataTree<Curve> test_line_Index = Touched_line(splitedLine, equalCurves, midPoints, allLine, allCutLines).Item3;

            DataTree<Curve> all_line_2 = new DataTree<Curve>();

            // The Touched_line curves and allLine are merged and then passed through DelDupCrv.
            all_line_2.MergeTree(test_line_Index);
            all_line_2.MergeTree(allLine);


            // Delect dup curve
            var dupRemovedLine = DelDupCrv(all_line_2);

            var surround_output_2 = Surround_line(upperCrx2, dupRemovedLine);

            // Counter for the bridge loop below.
            int try_iteration_time = 0;
            DataTree<Curve> final_bridgeCrv = new DataTree<Curve>();

            // The loop body runs at most 7 times: the post-increment check passes for counter
            // values 0 to 5. It stops early when ConnectLine returns null or nothing.
            // final_bridgeCrv is passed back in each round, so each call sees the bridges found so
            // far.
            do
            {
                // Forbidden line in middle of surface 
                DataTree<Curve> temp_outPutcornerLine_Index = ConnectLine(outPut_Curve, dupRemovedLine, surround_output_2, final_bridgeCrv);

                if (temp_outPutcornerLine_Index == null || temp_outPutcornerLine_Index.DataCount == 0) break;
                final_bridgeCrv.MergeTree(temp_outPutcornerLine_Index);
            }
            while (try_iteration_time++ <= 5);


            if (reportProgress != null)
            {
                reportProgress(42);
            }

            // FinalLine combines the deduplicated lines, the surround lines and the bridges, and
            // CleanCrv filters the result.
            DataTree<Curve> CleanLine = CleanCrv(
                FinalLine(dupRemovedLine, surround_output_2, final_bridgeCrv)
            );

            // The filteredFourSquare curves held from CleanedCrv are added here, after
            // LowerBranch.
            CleanLine.MergeTree(LowerBranch(outPut_CleanedLine_low));

            // This uses the same extrude and border pattern as middel_surface, now applied to the
            // final wall lines.
            DataTree<Surface> extrusion = ExtrudeCrv(CleanLine, boundingBox);

            // extrusion top face
            DataTree<Curve> extrusionOutlines_1 = Border_1(extrusion, inputTree);
            DataTree<Curve> extrusionOutlines_2 = IntersectVertic(VerticLine(extrusion), inputTree);

            DataTree<Brep> wallFace = WallSurface(
                Border_2(extrusionOutlines_1, extrusionOutlines_2)
            );

            // The same UpperBranch, ThickWall, Union, LowerBranch wrapper as above, now applied to
            // the wall faces.
            DataTree<Brep> wall_core = LowerBranch(Union(
                ThickWall(
                    UpperBranch(wallFace), material_thickness)
                )
            );
            


            // cone part

            var baseVerticPt = BaseVerticPt(extrusionOutlines_2, wallFace);

            // The cone Breps and their index tree go together into UnionOneByOne with the thick
            // wall.
            var (coneBrep, coneBrep_Index) = ConerBrep(baseVerticPt, wallFace, material_thickness);
            DataTree<Brep> connector_core = UnionOneByOne(wall_core, coneBrep, coneBrep_Index);

            if (reportProgress != null)
            {
                reportProgress(60);
            }

            //flatten------------------

            var curve_CLean = BrepOutline(connector_core, false);

            // The flatten stage starts from the outline of connector_core, not from the input
            // tree.
            var line_to_brep_CL = LineToBrep(curve_CLean);

            // The tuple items outerBoundary, innerBoundary and sortedBoundary are kept under the
            // names OfX_CL, OfY_CL and OfZ_CL.
            var surrand_brep_Tuple = SeperateCrv(curve_CLean);

            var outPut_OfX_CL = surrand_brep_Tuple.outerBoundary;
            var outPut_OfY_CL = surrand_brep_Tuple.innerBoundary;
            var outPut_OfZ_CL = surrand_brep_Tuple.sortedBoundary;

            // All concave and convex point;
            DataTree<Point3d> toalPoint = new DataTree<Point3d>();
            // Points come from Concave on the first two trees and Convex on the third; the
            // polylines below come from separate calls with the same inputs.
            toalPoint.MergeTree(Concave(outPut_OfX_CL).concavePoint);
            toalPoint.MergeTree(Concave(outPut_OfY_CL).concavePoint);
            toalPoint.MergeTree(Convex(outPut_OfZ_CL).convexPoint);

            DataTree<(Point3d point, int index, int num, Polyline polyline)> concavePolyline = new DataTree<(Point3d point, int index, int num, Polyline polyline)>();
            concavePolyline.MergeTree(Concave(outPut_OfX_CL).concavePolyline);
            concavePolyline.MergeTree(Concave(outPut_OfY_CL).concavePolyline);
            concavePolyline.MergeTree(Convex(outPut_OfZ_CL).convexPolyline);

            // Item1 to Item6 are right points, not45 points, obtuse points, not45 polylines, acute
            // polylines and obtuse polylines.
            var classify_toalPoint = IsRightAngle(concavePolyline);

            var rightPoints = classify_toalPoint.Item1;

            var not45Points = classify_toalPoint.Item2;
            var not45Polyline = classify_toalPoint.Item4;

            var acutePolyline = classify_toalPoint.Item5;

            var obtusePoints = classify_toalPoint.Item3;
            var obtusePolyline = classify_toalPoint.Item6;

            // perpendicular point and cutLine ------------------------
            var cutLineAndPoint_right = CutLines_right(not45Polyline, curve_CLean, line_to_brep_CL, rightPoints, material_thickness);
            // Only SortedCutCurve is kept from the right-angle cut result.
            var cutLineAngle = cutLineAndPoint_right.SortedCutCurve;

            // The first tree is passed with null as its second argument; the second tree is paired
            // with the third. The obtuse calls below use the same pairing.
            var temp_acute_result_1 = BaseCut_acute(outPut_OfX_CL, null, not45Points, acutePolyline);
            var temp_acute_result_2 = BaseCut_acute(outPut_OfY_CL, outPut_OfZ_CL, not45Points, acutePolyline);

            DataTree<(int index, Curve crv)> guideCrv_acute = new DataTree<(int index, Curve crv)>();
            guideCrv_acute.MergeTree(temp_acute_result_1.guideCrv);
            guideCrv_acute.MergeTree(temp_acute_result_2.guideCrv);

            var temp_obtuse_result_1 = BaseCut_obtuse(outPut_OfX_CL, null, obtusePoints, obtusePolyline);
            var temp_obtuse_result_2 = BaseCut_obtuse(outPut_OfY_CL, outPut_OfZ_CL, obtusePoints, obtusePolyline);

            // The acute guide tree comes from the guideCrv items, and the obtuse one from the
            // raw_cut items.
            DataTree<(int index, Curve crv)> guideCrv_obtuse = new DataTree<(int index, Curve crv)>();
            guideCrv_obtuse.MergeTree(temp_obtuse_result_1.raw_cut);
            guideCrv_obtuse.MergeTree(temp_obtuse_result_2.raw_cut);

            // Both the acute and obtuse cut steps receive not45Points.
            DataTree<Curve> cutLines_acute = CutLines_acute(acutePolyline, curve_CLean, line_to_brep_CL, not45Points, guideCrv_acute).acute_cut;
            DataTree<Curve> cutLines_obtuse = CutLines_obtuse(obtusePolyline, curve_CLean, line_to_brep_CL, not45Points, guideCrv_obtuse).obtuse_cut;

            // The right-angle cuts are filtered against the acute and obtuse cuts before all three
            // sets are merged.
            DataTree<Curve> pointCutCurve_right = CleanRightCut(rightPoints, cutLineAngle, cutLines_acute, cutLines_obtuse);

            DataTree<Curve> all_target_line = new DataTree<Curve>();
            all_target_line.MergeTree(pointCutCurve_right);
            all_target_line.MergeTree(cutLines_acute);
            all_target_line.MergeTree(cutLines_obtuse);
            // Duplicates are removed from the merged set of right, acute and obtuse cut lines.
            DataTree<Curve> target_line = DelDupCrv(all_target_line);

            if (reportProgress != null)
            {
                reportProgress(78);
            }

            // The flattened outline Breps are cut by the target lines, and IsElseBrep turns the
            // result into curves.
            DataTree<Curve> IsElseBrep_curve = IsElseBrep(CutSurface(line_to_brep_CL, target_line));

            // Parallel_cut and its index tree go separately into ReplaceDumpCrv and
            // FinalCut_beforeSquare.
            var tempCrv = ElseBrepCut(IsElseBrep_curve, target_line);

            var dupRemovedCrv = tempCrv.Parallel_cut;

            var dupIndex = tempCrv.Parallel_cut_idx;

            var replacedCrv = ReplaceDumpCrv(IsElseBrep_curve, dupRemovedCrv);

            var targetSquare = FinalCut_beforeSquare(target_line, replacedCrv, dupIndex);

            var checkTargetSquare = ReplaceSquareCut(targetSquare, line_to_brep_CL, material_thickness);

            // The square cuts and their ReplaceSquareCut results are merged into the full cut set.
            var fullTarget = new DataTree<Curve>();
            fullTarget.MergeTree(targetSquare);
            fullTarget.MergeTree(checkTargetSquare);

            // for illegal line
            DataTree<Curve> illegalCrv = UnvalidCrv(fullTarget, line_to_brep_CL, material_thickness);

            // Only the outputBrep item of this result is used; the cut runs on connector_core with
            // fullTarget and illegalCrv.
            var cut_flattenWall_result = Cut_flattenWall(connector_core, fullTarget, illegalCrv);

            var wallCapFlat = cut_flattenWall_result.outputBrep;

            if (reportProgress != null)
            {
                reportProgress(90);
            }




            // breps for type line;
            DataTree<Brep> wall_CrvWall = ExtrudeWideSrf_wall(
                    WideSrf(
                        ClosedOpenBrep(
                            CapBrep(wallCapFlat)), material_thickness
                    ).wide, material_thickness
                );

            // wall_CrvWall comes from CapBrep, then ClosedOpenBrep, then the wide item of WideSrf,
            // then ExtrudeWideSrf_wall. Its intersection curves split wall_CrvWall, and its weld
            // curves split joinery.
            var wall_joinery_intersection = ConnectIntersection_TwoTrees(wall_CrvWall, joinery);

            var type_divider = LowerBranch(SplitByLines_Flat(wall_CrvWall, wall_joinery_intersection.intersectionCurves));

            // brep surface
            DataTree<Brep> wall_lower_divider = LowerBranch(SplitByLines_Flat(joinery, wall_joinery_intersection.weldCurves));

            // do cut flatten
            var wallDivider_flattenCrv = WideSrf(wall_lower_divider, material_thickness).narrow;

            // divider just need lines;
            var type_divider_line = ExtrudeWideSrf_crv(wallDivider_flattenCrv, material_thickness);
            // The divider outputs come from the narrow item of WideSrf: its extrusion gives the
            // divider lines and its flattened surfaces give wallDivider_Flat.
            var divider_outline_tuple = FlattenBreps_crv(wallDivider_flattenCrv);
            var wallDivider_Flat = divider_outline_tuple.flattenedSrf;


            // wallbster

            var wall_handMade_slot = WideSrf(
                type_divider, material_thickness).narrow;

            // manully
            var type_wallBase = ExtrudeWideSrf_wall(wall_handMade_slot, material_thickness);
            // junctionFlat and type_wallBase both come from the narrow WideSrf item of
            // type_divider.
            var junctionFlat = FlattenBreps(wall_handMade_slot);

            if (reportProgress != null)
            {
                reportProgress(100);
            }

            // Tuple order: wallFlat is type_wallBase, dividerLine is type_divider_line,
            // junctionFlat is junctionFlat, wallDivider_Flat is wallDivider_Flat, slotFlat is
            // wall_handMade_slot, and wallSrf is wallDivider_flattenCrv.
            return (type_wallBase, type_divider_line, junctionFlat, wallDivider_Flat, wall_handMade_slot, wallDivider_flattenCrv);
        }    

    }
}
