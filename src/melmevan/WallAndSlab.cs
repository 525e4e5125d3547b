/*
 * Turns up to ten groups of Rhino Breps into flat laid-out cutting sheets, a colored viewport
 * preview, exported JSON strings and baked document objects: five wall groups, a window group,
 * three slab groups and a roof. Run first scales and moves every input tree with
 * SharedMethods.ScaleAndMove. It then processes each enabled group in a fixed order, shifting each
 * group's nested sheets further along Y so the layouts never overlap. The results are merged into
 * shared trees that feed a static RedPreviewConduit, and a payment check then gates the JSON
 * extraction, the background upload and the baking. The static conduit is shared by every instance
 * and is released by ClearPreview, which Run also calls as its last step.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using System;
using System.Drawing;
using Rhino.Geometry.Intersect;
using Newtonsoft.Json;
using CyneDor;
using Rhino.UI;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace melmevan
{
    /// <summary>
    /// Holds state for one run: bounding boxes produced by ScaleAndMove that later processing calls
    /// read back, plus a payment handler whose result drives PaymentRequired.
    /// </summary>
    public class WallAndSlab
    {
        /// <summary>
        /// Static so that the static ClearPreview can reach it. One conduit is therefore shared by
        /// all WallAndSlab instances, and a new Run replaces whatever an earlier run left drawing.
        /// </summary>
        private static RedPreviewConduit _previewConduit;
        /// <summary>
        /// Assigned by the ScaleAndMove call at the start of Run and passed unchanged to every
        /// NestBreps call in that run.
        /// </summary>
        private BoundingBox _globalBoundingbox;
        /// <summary>
        /// The per-group bounding boxes are also overwritten by ScaleAndMove. Each wall or window
        /// tree is handed to ProcessWall together with its own box from this set.
        /// </summary>
        private DataTree<BoundingBox> _boundingbox_wall_1 = new DataTree<BoundingBox>();
        private DataTree<BoundingBox> _boundingbox_wall_2 = new DataTree<BoundingBox>();
        private DataTree<BoundingBox> _boundingbox_wall_3 = new DataTree<BoundingBox>();
        private DataTree<BoundingBox> _boundingbox_wall_4 = new DataTree<BoundingBox>();
        private DataTree<BoundingBox> _boundingbox_wall_5 = new DataTree<BoundingBox>();
        private DataTree<BoundingBox> _boundingbox_window = new DataTree<BoundingBox>();
        /// <summary>
        /// Created once per instance, so repeated Run calls on the same object share its state.
        /// Handle and WaitForVerification are the only calls made on it here.
        /// </summary>
        private SharedMethods.PaymentHandler _paymentHandler = new SharedMethods.PaymentHandler();

        /// <summary>
        /// Stops and empties the shared preview. The conduit is disabled before its lists are
        /// cleared, and the field is nulled so the next Run builds a fresh conduit. The redraw runs
        /// even when no conduit exists; it is skipped only when there is no active document.
        /// </summary>
        public static void ClearPreview()
        {
            if (_previewConduit != null)
            {
                _previewConduit.Enabled = false;
                // The null-conditional clears let this run even if a list was never created. With
                // a conduit present but no lists, only Enabled and the field change.
                _previewConduit.BrepsToDraw?.Clear();
                _previewConduit.ColoredCurves?.Clear();
                _previewConduit.ColoredTexts?.Clear();
                _previewConduit = null;
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Set to true while Run waits for payment verification, and back to false once
        /// verification succeeds. If waiting fails or is cancelled, Run returns and the flag stays
        /// true.
        /// </summary>
        public bool PaymentRequired { get; private set; } = false;
        
        /// <summary>
        /// Runs the whole pipeline for one set of inputs. Each hasX flag decides whether its group
        /// is processed; a disabled group keeps null or empty trees and yields empty JSON strings.
        /// The token is checked between stages, and a cancelled run returns before baking. Progress
        /// climbs through 40, 45, 50 up to 75, then 78, 85, 95, 97 and 100, with sub-steps reported
        /// inside the wall and slab stages.
        /// </summary>
        public void Run(
            DataTree<Brep> wall_1_Tree,
            DataTree<Brep> wall_2_Tree,
            DataTree<Brep> wall_3_Tree,
            DataTree<Brep> wall_4_Tree,
            DataTree<Brep> wall_5_Tree,
            DataTree<Brep> window_Tree,
            DataTree<Brep> slab_1_Tree,
            DataTree<Brep> slab_2_Tree,
            DataTree<Brep> slab_3_Tree,
            DataTree<Brep> roofTree,
            double scale,
            double curve_distance,
            double laser_tolerance,
            double wall_1_material_length,
            double wall_1_material_width,
            double wall_1_material_thickness,
            double wall_2_material_length,
            double wall_2_material_width,
            double wall_2_material_thickness,
            double wall_3_material_length,
            double wall_3_material_width,
            double wall_3_material_thickness,
            double wall_4_material_length,
            double wall_4_material_width,
            double wall_4_material_thickness,
            double wall_5_material_length,
            double wall_5_material_width,
            double wall_5_material_thickness,
            double window_material_length,
            double window_material_width,
            double window_material_thickness,
            double slab_1_material_length,
            double slab_1_material_width,
            double slab_1_material_thickness,
            double slab_2_material_length,
            double slab_2_material_width,
            double slab_2_material_thickness,
            double slab_3_material_length,
            double slab_3_material_width,
            double slab_3_material_thickness,
            double roof_material_length,
            double roof_material_width,
            double roof_material_thickness,
            bool hasWall1,
            bool hasWall2,
            bool hasWall3,
            bool hasWall4,
            bool hasWall5,
            bool hasWindow,
            bool hasSlab1,
            bool hasSlab2,
            bool hasSlab3,
            bool hasRoof,
            string name_wall_1,
            string name_wall_2,
            string name_wall_3,
            string name_wall_4,
            string name_wall_5,
            string name_window,
            string name_slab_1,
            string name_slab_2,
            string name_slab_3,
            string name_roof,
            IProgress<int> progress = null,
            CancellationToken token = default,
            Action onPaymentVerified = null
            )
        {
            // ScaleAndMove returns a 17-element tuple, and these targets take its values by
            // position. Their order must match its output exactly, because the scaled trees and
            // all the bounding-box fields come from this one assignment.
            progress?.Report(40);
            (var wall_1Tree, var wall_2Tree, var wall_3Tree, var wall_4Tree, var wall_5Tree, var windowTree, var slab_1Tree, var slab_2Tree, var slab_3Tree, var new_roofTree, _globalBoundingbox, _boundingbox_wall_1, _boundingbox_wall_2, _boundingbox_wall_3, _boundingbox_wall_4, _boundingbox_wall_5, _boundingbox_window) = SharedMethods.ScaleAndMove(wall_1_Tree, wall_2_Tree, wall_3_Tree, wall_4_Tree, wall_5_Tree, window_Tree, slab_1_Tree, slab_2_Tree, slab_3_Tree, roofTree, scale);

            // A cancellation here returns before any preview, bake or upload, so this run leaves
            // the document unchanged.
            if (token.IsCancellationRequested) return;
            progress?.Report(45);
            // Every wall-group output starts as null, so the merges and extraction calls after the
            // if-block can receive it whether or not the group ran.
            DataTree<Brep> wall_1_panel = null;
            DataTree<Brep> wall_1_panel_in = null;
            DataTree<Brep> wall_1_panel_out = null;
            DataTree<Brep> wall_1_surface = null;
            DataTree<Brep> wall_1_surface_Top = null;
            DataTree<Brep> wall_1_surface_Bottom = null;
            DataTree<Brep> wall_1_sheet = null;
            DataTree<Brep> wall_1_panel_nest = null;
            DataTree<Curve> wall_1_crv = null;
            DataTree<TextEntity> wall_1_text_dwg = null;
            DataTree<TextEntity> wall_label_1 = null;
            // Starts as an empty tree rather than null, so lines_CrvTree later always merges a
            // real tree for this group.
            DataTree<Curve> wall_1_lines = new DataTree<Curve>();
            if (hasWall1)
            {
                (wall_1_surface_Top, wall_1_surface_Bottom, wall_1_panel_in, wall_1_panel_out, wall_1_surface, wall_1_panel) = SharedMethods.ProcessWall(wall_1Tree, wall_1_material_length, wall_1_material_width, wall_1_material_thickness, curve_distance, _boundingbox_wall_1, pct => progress?.Report(45 + pct * 4 / 100));
                // Both the inner and outer panel sets are offset by laser_tolerance before
                // nesting, so the nested shapes already carry that allowance.
                var wall_1_panel_in_Offset = SharedMethods.OffsetFlatBreps(wall_1_panel_in, laser_tolerance);
                var wall_1_panel_out_Offset = SharedMethods.OffsetFlatBreps(wall_1_panel_out, laser_tolerance);
                (wall_1_panel_nest, wall_1_crv, wall_1_text_dwg, wall_1_sheet, _) = SharedMethods.NestBreps(wall_1_panel_in_Offset, wall_1_panel_out_Offset, wall_1_material_length, wall_1_material_width, _globalBoundingbox);
                // Labels are built from the wall 1 sheet curves and the group's display name.
                wall_label_1 = SharedMethods.CreateSheetLabels(wall_1_crv, name_wall_1, 50);
                // DrawCurveLines works on the nested sheets, using the same curve_distance that
                // was passed to ProcessWall.
                wall_1_lines = SharedMethods.DrawCurveLines(wall_1_sheet, curve_distance);
            }

            if (token.IsCancellationRequested) return;
            progress?.Report(50);
            DataTree<Brep> wall_2_panel = null;
            DataTree<Brep> wall_2_panel_in = null;
            DataTree<Brep> wall_2_panel_out = null;
            DataTree<Brep> wall_2_surface = null;
            DataTree<Brep> wall_2_surface_Top = null;
            DataTree<Brep> wall_2_surface_Bottom = null;
            DataTree<Brep> wall_2_sheet = null;
            DataTree<Brep> wall_2_panel_nest = null;
            DataTree<Curve> wall_2_crv = null;
            DataTree<TextEntity> wall_2_text_dwg = null;
            DataTree<TextEntity> wall_label_2 = null;
            DataTree<Curve> wall_2_lines = new DataTree<Curve>();
            if (hasWall2)
            {
                (wall_2_surface_Top, wall_2_surface_Bottom, wall_2_panel_in, wall_2_panel_out, wall_2_surface, wall_2_panel) = SharedMethods.ProcessWall(wall_2Tree, wall_2_material_length, wall_2_material_width, wall_2_material_thickness, curve_distance, _boundingbox_wall_2, pct => progress?.Report(50 + pct * 4 / 100));
                var wall_2_panel_in_Offset = SharedMethods.OffsetFlatBreps(wall_2_panel_in, laser_tolerance);
                var wall_2_panel_out_Offset = SharedMethods.OffsetFlatBreps(wall_2_panel_out, laser_tolerance);
                // This offset places wall 2's layout past wall 1's sheet width plus a gap of 100.
                // With a wall 1 width of 600 the shift is 700; with wall 1 disabled it is just
                // 100.
                double wall_2_global_shift_y = (hasWall1 ? wall_1_material_width : 0) + 100;
                (wall_2_panel_nest, wall_2_crv, wall_2_text_dwg, wall_2_sheet, _) = SharedMethods.NestBreps(wall_2_panel_in_Offset, wall_2_panel_out_Offset, wall_2_material_length, wall_2_material_width, _globalBoundingbox);
                // Panels, sheets, outline curves and texts all move by the same amount, so they
                // stay aligned with one another.
                wall_2_panel_nest = SharedMethods.MoveObject(wall_2_panel_nest, "y", wall_2_global_shift_y);
                wall_2_sheet = SharedMethods.MoveObject(wall_2_sheet, "y", wall_2_global_shift_y);
                wall_2_crv = SharedMethods.MoveObject(wall_2_crv, "y", wall_2_global_shift_y);
                wall_2_text_dwg = SharedMethods.MoveObject(wall_2_text_dwg, "y", wall_2_global_shift_y);
                // Labels are created after the move, from the shifted curves, so they appear at
                // the final positions.
                wall_label_2 = SharedMethods.CreateSheetLabels(wall_2_crv, name_wall_2, 50);
                wall_2_lines = SharedMethods.DrawCurveLines(wall_2_sheet, curve_distance);
            }

            if (token.IsCancellationRequested) return;
            progress?.Report(55);
            DataTree<Brep> wall_3_panel = null;
            DataTree<Brep> wall_3_panel_in = null;
            DataTree<Brep> wall_3_panel_out = null;
            DataTree<Brep> wall_3_surface = null;
            DataTree<Brep> wall_3_surface_Top = null;
            DataTree<Brep> wall_3_surface_Bottom = null;
            DataTree<Brep> wall_3_sheet = null;
            DataTree<Brep> wall_3_panel_nest = null;
            DataTree<Curve> wall_3_crv = null;
            DataTree<TextEntity> wall_3_text_dwg = null;
            DataTree<TextEntity> wall_label_3 = null;
            DataTree<Curve> wall_3_lines = new DataTree<Curve>();
            if (hasWall3)
            {
                (wall_3_surface_Top, wall_3_surface_Bottom, wall_3_panel_in, wall_3_panel_out, wall_3_surface, wall_3_panel) = SharedMethods.ProcessWall(wall_3Tree, wall_3_material_length, wall_3_material_width, wall_3_material_thickness, curve_distance, _boundingbox_wall_3, pct => progress?.Report(55 + pct * 4 / 100));
                var wall_3_panel_in_Offset = SharedMethods.OffsetFlatBreps(wall_3_panel_in, laser_tolerance);
                var wall_3_panel_out_Offset = SharedMethods.OffsetFlatBreps(wall_3_panel_out, laser_tolerance);
                // Each later group adds every enabled earlier group's sheet width and another 100
                // of gap. With a wall 1 width of 600 and a wall 2 width of 450 this gives 600 +
                // 450 + 200 = 1250.
                double wall_3_global_shift_y = (hasWall1 ? wall_1_material_width : 0) + (hasWall2 ? wall_2_material_width : 0) + 200;
                (wall_3_panel_nest, wall_3_crv, wall_3_text_dwg, wall_3_sheet, _) = SharedMethods.NestBreps(wall_3_panel_in_Offset, wall_3_panel_out_Offset, wall_3_material_length, wall_3_material_width, _globalBoundingbox);
                wall_3_panel_nest = SharedMethods.MoveObject(wall_3_panel_nest, "y", wall_3_global_shift_y);
                wall_3_sheet = SharedMethods.MoveObject(wall_3_sheet, "y", wall_3_global_shift_y);
                wall_3_crv = SharedMethods.MoveObject(wall_3_crv, "y", wall_3_global_shift_y);
                wall_3_text_dwg = SharedMethods.MoveObject(wall_3_text_dwg, "y", wall_3_global_shift_y);
                wall_label_3 = SharedMethods.CreateSheetLabels(wall_3_crv, name_wall_3, 50);
                wall_3_lines = SharedMethods.DrawCurveLines(wall_3_sheet, curve_distance);
            }

            if (token.IsCancellationRequested) return;
            progress?.Report(60);
            DataTree<Brep> wall_4_panel = null;
            DataTree<Brep> wall_4_panel_in = null;
            DataTree<Brep> wall_4_panel_out = null;
            DataTree<Brep> wall_4_surface = null;
            DataTree<Brep> wall_4_surface_Top = null;
            DataTree<Brep> wall_4_surface_Bottom = null;
            DataTree<Brep> wall_4_sheet = null;
            DataTree<Brep> wall_4_panel_nest = null;
            DataTree<Curve> wall_4_crv = null;
            DataTree<TextEntity> wall_4_text_dwg = null;
            DataTree<TextEntity> wall_label_4 = null;
            DataTree<Curve> wall_4_lines = new DataTree<Curve>();
            if (hasWall4)
            {
                (wall_4_surface_Top, wall_4_surface_Bottom, wall_4_panel_in, wall_4_panel_out, wall_4_surface, wall_4_panel) = SharedMethods.ProcessWall(wall_4Tree, wall_4_material_length, wall_4_material_width, wall_4_material_thickness, curve_distance, _boundingbox_wall_4, pct => progress?.Report(60 + pct * 4 / 100));
                var wall_4_panel_in_Offset = SharedMethods.OffsetFlatBreps(wall_4_panel_in, laser_tolerance);
                var wall_4_panel_out_Offset = SharedMethods.OffsetFlatBreps(wall_4_panel_out, laser_tolerance);
                // The constant grows by 100 per stage, 300 here, even when earlier groups are
                // disabled. A disabled group therefore still leaves its 100 of gap, while its
                // width drops out.
                double wall_4_global_shift_y = (hasWall1 ? wall_1_material_width : 0) + (hasWall2 ? wall_2_material_width : 0) + (hasWall3 ? wall_3_material_width : 0) + 300;
                (wall_4_panel_nest, wall_4_crv, wall_4_text_dwg, wall_4_sheet, _) = SharedMethods.NestBreps(wall_4_panel_in_Offset, wall_4_panel_out_Offset, wall_4_material_length, wall_4_material_width, _globalBoundingbox);
                wall_4_panel_nest = SharedMethods.MoveObject(wall_4_panel_nest, "y", wall_4_global_shift_y);
                wall_4_sheet = SharedMethods.MoveObject(wall_4_sheet, "y", wall_4_global_shift_y);
                wall_4_crv = SharedMethods.MoveObject(wall_4_crv, "y", wall_4_global_shift_y);
                wall_4_text_dwg = SharedMethods.MoveObject(wall_4_text_dwg, "y", wall_4_global_shift_y);
                wall_label_4 = SharedMethods.CreateSheetLabels(wall_4_crv, name_wall_4, 50);
                wall_4_lines = SharedMethods.DrawCurveLines(wall_4_sheet, curve_distance);
            }

            if (token.IsCancellationRequested) return;
            progress?.Report(65);
            DataTree<Brep> wall_5_panel = null;
            DataTree<Brep> wall_5_panel_in = null;
            DataTree<Brep> wall_5_panel_out = null;
            DataTree<Brep> wall_5_surface = null;
            DataTree<Brep> wall_5_surface_Top = null;
            DataTree<Brep> wall_5_surface_Bottom = null;
            DataTree<Brep> wall_5_sheet = null;
            DataTree<Brep> wall_5_panel_nest = null;
            DataTree<Curve> wall_5_crv = null;
            DataTree<TextEntity> wall_5_text_dwg = null;
            DataTree<TextEntity> wall_label_5 = null;
            DataTree<Curve> wall_5_lines = new DataTree<Curve>();
            if (hasWall5)
            {
                (wall_5_surface_Top, wall_5_surface_Bottom, wall_5_panel_in, wall_5_panel_out, wall_5_surface, wall_5_panel) = SharedMethods.ProcessWall(wall_5Tree, wall_5_material_length, wall_5_material_width, wall_5_material_thickness, curve_distance, _boundingbox_wall_5, pct => progress?.Report(65 + pct * 4 / 100));
                var wall_5_panel_in_Offset = SharedMethods.OffsetFlatBreps(wall_5_panel_in, laser_tolerance);
                var wall_5_panel_out_Offset = SharedMethods.OffsetFlatBreps(wall_5_panel_out, laser_tolerance);
                // Same pattern at the fifth stage: up to four widths plus 400.
                double wall_5_global_shift_y = (hasWall1 ? wall_1_material_width : 0) + (hasWall2 ? wall_2_material_width : 0) + (hasWall3 ? wall_3_material_width : 0) + (hasWall4 ? wall_4_material_width : 0) + 400;
                (wall_5_panel_nest, wall_5_crv, wall_5_text_dwg, wall_5_sheet, _) = SharedMethods.NestBreps(wall_5_panel_in_Offset, wall_5_panel_out_Offset, wall_5_material_length, wall_5_material_width, _globalBoundingbox);
                wall_5_panel_nest = SharedMethods.MoveObject(wall_5_panel_nest, "y", wall_5_global_shift_y);
                wall_5_sheet = SharedMethods.MoveObject(wall_5_sheet, "y", wall_5_global_shift_y);
                wall_5_crv = SharedMethods.MoveObject(wall_5_crv, "y", wall_5_global_shift_y);
                wall_5_text_dwg = SharedMethods.MoveObject(wall_5_text_dwg, "y", wall_5_global_shift_y);
                wall_label_5 = SharedMethods.CreateSheetLabels(wall_5_crv, name_wall_5, 50);
                wall_5_lines = SharedMethods.DrawCurveLines(wall_5_sheet, curve_distance);
            }

            // Checked between groups. A cancel between two groups returns and discards every
            // result computed so far in this run.
            if (token.IsCancellationRequested) return;
            progress?.Report(70);
            DataTree<Brep> window_panel = null;
            DataTree<Brep> window_panel_in = null;
            DataTree<Brep> window_panel_out = null;
            DataTree<Brep> window_surface = null;
            DataTree<Brep> window_surface_Top = null;
            DataTree<Brep> window_surface_Bottom = null;
            DataTree<Brep> window_sheet = null;
            DataTree<Brep> window_panel_nest = null;
            DataTree<Curve> window_crv = null;
            DataTree<TextEntity> window_text_dwg = null;
            DataTree<TextEntity> window_label = null;
            DataTree<Curve> window_lines = new DataTree<Curve>();
            if (hasWindow)
            {
                (window_surface_Top, window_surface_Bottom, window_panel_in, window_panel_out, window_surface, window_panel) = SharedMethods.ProcessWall(windowTree, window_material_length, window_material_width, window_material_thickness, curve_distance, _boundingbox_window, pct => progress?.Report(70 + pct * 4 / 100));
                var window_panel_in_Offset = SharedMethods.OffsetFlatBreps(window_panel_in, laser_tolerance);
                var window_panel_out_Offset = SharedMethods.OffsetFlatBreps(window_panel_out, laser_tolerance);
                // The window layout sits past all enabled wall sheets plus 500.
                double window_global_shift_y = (hasWall1 ? wall_1_material_width : 0) + (hasWall2 ? wall_2_material_width : 0) + (hasWall3 ? wall_3_material_width : 0) + (hasWall4 ? wall_4_material_width : 0) + (hasWall5 ? wall_5_material_width : 0) + 500;
                (window_panel_nest, window_crv, window_text_dwg, window_sheet, _) = SharedMethods.NestBreps(window_panel_in_Offset, window_panel_out_Offset, window_material_length, window_material_width, _globalBoundingbox);
                window_panel_nest = SharedMethods.MoveObject(window_panel_nest, "y", window_global_shift_y);
                window_sheet = SharedMethods.MoveObject(window_sheet, "y", window_global_shift_y);
                window_crv = SharedMethods.MoveObject(window_crv, "y", window_global_shift_y);
                window_text_dwg = SharedMethods.MoveObject(window_text_dwg, "y", window_global_shift_y);
                window_label = SharedMethods.CreateSheetLabels(window_crv, name_window, 50);
                window_lines = SharedMethods.DrawCurveLines(window_sheet, curve_distance);
            }
            progress?.Report(75);
            // Combined width of every enabled wall and window sheet, with no gap constant. Each
            // slab and the roof add their own constant on top of this base.
            double wall_global_shift_y = (hasWall1 ? wall_1_material_width : 0) + (hasWall2 ? wall_2_material_width : 0) + (hasWall3 ? wall_3_material_width : 0) + (hasWall4 ? wall_4_material_width : 0) + (hasWall5 ? wall_5_material_width : 0) + (hasWindow ? window_material_width : 0);
            // Slab panel trees start empty rather than null, because panel_all later enumerates
            // them with AllData for the preview and passes them to ZoomToBrep.
            DataTree<Brep> slab_1_panel = new DataTree<Brep>();
            DataTree<Brep> slab_1_sheet = null;
            DataTree<Brep> panel_nest_slab_1 = null;
            DataTree<Curve> curve_slab_1 = null;
            DataTree<TextEntity> text_slab_1 = null;
            DataTree<TextEntity> label_slab_1 = null;
            // A single engraving-line tree collects the results of all three slabs, merged in slab
            // order.
            DataTree<Curve> lines_slab = new DataTree<Curve>();
            if (hasSlab1)
            {
                (slab_1_panel, slab_1_sheet, var slab_1_normal) = SharedMethods.ProcessSlab(slab_1Tree, slab_1_material_thickness, pct => progress?.Report(75 + pct / 100));
                // Every wall and window top and bottom surface tree is passed here, including null
                // ones from disabled groups. The result is used only by Finalwall_bottom_final
                // below.
                var slab_Bottom_trim = SharedMethods.Finalwall_bottom(slab_1_sheet, wall_1_surface_Top, wall_1_surface_Bottom, wall_2_surface_Top, wall_2_surface_Bottom, wall_3_surface_Top, wall_3_surface_Bottom, wall_4_surface_Top, wall_4_surface_Bottom, wall_5_surface_Top, wall_5_surface_Bottom, window_surface_Top, window_surface_Bottom);
                // Slab 1 sits past all wall and window sheets plus 600; for example, walls
                // totalling 1050 give a shift of 1650.
                double slab_1_global_shift_y = wall_global_shift_y + 600;
                (panel_nest_slab_1, curve_slab_1, text_slab_1, _, _) = SharedMethods.NestBreps(slab_1_normal, null, slab_1_material_length, slab_1_material_width, _globalBoundingbox);
                panel_nest_slab_1 = SharedMethods.MoveObject(panel_nest_slab_1, "y", slab_1_global_shift_y);
                curve_slab_1 = SharedMethods.MoveObject(curve_slab_1, "y", slab_1_global_shift_y);
                text_slab_1 = SharedMethods.MoveObject(text_slab_1, "y", slab_1_global_shift_y);
                label_slab_1 = SharedMethods.CreateSheetLabels(curve_slab_1, name_slab_1, 50);
                // Finalwall_bottom_final receives the nest before the tolerance offset, which
                // replaces it only afterward. The engraving lines therefore come from the unoffset
                // layout, while sheet_ALL gets the offset slab outlines.
                lines_slab.MergeTree(SharedMethods.Finalwall_bottom_final(slab_1_sheet, panel_nest_slab_1, text_slab_1, slab_Bottom_trim));
                panel_nest_slab_1 = SharedMethods.OffsetFlatBreps(panel_nest_slab_1, laser_tolerance); // overwrite with offset version
            }
            DataTree<Brep> slab_2_panel = new DataTree<Brep>();
            DataTree<Brep> slab_2_sheet = null;
            DataTree<Brep> panel_nest_slab_2 = null;
            DataTree<Curve> curve_slab_2 = null;
            DataTree<TextEntity> text_slab_2 = null;
            DataTree<TextEntity> label_slab_2 = null;
            if (hasSlab2)
            {
                (slab_2_panel, slab_2_sheet, var slab_2_normal) = SharedMethods.ProcessSlab(slab_2Tree, slab_2_material_thickness, pct => progress?.Report(76 + pct / 100));
                var slab_Bottom_trim = SharedMethods.Finalwall_bottom(slab_2_sheet, wall_1_surface_Top, wall_1_surface_Bottom, wall_2_surface_Top, wall_2_surface_Bottom, wall_3_surface_Top, wall_3_surface_Bottom, wall_4_surface_Top, wall_4_surface_Bottom, wall_5_surface_Top, wall_5_surface_Bottom, window_surface_Top, window_surface_Bottom);
                // Slab 2 adds slab 1's width when slab 1 is present, plus a constant of 700.
                double slab_2_global_shift_y = wall_global_shift_y + (hasSlab1 ? slab_1_material_width : 0) + 700;
                (panel_nest_slab_2, curve_slab_2, text_slab_2, _, _) = SharedMethods.NestBreps(slab_2_normal, null, slab_2_material_length, slab_2_material_width, _globalBoundingbox);
                panel_nest_slab_2 = SharedMethods.MoveObject(panel_nest_slab_2, "y", slab_2_global_shift_y);
                curve_slab_2 = SharedMethods.MoveObject(curve_slab_2, "y", slab_2_global_shift_y);
                text_slab_2 = SharedMethods.MoveObject(text_slab_2, "y", slab_2_global_shift_y);
                label_slab_2 = SharedMethods.CreateSheetLabels(curve_slab_2, name_slab_2, 50);
                lines_slab.MergeTree(SharedMethods.Finalwall_bottom_final(slab_2_sheet, panel_nest_slab_2, text_slab_2, slab_Bottom_trim));
                panel_nest_slab_2 = SharedMethods.OffsetFlatBreps(panel_nest_slab_2, laser_tolerance);
            }
            DataTree<Brep> slab_3_panel = new DataTree<Brep>();
            DataTree<Brep> slab_3_sheet = null;
            DataTree<Brep> panel_nest_slab_3 = null;
            DataTree<Curve> curve_slab_3 = null;
            DataTree<TextEntity> text_slab_3 = null;
            DataTree<TextEntity> label_slab_3 = null;
            if (hasSlab3)
            {
                (slab_3_panel, slab_3_sheet, var slab_3_normal) = SharedMethods.ProcessSlab(slab_3Tree, slab_3_material_thickness, pct => progress?.Report(77 + pct / 100));
                var slab_Bottom_trim = SharedMethods.Finalwall_bottom(slab_3_sheet, wall_1_surface_Top, wall_1_surface_Bottom, wall_2_surface_Top, wall_2_surface_Bottom, wall_3_surface_Top, wall_3_surface_Bottom, wall_4_surface_Top, wall_4_surface_Bottom, wall_5_surface_Top, wall_5_surface_Bottom, window_surface_Top, window_surface_Bottom);
                // Slab 3 adds both earlier slab widths when they are present, plus 800.
                double slab_3_global_shift_y = wall_global_shift_y + (hasSlab1 ? slab_1_material_width : 0) + (hasSlab2 ? slab_2_material_width : 0) + 800;
                (panel_nest_slab_3, curve_slab_3, text_slab_3, _, _) = SharedMethods.NestBreps(slab_3_normal, null, slab_3_material_length, slab_3_material_width, _globalBoundingbox);
                panel_nest_slab_3 = SharedMethods.MoveObject(panel_nest_slab_3, "y", slab_3_global_shift_y);
                curve_slab_3 = SharedMethods.MoveObject(curve_slab_3, "y", slab_3_global_shift_y);
                text_slab_3 = SharedMethods.MoveObject(text_slab_3, "y", slab_3_global_shift_y);
                label_slab_3 = SharedMethods.CreateSheetLabels(curve_slab_3, name_slab_3, 50);
                lines_slab.MergeTree(SharedMethods.Finalwall_bottom_final(slab_3_sheet, panel_nest_slab_3, text_slab_3, slab_Bottom_trim));
                panel_nest_slab_3 = SharedMethods.OffsetFlatBreps(panel_nest_slab_3, laser_tolerance);
            }

            // Final cancellation check between stages. Past this point only WaitForVerification
            // still observes the token.
            if (token.IsCancellationRequested) return;
            progress?.Report(78);
            // roof_panel starts empty because its AllData is enumerated for the preview regardless
            // of hasRoof, and a null tree would throw there.
            DataTree<Brep> roof_panel = new DataTree<Brep>();
            DataTree<Brep> roof_sheet = null;
            DataTree<Brep> panel_nest_roof = null;
            // Stays null when there is no roof, yet it is still merged into allDwgBreps below.
            DataTree<Brep> zTransformTree = null;
            DataTree<Curve> curve_roof = null;
            DataTree<TextEntity> text_roof = null;
            DataTree<TextEntity> label_roof = null;
            if (hasRoof)
            {
                DataTree<Brep> srfTree = new DataTree<Brep>();
                // The upper and lower results of AngleCalculation on the scaled roof tree are
                // merged into a single surface tree.
                srfTree.MergeTree(SharedMethods.AngleCalculation(new_roofTree).upper);
                srfTree.MergeTree(SharedMethods.AngleCalculation(new_roofTree).lower);
                // Uses the thickness of the first enabled slab, checked in the order 1, 2, 3; with
                // no slab enabled the offset is 0.
                double offset = (hasSlab1 ? slab_1_material_thickness : hasSlab2 ? slab_2_material_thickness : hasSlab3 ? slab_3_material_thickness : 0);
                // The top surface is offset, transformed by surface angle, and its notBentBrep
                // part is passed through LowerBranch and Vector_Z_transform. The resulting
                // zTransformTree is both extruded into the 3D roof panel and flattened for
                // nesting.
                var topSrf = SharedMethods.TopSurface(srfTree, offset);
                var transformResult = SharedMethods.OffsetLineBySrfAngle(topSrf, roof_material_thickness);
                var lowerResult = SharedMethods.LowerBranch(transformResult.notBentBrep);
                zTransformTree = SharedMethods.Vector_Z_transform(lowerResult);
                roof_panel = SharedMethods.ExtrudeSrf(zTransformTree, roof_material_thickness);
                DataTree<Brep> flatBrep = SharedMethods.FlattenBreps(zTransformTree);
                // The roof layout sits past every enabled wall, window and slab sheet width plus
                // 900.
                double roof_global_shift_y = (hasWall1 ? wall_1_material_width : 0) +
                                 (hasWall2 ? wall_2_material_width : 0) +
                                 (hasWall3 ? wall_3_material_width : 0) +
                                 (hasWall4 ? wall_4_material_width : 0) +
                                 (hasWall5 ? wall_5_material_width : 0) +
                                 (hasWindow ? window_material_width : 0) +
                                 (hasSlab1 ? slab_1_material_width : 0) +
                                 (hasSlab2 ? slab_2_material_width : 0) +
                                 (hasSlab3 ? slab_3_material_width : 0) +
                                 900;
                (panel_nest_roof, curve_roof, text_roof, _, _) = SharedMethods.NestBreps(flatBrep, null, roof_material_length, roof_material_width, _globalBoundingbox);
                panel_nest_roof = SharedMethods.MoveObject(panel_nest_roof, "y", roof_global_shift_y);
                curve_roof = SharedMethods.MoveObject(curve_roof, "y", roof_global_shift_y);
                text_roof = SharedMethods.MoveObject(text_roof, "y", roof_global_shift_y);
                label_roof = SharedMethods.CreateSheetLabels(curve_roof, name_roof, 50);
                // roof_sheet is the offset copy of the shifted nest. It, not panel_nest_roof, goes
                // into sheet_ALL and so into the cut loops.
                roof_sheet = SharedMethods.OffsetFlatBreps(panel_nest_roof, laser_tolerance);
            }
            // Collects the wall and window surfaces and panels, the slab sheets and the roof's
            // transformed breps. Its item count drives both the payment check and the upload.
            var allDwgBreps = new DataTree<Brep>();
            allDwgBreps.MergeTree(wall_1_surface);
            allDwgBreps.MergeTree(wall_1_panel);
            allDwgBreps.MergeTree(wall_2_surface);
            allDwgBreps.MergeTree(wall_2_panel);
            allDwgBreps.MergeTree(wall_3_surface);
            allDwgBreps.MergeTree(wall_3_panel);
            allDwgBreps.MergeTree(wall_4_surface);
            allDwgBreps.MergeTree(wall_4_panel);
            allDwgBreps.MergeTree(wall_5_surface);
            allDwgBreps.MergeTree(wall_5_panel);
            allDwgBreps.MergeTree(window_surface);
            allDwgBreps.MergeTree(window_panel);
            // Slab sheets are merged only when they have been set.
            if (slab_1_sheet != null)
                allDwgBreps.MergeTree(slab_1_sheet);
            if (slab_2_sheet != null)
                allDwgBreps.MergeTree(slab_2_sheet);
            if (slab_3_sheet != null)
                allDwgBreps.MergeTree(slab_3_sheet);
            allDwgBreps.MergeTree(zTransformTree);
            // DataCount counts items across all branches, so this is the total number of collected
            // breps and not the number of branches.
            int totalCount = allDwgBreps.DataCount;
            // The labels generated from the combined tree are appended to wall_texts, so they are
            // previewed and baked as text.
            var labels = SharedMethods.CreateVerticalLabels(allDwgBreps);
            progress?.Report(85);
            // Every nested layout and sheet from all groups, in group order. Sort_InOrOut splits
            // it into outer and inner loops for the two cut-curve layers.
            var sheet_ALL = new DataTree<Brep>();
            sheet_ALL.MergeTree(wall_1_panel_nest);
            sheet_ALL.MergeTree(wall_1_sheet);
            sheet_ALL.MergeTree(wall_2_panel_nest);
            sheet_ALL.MergeTree(wall_2_sheet);
            sheet_ALL.MergeTree(wall_3_panel_nest);
            sheet_ALL.MergeTree(wall_3_sheet);
            sheet_ALL.MergeTree(wall_4_panel_nest);
            sheet_ALL.MergeTree(wall_4_sheet);
            sheet_ALL.MergeTree(wall_5_panel_nest);
            sheet_ALL.MergeTree(wall_5_sheet);
            sheet_ALL.MergeTree(window_panel_nest);
            sheet_ALL.MergeTree(window_sheet);
            sheet_ALL.MergeTree(panel_nest_slab_1);
            sheet_ALL.MergeTree(panel_nest_slab_2);
            sheet_ALL.MergeTree(panel_nest_slab_3);
            sheet_ALL.MergeTree(roof_sheet);
            // Sheet outline curves from all groups, later drawn in black and baked under the name
            // "Rectangle".
            var wall_lines = new DataTree<Curve>();
            wall_lines.MergeTree(wall_1_crv);
            wall_lines.MergeTree(wall_2_crv);
            wall_lines.MergeTree(wall_3_crv);
            wall_lines.MergeTree(wall_4_crv);
            wall_lines.MergeTree(wall_5_crv);
            wall_lines.MergeTree(window_crv);
            wall_lines.MergeTree(curve_slab_1);
            wall_lines.MergeTree(curve_slab_2);
            wall_lines.MergeTree(curve_slab_3);
            wall_lines.MergeTree(curve_roof);
            // All text in one tree: nesting texts and sheet labels per group, then the vertical
            // labels.
            var wall_texts = new DataTree<TextEntity>();
            wall_texts.MergeTree(wall_1_text_dwg);
            wall_texts.MergeTree(wall_label_1);
            wall_texts.MergeTree(wall_2_text_dwg);
            wall_texts.MergeTree(wall_label_2);
            wall_texts.MergeTree(wall_3_text_dwg);
            wall_texts.MergeTree(wall_label_3);
            wall_texts.MergeTree(wall_4_text_dwg);
            wall_texts.MergeTree(wall_label_4);
            wall_texts.MergeTree(wall_5_text_dwg);
            wall_texts.MergeTree(wall_label_5);
            wall_texts.MergeTree(window_text_dwg);
            wall_texts.MergeTree(window_label);
            wall_texts.MergeTree(text_slab_1);
            wall_texts.MergeTree(label_slab_1);
            wall_texts.MergeTree(text_slab_2);
            wall_texts.MergeTree(label_slab_2);
            wall_texts.MergeTree(text_slab_3);
            wall_texts.MergeTree(label_slab_3);
            wall_texts.MergeTree(text_roof);
            wall_texts.MergeTree(label_roof);
            wall_texts.MergeTree(labels);
            // Top and bottom surfaces are kept in one tree per group, so each group can be baked
            // under its own display name.
            var midSurface_1 = new DataTree<Brep>();
            midSurface_1.MergeTree(wall_1_surface_Top);
            midSurface_1.MergeTree(wall_1_surface_Bottom);
            var midSurface_2 = new DataTree<Brep>();
            midSurface_2.MergeTree(wall_2_surface_Top);
            midSurface_2.MergeTree(wall_2_surface_Bottom);
            var midSurface_3 = new DataTree<Brep>();
            midSurface_3.MergeTree(wall_3_surface_Top);
            midSurface_3.MergeTree(wall_3_surface_Bottom);
            var midSurface_4 = new DataTree<Brep>();
            midSurface_4.MergeTree(wall_4_surface_Top);
            midSurface_4.MergeTree(wall_4_surface_Bottom);
            var midSurface_5 = new DataTree<Brep>();
            midSurface_5.MergeTree(wall_5_surface_Top);
            midSurface_5.MergeTree(wall_5_surface_Bottom);
            var midSurface_6 = new DataTree<Brep>();
            midSurface_6.MergeTree(window_surface_Top);
            midSurface_6.MergeTree(window_surface_Bottom);
            // Wall and window engraving lines. Slab lines stay in lines_slab but share the same
            // blue color and the same object name when baked.
            var lines_CrvTree = new DataTree<Curve>();
            lines_CrvTree.MergeTree(wall_1_lines);
            lines_CrvTree.MergeTree(wall_2_lines);
            lines_CrvTree.MergeTree(wall_3_lines);
            lines_CrvTree.MergeTree(wall_4_lines);
            lines_CrvTree.MergeTree(wall_5_lines);
            lines_CrvTree.MergeTree(window_lines);
            // Splits the cut sheets into outer and inner loops, which are previewed and baked with
            // different colors.
            var (outerLoops, innerLoops) = SharedMethods.Sort_InOrOut(sheet_ALL);
            var panel_all = new DataTree<Brep>();
            panel_all.MergeTree(slab_1_panel);
            panel_all.MergeTree(slab_2_panel);
            panel_all.MergeTree(slab_3_panel);

            // Zooms to the 3D geometry only; the flat sheet layouts are not included.
            SharedMethods.ZoomToBrep(midSurface_1, midSurface_2, midSurface_3,
                                     midSurface_4, midSurface_5, midSurface_6, panel_all, roof_panel);

            // Any previous conduit is disabled and emptied before it is replaced, so its old
            // geometry stops drawing.
            if (_previewConduit != null)
            {
                _previewConduit.Enabled = false;
                _previewConduit.BrepsToDraw.Clear();
            }
            // The new conduit draws every 3D brep: wall and window surfaces, slab panels and roof
            // panels.
            _previewConduit = new RedPreviewConduit();
            foreach (var b in midSurface_1.AllData())
                _previewConduit.BrepsToDraw.Add(b);
            foreach (var b in midSurface_2.AllData())
                _previewConduit.BrepsToDraw.Add(b);
            foreach (var b in midSurface_3.AllData())
                _previewConduit.BrepsToDraw.Add(b);
            foreach (var b in midSurface_4.AllData())
                _previewConduit.BrepsToDraw.Add(b);
            foreach (var b in midSurface_5.AllData())
                _previewConduit.BrepsToDraw.Add(b);
            foreach (var b in midSurface_6.AllData())
                _previewConduit.BrepsToDraw.Add(b);
            foreach (var b in panel_all.AllData())
                _previewConduit.BrepsToDraw.Add(b);
            foreach (var b in roof_panel.AllData())
                _previewConduit.BrepsToDraw.Add(b);
            // The preview colors match the RGB triples passed to PaintCrv and PaintText when
            // baking: magenta for outer loops, red for inner loops, blue for engraving lines, and
            // black for outlines and text.
            System.Drawing.Color magenta = System.Drawing.Color.FromArgb(255, 0, 255);
            System.Drawing.Color red = System.Drawing.Color.FromArgb(255, 0, 0);
            System.Drawing.Color blue = System.Drawing.Color.FromArgb(0, 0, 255);
            System.Drawing.Color black = System.Drawing.Color.FromArgb(0, 0, 0);
            foreach (var crv in outerLoops.AllData())
                _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = crv, Color = magenta });
            foreach (var crv in innerLoops.AllData())
                _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = crv, Color = red });
            foreach (var crv in lines_slab.AllData())
                _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = crv, Color = blue });
            foreach (var crv in lines_CrvTree.AllData())
                _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = crv, Color = blue });
            foreach (var crv in wall_lines.AllData())
                _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = crv, Color = black });
            foreach (var txt in wall_texts.AllData())
                _previewConduit.ColoredTexts.Add(new ColoredText { Text = txt, Color = black });
            // Enabled only after all lists are filled, then the active view is redrawn to show it.
            _previewConduit.Enabled = true;
            RhinoDoc.ActiveDoc.Views.Redraw();
            
            progress?.Report(95);

            // Handle decides from totalCount whether payment is needed. When it returns true, the
            // whole block is skipped.
            if (!_paymentHandler.Handle(totalCount))
            {
                PaymentRequired = true;
                // Blocks this call until verification succeeds or fails. On failure or
                // cancellation Run returns with the preview still enabled and nothing uploaded or
                // baked.
                if (!_paymentHandler.WaitForVerification(token))
                    return;
                PaymentRequired = false;
                onPaymentVerified?.Invoke();
            }

            // The upper branch of each group's surface tree feeds ExtractWall, and the upper
            // branch of its panel tree feeds ExtractCrvWall. Disabled groups get empty trees
            // instead.
            var midwall_result_1 = SharedMethods.UpperBranch(wall_1_surface);
            var midwall_result_2 = hasWall2 ? SharedMethods.UpperBranch(wall_2_surface) : new DataTree<Brep>();
            var midwall_result_3 = hasWall3 ? SharedMethods.UpperBranch(wall_3_surface) : new DataTree<Brep>();
            var midwall_result_4 = hasWall4 ? SharedMethods.UpperBranch(wall_4_surface) : new DataTree<Brep>();
            var midwall_result_5 = hasWall5 ? SharedMethods.UpperBranch(wall_5_surface) : new DataTree<Brep>();
            var midwall_result_6 = hasWindow ? SharedMethods.UpperBranch(window_surface) : new DataTree<Brep>();
            var wall1_midsrf = SharedMethods.UpperBranch(wall_1_panel);
            var wall2_midsrf = hasWall2 ? SharedMethods.UpperBranch(wall_2_panel) : new DataTree<Brep>();
            var wall3_midsrf = hasWall3 ? SharedMethods.UpperBranch(wall_3_panel) : new DataTree<Brep>();
            var wall4_midsrf = hasWall4 ? SharedMethods.UpperBranch(wall_4_panel) : new DataTree<Brep>();
            var wall5_midsrf = hasWall5 ? SharedMethods.UpperBranch(wall_5_panel) : new DataTree<Brep>();
            var window_midsrf = hasWindow ? SharedMethods.UpperBranch(window_panel) : new DataTree<Brep>();
            // ExtractWall returns a surface and curve string pair per group. Disabled groups get
            // empty strings, so Upload always receives every argument.
            var (wall1srfJson, wall1crvJson) = SharedMethods.SurfaceDataExtractor.ExtractWall(midwall_result_1);
            string wall2srfJson, wall2crvJson;
            if (!hasWall2) { wall2srfJson = ""; wall2crvJson = ""; }
            else (wall2srfJson, wall2crvJson) = SharedMethods.SurfaceDataExtractor.ExtractWall(midwall_result_2);
            string wall3srfJson, wall3crvJson;
            if (!hasWall3) { wall3srfJson = ""; wall3crvJson = ""; }
            else (wall3srfJson, wall3crvJson) = SharedMethods.SurfaceDataExtractor.ExtractWall(midwall_result_3);
            string wall4srfJson, wall4crvJson;
            if (!hasWall4) { wall4srfJson = ""; wall4crvJson = ""; }
            else (wall4srfJson, wall4crvJson) = SharedMethods.SurfaceDataExtractor.ExtractWall(midwall_result_4);
            string wall5srfJson, wall5crvJson;
            if (!hasWall5) { wall5srfJson = ""; wall5crvJson = ""; }
            else (wall5srfJson, wall5crvJson) = SharedMethods.SurfaceDataExtractor.ExtractWall(midwall_result_5);
            string windowSrfJson, windowCrvJson;
            if (!hasWindow) { windowSrfJson = ""; windowCrvJson = ""; }
            else (windowSrfJson, windowCrvJson) = SharedMethods.SurfaceDataExtractor.ExtractWall(midwall_result_6);
            // ExtractCrvWall returns three strings per group: surface, curve and height.
            var (wall1Srf_crv_Json, wall1Crv_crv_Json, wall1Height_Json) = SharedMethods.SurfaceDataExtractor.ExtractCrvWall(wall1_midsrf);
            string wall2Srf_crv_Json, wall2Crv_crv_Json, wall2Height_Json;
            if (!hasWall2) { wall2Srf_crv_Json = ""; wall2Crv_crv_Json = ""; wall2Height_Json = ""; }
            else (wall2Srf_crv_Json, wall2Crv_crv_Json, wall2Height_Json) = SharedMethods.SurfaceDataExtractor.ExtractCrvWall(wall2_midsrf);
            string wall3Srf_crv_Json, wall3Crv_crv_Json, wall3Height_Json;
            if (!hasWall3) { wall3Srf_crv_Json = ""; wall3Crv_crv_Json = ""; wall3Height_Json = ""; }
            else (wall3Srf_crv_Json, wall3Crv_crv_Json, wall3Height_Json) = SharedMethods.SurfaceDataExtractor.ExtractCrvWall(wall3_midsrf);
            string wall4Srf_crv_Json, wall4Crv_crv_Json, wall4Height_Json;
            if (!hasWall4) { wall4Srf_crv_Json = ""; wall4Crv_crv_Json = ""; wall4Height_Json = ""; }
            else (wall4Srf_crv_Json, wall4Crv_crv_Json, wall4Height_Json) = SharedMethods.SurfaceDataExtractor.ExtractCrvWall(wall4_midsrf);
            string wall5Srf_crv_Json, wall5Crv_crv_Json, wall5Height_Json;
            if (!hasWall5) { wall5Srf_crv_Json = ""; wall5Crv_crv_Json = ""; wall5Height_Json = ""; }
            else (wall5Srf_crv_Json, wall5Crv_crv_Json, wall5Height_Json) = SharedMethods.SurfaceDataExtractor.ExtractCrvWall(wall5_midsrf);
            string windowSrf_crv_Json, windowCrv_crv_Json, windowHeight_Json;
            if (!hasWindow) { windowSrf_crv_Json = ""; windowCrv_crv_Json = ""; windowHeight_Json = ""; }
            else (windowSrf_crv_Json, windowCrv_crv_Json, windowHeight_Json) = SharedMethods.SurfaceDataExtractor.ExtractCrvWall(window_midsrf);
            // Slab JSON comes from the ProcessSlab sheet trees. Roof JSON comes from
            // zTransformTree, the same breps that were extruded into the roof panel.
            string slab1Json = hasSlab1 ? SharedMethods.SurfaceDataExtractor.ExtractSlab(slab_1_sheet) : "";
            string slab2Json = hasSlab2 ? SharedMethods.SurfaceDataExtractor.ExtractSlab(slab_2_sheet) : "";
            string slab3Json = hasSlab3 ? SharedMethods.SurfaceDataExtractor.ExtractSlab(slab_3_sheet) : "";
            string roofJson = hasRoof ? SharedMethods.SurfaceDataExtractor.ExtractRoof(zTransformTree) : "";
            // Run uploads fully in background — does not block UI
            Task.Run(async () => await SharedMethods.SupabaseUploader.Upload(
    wall1srfJson, wall1crvJson, wall1Srf_crv_Json, wall1Crv_crv_Json, wall1Height_Json,
    wall2srfJson, wall2crvJson, wall2Srf_crv_Json, wall2Crv_crv_Json, wall2Height_Json,
    wall3srfJson, wall3crvJson, wall3Srf_crv_Json, wall3Crv_crv_Json, wall3Height_Json,
    wall4srfJson, wall4crvJson, wall4Srf_crv_Json, wall4Crv_crv_Json, wall4Height_Json,
    wall5srfJson, wall5crvJson, wall5Srf_crv_Json, wall5Crv_crv_Json, wall5Height_Json,
    windowSrfJson, windowCrvJson, windowSrf_crv_Json, windowCrv_crv_Json, windowHeight_Json,
    slab1Json, slab2Json, slab3Json, roofJson,
    wall_1_material_thickness, wall_2_material_thickness, wall_3_material_thickness,
    wall_4_material_thickness, wall_5_material_thickness, window_material_thickness,
    slab_1_material_thickness, slab_2_material_thickness, slab_3_material_thickness,
    roof_material_thickness, scale, totalCount));
            
            // The upload task is started but not awaited. Baking proceeds at once regardless of
            // whether the upload finishes, and an exception inside the task does not surface in
            // Run.
            progress?.Report(97);
            // The 3D objects are baked to this layer, each group under its own display name.
            const string layerName1 = "LaserCuttingDrawings_3D modeling";
            SharedMethods.BakeObject(midSurface_1, name_wall_1, layerName1);
            SharedMethods.BakeObject(midSurface_2, name_wall_2, layerName1);
            SharedMethods.BakeObject(midSurface_3, name_wall_3, layerName1);
            SharedMethods.BakeObject(midSurface_4, name_wall_4, layerName1);
            SharedMethods.BakeObject(midSurface_5, name_wall_5, layerName1);
            SharedMethods.BakeObject(midSurface_6, name_window, layerName1);
            SharedMethods.BakeObject(slab_1_panel, name_slab_1, layerName1);
            SharedMethods.BakeObject(slab_2_panel, name_slab_2, layerName1);
            SharedMethods.BakeObject(slab_3_panel, name_slab_3, layerName1);
            SharedMethods.BakeObject(roof_panel, name_roof, layerName1);
            // The flat cutting drawings go to a separate layer, with object names and colors
            // matching the preview.
            const string layerName2 = "LaserCuttingDrawings";
            SharedMethods.PaintCrv(outerLoops, layerName2, "OutterCrv", (255, 0, 255));
            SharedMethods.PaintCrv(innerLoops, layerName2, "InnerCrv", (255, 0, 0));
            SharedMethods.PaintCrv(lines_slab, layerName2, "EngraveCrv", (0, 0, 255));
            // Slab and wall engraving lines are baked under the same name and color, so they form
            // one engraving set.
            SharedMethods.PaintCrv(lines_CrvTree, layerName2, "EngraveCrv", (0, 0, 255));
            SharedMethods.PaintCrv(wall_lines, layerName2, "Rectangle", (0, 0, 0));
            SharedMethods.PaintText(wall_texts, layerName2, "Text", (0, 0, 0));
            // The temporary preview is cleared after baking, because the baked objects now show
            // the same geometry.
            ClearPreview();
            progress?.Report(100);
            
        }
    }
}
