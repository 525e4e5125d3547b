/*
 * Turns scaled terrain and optional building models into laser-cutting sheets and a 3D preview.
 * Terrain is joined and contoured into layers, split into pieces that fit the terrain sheet,
 * extruded for the 3D view and nested flat onto numbered sheets. Buildings go through one of two
 * branches picked by the mode string: "stacking" contours them into layers like the terrain, while
 * "assembly" builds wall rectangles with engrave and cut lines. Building sheets are shifted in y
 * so they sit beside the terrain sheets. Everything is first shown through one static preview
 * conduit; a payment check then gates baking into document layers, after which the preview is
 * cleared.
 */
using Grasshopper;
using Grasshopper.Kernel;
using CyneDor;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace melmevan
{
  /// <summary>
  /// Run holds the whole pipeline; the only state kept between calls is the payment handler, the
  /// payment flag and the static preview conduit.
  /// </summary>
  public class Terrain
  {
        // 静态预览图层引用
      static RedPreviewConduit _previewConduit;

      // 清除预览并触发重绘
      public static void ClearPreview()
      {
          // The null check makes repeated calls harmless: after the first call the field is null,
          // so later calls only redraw.
          if (_previewConduit != null)
          {
              // Drawing is switched off before the lists are emptied, and the field is nulled so
              // the next Run builds a fresh conduit.
              _previewConduit.Enabled = false;
              _previewConduit.BrepsToDraw?.Clear();
              _previewConduit.ColoredCurves?.Clear();
              _previewConduit.ColoredTexts?.Clear();
              _previewConduit = null;
          }

          // The redraw runs even when no conduit existed, and does nothing when no document is
          // active.
          Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
      }

        /// <summary>
        /// Per instance; it receives the count of 3D breps produced by Run.
        /// </summary>
        private SharedMethods.PaymentHandler _paymentHandler = new SharedMethods.PaymentHandler();

    /// <summary>
    /// True only while Run waits for verification; it goes back to false on success and stays true
    /// if verification fails and Run returns early.
    /// </summary>
    public bool PaymentRequired { get; private set; }

    /// <summary>
    /// In this method the cancellation token is used only while waiting for payment verification;
    /// progress moves from 10 to 100 as stages finish.
    /// </summary>
    public void Run(
          DataTree<Brep> terrainTree,
          DataTree<Brep> buildingsTree,
          double scale,
          double laser_tolerance,
          double terrain_material_length,
          double terrain_material_width,
          double terrain_material_thickness,
          double buildings_material_length,
          double buildings_material_width,
          double buildings_material_thickness,
          bool hasTerrain,
          bool hasBuildings,
          string mode,
          bool engraveBuilding,
          bool engraveTerrain,
          IProgress<int> progress = null,
          System.Threading.CancellationToken token = default)
      {
          progress?.Report(10);

          // Of the seventeen returned values only the scaled terrains, the scaled buildings, the
          // bounding box and the extrusion bounding boxes are kept; the eight nulls fill inputs
          // this pipeline does not use.
          var (terrains, buildingsTree_scaled, _, _, _, _, _,
                              _, _, _, bbox, _, extrudeBboxes, _, _, _, _) =
              SharedMethods.ScaleAndMove(
                  terrainTree, buildingsTree, null, null, null, null, null, null, null, null,
                  scale);


          progress?.Report(30);

          var bases = SharedMethods.JoinSurface(terrains);

          progress?.Report(35);

          var base_outer_loft = SharedMethods.OutLoft(bases, bbox, buildings_material_thickness);

          progress?.Report(40);

          // Each callback maps a sub-step's 0–100 progress into a slice of the overall bar, e.g.
          // pct 50 in the first gives 40 + 50*6/100 = 43; multiplying before dividing keeps
          // integer precision.
          var bases_overlay = SharedMethods.Contour_SpliteByBuildings(
              SharedMethods.Contour_Entire(bases, base_outer_loft, bbox, terrain_material_thickness, pct =>
                  progress?.Report(40 + pct * 6 / 100)),
              buildingsTree_scaled, pct => progress?.Report(46 + pct * 4 / 100));

          // A separate contour line set, used only to engrave terrain pieces.
          var bases_overlay_line = SharedMethods.Contour(bases, bbox,
                                                         terrain_material_thickness);

          // Pieces are split until each fits the terrain sheet length and width, reporting
          // progress from 50 to 58.
          var terrain_office = SharedMethods.SpliteUntilSizeIn(SharedMethods.UpperBranch(bases_overlay),
                                                               terrain_material_length, terrain_material_width,
                                                               pct => progress?.Report(50 + pct * 8 / 100));

          var terrain_rectangle_line = new DataTree<Curve>();

          // When engraving is off this stays an empty tree, so the later merge adds nothing.
          if (engraveTerrain)
          {
              // Contour lines are moved down one sheet thickness before being matched to pieces
              // lying at the same z.
              var bases_overlay_line_move = SharedMethods.MoveObject(
                                            bases_overlay_line, "z",
                                            -terrain_material_thickness);

              terrain_rectangle_line = SharedMethods.ProjectSameZcrv(
                                              terrain_office,
                                              bases_overlay_line_move);
          }

          progress?.Report(58);

          var building_rectangle_line = new DataTree<Curve>();

          // Building footprints are projected onto the terrain pieces only when building engraving
          // is on.
          if (engraveBuilding)
          {
              building_rectangle_line = SharedMethods.ProjectBuildings(
                                                      terrain_office,
                                                      buildingsTree_scaled);
          }

          progress?.Report(60);

          var terrain_extrude = SharedMethods.ExtrudeZ(terrain_office,
                                  terrain_material_thickness, true);

          var buildings_extrude = new DataTree<Brep>();
          var buildings_office   = new DataTree<Brep>();
          // These three stay null unless one of the building branches below fills them.
          DataTree<Curve>      office_rectangle_line2 = null;
          DataTree<TextEntity> office_index_text2     = null;
          DataTree<TextEntity> building_label_tree2   = null;
          // Offsets building sheets past the terrain sheets, e.g. a width of 600 gives a y shift
          // of 700.
          var yMove = terrain_material_width + 100;

          var extrudeBboxes_move = new DataTree<Curve>();

          progress?.Report(62);

          if (hasBuildings)
          {
              // The mode match is exact and case-sensitive; any other string leaves the building
              // outputs empty even when hasBuildings is true.
              if (mode == "stacking")
              {
                  var buildings_overlay = SharedMethods.Contour_building(
                                          buildingsTree_scaled,
                                          extrudeBboxes,
                                          buildings_material_thickness);

                  progress?.Report(65);

                  buildings_extrude = SharedMethods.ExtrudeZ(buildings_overlay,
                                          buildings_material_thickness, false);

                  // Of the five nesting results only the pieces, sheet outlines and index texts
                  // are used here.
                  var (offsetFlatBuildings_office, offsetFlatBuildings_line,
                       offsetFlatBuildings_text, _, _) =
                      SharedMethods.NestBreps(
                          SharedMethods.OffsetFlatBreps(
                              SharedMethods.FlattenBreps(buildings_overlay),
                              laser_tolerance),
                          null,
                          buildings_material_length,
                          buildings_material_width,
                          bbox);

                  // All three are moved by the same yMove so pieces, outlines and numbers stay
                  // aligned.
                  buildings_office        = SharedMethods.MoveObject(offsetFlatBuildings_office, "y", yMove);
                  office_rectangle_line2  = SharedMethods.MoveObject(offsetFlatBuildings_line,   "y", yMove);
                  office_index_text2      = SharedMethods.MoveObject(offsetFlatBuildings_text,    "y", yMove);

                  building_label_tree2    = SharedMethods.CreateSheetLabels(office_rectangle_line2, "Buildings", 50.0);

                  progress?.Report(69);
              }
              else if (mode == "assembly")
              {
                  // Gives the building overlay plus an outer shell, which are extruded and nested
                  // separately.
                  var (building_overlay, buildinbg_outer_outsolate) = SharedMethods.OffsetThickness(
                      buildingsTree_scaled, buildings_material_thickness);

                  progress?.Report(64);

                  // The shell extrusion is moved down by 500*scale, e.g. scale 0.002 moves it by
                  // -1.
                  var buildings_extrude_and_outsolate_Move_and_heighen =
                          SharedMethods.MoveObject(
                              SharedMethods.ExtrudeZ(
                                  buildinbg_outer_outsolate,
                                  buildings_material_thickness, true),
                              "z", (-500 * scale));

                  // One height drives the overlay extrusion, the wall rectangles and the wall
                  // engraving.
                  var building_bbox_height = SharedMethods.BoundingBoxHeight(extrudeBboxes);

                  var buildings_extrude_and_outlayer_to_max_height =
                          SharedMethods.ExtrudeHeight(
                              building_overlay,
                              building_bbox_height, true);

                  // Both extrusion sets are merged so the 3D preview and the bake show shells and
                  // walls together.
                  buildings_extrude = new DataTree<Brep>();
                  buildings_extrude.MergeTree(buildings_extrude_and_outsolate_Move_and_heighen);
                  buildings_extrude.MergeTree(buildings_extrude_and_outlayer_to_max_height);

                  var outsolatesurfaceAll_Crv   = SharedMethods.BrepToLine(buildinbg_outer_outsolate);
                  var outsolateAllCrvVertexDistance = SharedMethods.ExtractVertex(outsolatesurfaceAll_Crv);

                  // The returned tuple carries the wall rectangles, their frames and their
                  // heights, each used further down.
                  var wallRects = SharedMethods.BuildWallRects(
                                      outsolatesurfaceAll_Crv, building_bbox_height);

                  var wallRects_outlayer_to_max_height = wallRects.rect;
                  var buildings_flat                   = SharedMethods.FlattenBreps(buildinbg_outer_outsolate);

                  var (_, office_rect_line_tree,
                       office_rect_line_text_tree,
                       outlyHeighenPolysurface_office,
                       nested_planes) = SharedMethods.NestBuilding(
                           wallRects_outlayer_to_max_height,
                           wallRects.frame,
                           buildings_flat,
                           buildings_material_length,
                           buildings_material_width,
                           bbox);

                  progress?.Report(66);

                  // Nested wall pieces are offset by the laser tolerance before being moved onto
                  // the building sheet area.
                  var buildings_rect_line = SharedMethods.MoveObject(
                                                          SharedMethods.OffsetFlatBreps(
                                                              outlyHeighenPolysurface_office,
                                                              laser_tolerance),
                                                          "y", yMove);

                  // Splits the nested walls into lines to engrave and outlines to cut.
                  var (wallEngrave, wallCut) =
                      SharedMethods.BuildWallEngraveAndCut(
                          nested_planes,
                          wallRects.height,
                          outsolateAllCrvVertexDistance,
                          building_bbox_height,
                          laser_tolerance);

                  progress?.Report(69);

                  // buildings_office was created empty above, so it ends up with the wall cuts
                  // followed by the offset pieces.
                  buildings_office.MergeTree(
                      SharedMethods.MoveObject(wallCut, "y", yMove));

                  buildings_office.MergeTree(buildings_rect_line);

                  office_rectangle_line2 = SharedMethods.MoveObject(office_rect_line_tree, "y", yMove);
                  office_index_text2     = SharedMethods.MoveObject(office_rect_line_text_tree, "y", yMove);
                  building_label_tree2   = SharedMethods.CreateSheetLabels(office_rectangle_line2, "Buildings", 50.0);

                  // Wall engrave lines reuse this tree, so they are drawn and baked in blue with
                  // the other engrave curves.
                  extrudeBboxes_move = SharedMethods.MoveObject(wallEngrave, "y", yMove);
              }
          }
          progress?.Report(70);

          // Flat terrain pieces are nested onto terrain sheets; baseSheetMap links each piece to
          // its sheet for the bottom engraving step.
          var bases_office = SharedMethods.FlattenBreps(terrain_office);

          progress?.Report(73);

          var (base_outer_loft_and_bases_overlay_office,
               office_rectangle_line,
               terrain_office_text,
               _,
               baseSheetMap) = SharedMethods.NestBreps(
                   bases_office, null,
                   terrain_material_length,
                   terrain_material_width,
                   bbox);

          var base_label_tree       = SharedMethods.CreateSheetLabels(office_rectangle_line, "Terrain", 50.0);

          progress?.Report(78);

          // Terrain contour and building footprint engravings are combined so both are placed on
          // the sheets in one pass.
          var allTerrainRectangleLines = new DataTree<Curve>();
          allTerrainRectangleLines.MergeTree(terrain_rectangle_line);
          allTerrainRectangleLines.MergeTree(building_rectangle_line);

          var terrain_bottom = SharedMethods.Finalwall_bottom_terrain(
                                   terrain_office,
                                   base_outer_loft_and_bases_overlay_office,
                                   baseSheetMap,
                                   allTerrainRectangleLines);

          progress?.Report(82);

          var all_data_show_on_screen_3d = new DataTree<Brep>();
          all_data_show_on_screen_3d.MergeTree(terrain_extrude);
          all_data_show_on_screen_3d.MergeTree(buildings_extrude);

          // The charge is based only on 3D terrain and building extrusions, counted before any
          // labels are added.
          var paymentBrepCount = all_data_show_on_screen_3d.DataCount;

          var totalVertical_label_3d_tree = SharedMethods.CreateVerticalLabels(buildings_extrude);

          var all_data_show_on_screen_office = new DataTree<Brep>();
          all_data_show_on_screen_office.MergeTree(base_outer_loft_and_bases_overlay_office);
          all_data_show_on_screen_office.MergeTree(buildings_office);

          var great_rectangle_line = new DataTree<Curve>();
          great_rectangle_line.MergeTree(office_rectangle_line);
          great_rectangle_line.MergeTree(office_rectangle_line2);

          var all_rect_text = new DataTree<TextEntity>();
          all_rect_text.MergeTree(terrain_office_text);
          all_rect_text.MergeTree(base_label_tree);
          all_rect_text.MergeTree(office_index_text2);
          all_rect_text.MergeTree(building_label_tree2);
          all_rect_text.MergeTree(totalVertical_label_3d_tree);

          progress?.Report(85);

          // Splits the flat sheet geometry into outer loops (magenta) and inner loops (red).
          var (outerLoops, innerLoops) = SharedMethods.Sort_InOrOut(all_data_show_on_screen_office);

          SharedMethods.ZoomToBrep(terrain_extrude, buildings_extrude);

          // The earlier conduit is disabled before being replaced, so its geometry stops drawing.
          if (_previewConduit != null)
          {
              _previewConduit.Enabled = false;
              _previewConduit.BrepsToDraw.Clear();
          }

          _previewConduit = new RedPreviewConduit();

          foreach (var b in terrain_extrude.AllData())
              _previewConduit.BrepsToDraw.Add(b);

          foreach (var b in buildings_extrude.AllData())
              _previewConduit.BrepsToDraw.Add(b);

          // These colours match the RGB tuples passed to PaintCrv and PaintText below, so the
          // preview shows what gets baked.
          var colorMagenta = Color.FromArgb(255, 0, 255);
          var colorRed     = Color.FromArgb(255, 0, 0);
          var colorBlue    = Color.FromArgb(0, 0, 255);
          var colorBlack   = Color.FromArgb(0, 0, 0);

          foreach (var curve in outerLoops.AllData())
          {
              _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = curve, Color = colorMagenta });
          }

          foreach (var curve in innerLoops.AllData())
          {
              _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = curve, Color = colorRed });
          }

          foreach (var curve in terrain_bottom.AllData())
          {
              _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = curve, Color = colorBlue });
          }

          foreach (var curve in extrudeBboxes_move.AllData())
          {
              _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = curve, Color = colorBlue });
          }

          foreach (var curve in great_rectangle_line.AllData())
          {
              _previewConduit.ColoredCurves.Add(new ColoredCurve { Curve = curve, Color = colorBlack });
          }

          foreach (var text in all_rect_text.AllData())
          {
              _previewConduit.ColoredTexts.Add(new ColoredText { Text = text, Color = colorBlack });
          }

          _previewConduit.Enabled = true;
          Rhino.RhinoDoc.ActiveDoc.Views.Redraw();

          progress?.Report(90);

          // When Handle returns true, baking goes ahead at once; otherwise Run blocks on
          // verification and, if that fails, returns with the preview still visible and nothing
          // baked.
          if (!_paymentHandler.Handle(paymentBrepCount))
          {
              PaymentRequired = true;
              if (!_paymentHandler.WaitForVerification(token))
                  return;
              PaymentRequired = false;
          }

          // Baking runs only after the payment check passes.
          SharedMethods.BakeObject(terrain_extrude,
              "Terrain", "LaserCuttingDrawings_3D modeling");
          progress?.Report(93);

          SharedMethods.BakeObject(buildings_extrude,
              "Buildings", "LaserCuttingDrawings_3D modeling");
          progress?.Report(96);

          var folder = "LaserCuttingDrawings";
          // Terrain bottom lines and wall engrave lines share the EngraveCrv layer.
          SharedMethods.PaintCrv(outerLoops, folder, "OutterCrv",    (255, 0,   255));
          SharedMethods.PaintCrv(innerLoops,  folder, "InnerCrv",     (255, 0,   0));
          SharedMethods.PaintCrv(terrain_bottom, folder, "EngraveCrv", (0, 0,   255));
          SharedMethods.PaintCrv(extrudeBboxes_move, folder, "EngraveCrv", (0, 0,   255));
          SharedMethods.PaintCrv(great_rectangle_line, folder, "Rectangle", (0, 0,   0));
          SharedMethods.PaintText(all_rect_text, folder, "Text", (0, 0,  0));
          progress?.Report(99);

          // The preview is removed once the baked objects are in the document.
          ClearPreview();
        progress?.Report(100);
    }
  }
}
