/*
 * Trims flat pieces along their shared edges and then nests them onto rectangular sheets with
 * labels. OffsetLineBySrfAngle finds pieces in each branch that share an edge. For each shared
 * edge it offsets a line by a distance taken from the thickness and the angle between the two
 * faces, then cuts the piece back to that line. NestBreps packs pieces by their XY bounding boxes:
 * BL_Place handles pieces that may turn 90°, and BL_Place_NoRotate handles the rest on sheets
 * numbered after them, both through GetCandidatePositions and HasOverlap. NestBreps then moves
 * copies onto sheet outlines laid in a row above a global box, and ConvertToGH_Wrapper and
 * CreateSheetLabels prepare the resulting text for output.
 */
using Grasshopper;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        // --------------------------------------------------------
        internal static (DataTree<Brep> bentBrep, DataTree<Curve> connectingCrv, DataTree<Curve> connectingCrvOffset, DataTree<Brep> notBentBrep) OffsetLineBySrfAngle(DataTree<Brep> input, double thickness)
        {
            // Starts with the pieces that have no edge partner and, at the end, also receives the
            // trimmed bent pieces.
            DataTree<Brep> notBentBrep = new();
            // bentBrep and connectingCrv share paths and order: under {p;i}, item k of each is a
            // neighbor of piece i and the edge it shares with piece i, so the two lists line up by
            // index.
            DataTree<Brep> bentBrep = new();
            DataTree<Curve> connectingCrv = new();

            // Step 1: Identify bent vs non-bent pieces
            foreach (GH_Path path in input.Paths)
            {
                List<Brep> breps = input.Branch(path);
                // Every ordered pair is tested, so an edge shared by pieces 2 and 5 is recorded
                // twice: neighbor 5 under {p;2} and neighbor 2 under {p;5}.
                for (int i = 0; i < breps.Count; i++)
                {
                    for (int j = 0; j < breps.Count; j++)
                    {
                        if (i == j) continue;

                        Brep b1 = breps[i];
                        Brep b2 = breps[j];

                        Curve intersectionCrv = null;
                        // Edges count as shared when both endpoints coincide within Tol(), in the
                        // same or the reversed direction; only endpoints are compared, and the
                        // first matching edge found is kept.
                        foreach (BrepEdge e1 in b1.Edges)
                        {
                            foreach (BrepEdge e2 in b2.Edges)
                            {
                                Point3d e1Start = e1.PointAtStart;
                                Point3d e1End = e1.PointAtEnd;
                                Point3d e2Start = e2.PointAtStart;
                                Point3d e2End = e2.PointAtEnd;

                                bool match = (e1Start.DistanceTo(e2Start) < Tol() && e1End.DistanceTo(e2End) < Tol()) ||
                                             (e1Start.DistanceTo(e2End) < Tol() && e1End.DistanceTo(e2Start) < Tol());
                                if (match)
                                {
                                    // The copy comes from b1's edge, so the stored curve belongs
                                    // to piece i, the piece that will later be cut.
                                    intersectionCrv = e1.DuplicateCurve();
                                    break;
                                }
                            }
                            // Leaves the outer edge loop as soon as a match is found, so at most
                            // one edge is recorded per pair.
                            if (intersectionCrv != null) break;
                        }

                        if (intersectionCrv != null)
                        {
                            // The branch path extended by i identifies piece i; its neighbors
                            // collect here.
                            GH_Path newPath = new GH_Path(path).AppendElement(i);
                            bentBrep.Add(b2, newPath);
                            connectingCrv.Add(intersectionCrv, newPath);
                        }
                    }
                }
            }

            // Non-bent pieces
            foreach (GH_Path path in input.Paths)
            {
                List<Brep> breps = input.Branch(path);
                for (int i = 0; i < breps.Count; i++)
                {
                    GH_Path newPath = new GH_Path(path).AppendElement(i);
                    // A piece counts as not bent only when no neighbor was recorded at its
                    // extended path, so the two trees use disjoint paths and can be merged later
                    // without mixing branches.
                    if (!bentBrep.PathExists(newPath))
                        notBentBrep.Add(breps[i], newPath);
                }
            }

            // Step 2: Angle detection
            DataTree<GH_Number> angleBetweenList = new();
            // One offset distance per neighbor, filled in the same path and order as
            // connectingCrv; Step 3 relies on this to pair dists[i] with crvs[i].
            DataTree<GH_Number> distanceFromMatingSurface = new();

            foreach (GH_Path path in bentBrep.Paths)
            {
                List<Brep> breps = bentBrep.Branch(path);
                // The last path index is the piece index, and dropping it recovers the input
                // branch that holds piece i.
                int brepIndex = path.Indices[path.Indices.Length - 1];
                GH_Path originalPath = new GH_Path(path.Indices.Take(path.Indices.Length - 1).ToArray());
                // Only the first face of each brep is used for the normal.
                BrepFace face1 = input.Branch(originalPath)[brepIndex].Faces[0];

                // The normal is sampled at the face point nearest the center of its bounding box.
                face1.ClosestPoint(face1.GetBoundingBox(false).Center, out double u1, out double v1);
                Vector3d n1 = face1.NormalAt(u1, v1);
                n1.Unitize();

                foreach (Brep b in breps)
                {
                    BrepFace face2 = b.Faces[0];
                    face2.ClosestPoint(face2.GetBoundingBox(false).Center, out double u2, out double v2);
                    Vector3d n2 = face2.NormalAt(u2, v2);
                    n2.Unitize();

                    // VectorAngle returns 0 to π, so angle is the angle between the faces. Normals
                    // at 90° give angle π/2 and offsetDist = thickness / tan(π/4) = thickness;
                    // normals 120° apart give angle 60° and thickness / tan(30°) ≈ 1.73 ×
                    // thickness; coplanar faces give angle π and a distance near zero.
                    double angle = Math.PI - Vector3d.VectorAngle(n1, n2);
                    double offsetDist = thickness / Math.Tan(angle / 2);

                    angleBetweenList.Add(new GH_Number(angle), path);
                    distanceFromMatingSurface.Add(new GH_Number(offsetDist), path);
                }
            }

            // Step 3–4: Build and extend offset lines
            DataTree<Curve> finalCrvs = new();
            DataTree<Brep> bentBrep2 = new();

            foreach (GH_Path path in connectingCrv.Paths)
            {
                // dists has one entry per curve in the same order, because both trees were filled
                // neighbor by neighbor in the same loop order.
                List<Curve> crvs = connectingCrv.Branch(path);
                List<GH_Number> dists = distanceFromMatingSurface.Branch(path);

                int brepIndex = path.Indices[path.Indices.Length - 1];
                GH_Path originalPath = new GH_Path(path.Indices.Take(path.Indices.Length - 1).ToArray());
                Brep b1 = input.Branch(originalPath)[brepIndex];
                BrepFace face = b1.Faces[0];

                // bentBrep2 holds piece i itself, once per path, unlike bentBrep, which holds its
                // neighbors.
                bentBrep2.Add(b1, path);

                for (int i = 0; i < crvs.Count; i++)
                {
                    Curve crv = crvs[i];
                    double d = dists[i].Value;

                    // The normal is taken at the face point nearest the middle of the shared edge.
                    face.ClosestPoint(crv.PointAtNormalizedLength(0.5), out double u, out double v);
                    Vector3d normal = face.NormalAt(u, v);
                    normal.Unitize();

                    Vector3d tangent = crv.TangentAtStart;
                    tangent.Unitize();

                    // normal × tangent is perpendicular to both, so it lies in the face's tangent
                    // plane and points across the edge; its sign depends on the edge's direction,
                    // which is why both sides are built below.
                    Vector3d offsetDir = Vector3d.CrossProduct(normal, tangent);
                    offsetDir.Unitize();

                    Point3d start = crv.PointAtStart + offsetDir * d;
                    Point3d end = crv.PointAtEnd + offsetDir * d;
                    Point3d startNeg = crv.PointAtStart - offsetDir * d;
                    Point3d endNeg = crv.PointAtEnd - offsetDir * d;

                    // The side whose offset midpoint is nearer the center of the face's bounding
                    // box is kept, so the line moves inward onto piece i.
                    Point3d centroid = face.GetBoundingBox(false).Center;
                    double distPos = centroid.DistanceTo((start + end) / 2);
                    double distNeg = centroid.DistanceTo((startNeg + endNeg) / 2);

                    Curve offsetCrv = distPos < distNeg
                        ? new LineCurve(start, end)
                        : new LineCurve(startNeg, endNeg);

                    // Extending 10000 units straight at both ends makes the line long enough to
                    // cross the whole piece when used as a cutter.
                    offsetCrv = offsetCrv.Extend(
                        CurveEnd.Both,
                        10000,
                        CurveExtensionStyle.Line
                    );

                    finalCrvs.Add(offsetCrv, path);
                }
            }

            // Step 5: Split bent pieces
            DataTree<Brep> resultBrep = new();
            foreach (GH_Path p in bentBrep2.Paths)
            {
                Brep brep = bentBrep2.Branch(p)[0];
                List<Curve> cutters = finalCrvs.Branch(p);

                // All offset lines of piece i cut it in one split.
                Brep[] split = brep.Split(cutters, Tol());

                // When the split yields nothing, the piece is kept whole.
                if (split == null || split.Length == 0)
                {
                    resultBrep.Add(brep, p);
                    continue;
                }

                // Of the split pieces, the one whose area centroid lies nearest the uncut piece's
                // centroid is kept and the others are discarded; on equal distances the first in
                // split order wins, because OrderBy is stable.
                Point3d center = AreaMassProperties.Compute(brep).Centroid;

                Brep closest = split
                    .OrderBy(piece => AreaMassProperties.Compute(piece).Centroid.DistanceTo(center))
                    .First();

                resultBrep.Add(closest, p);
            }

            // The trimmed pieces sit under bent paths and notBentBrep under non-bent ones, so
            // merging adds branches without mixing them.
            notBentBrep.MergeTree(resultBrep);

            // The bentBrep returned holds the neighbor pieces, not the trimmed ones; the trimmed
            // pieces are in notBentBrep.
            return (bentBrep, connectingCrv, finalCrvs, notBentBrep);
        }


        // --------------------------------------------------------
        internal static
    (DataTree<Brep> orientatedBrep,        // rotatable pieces placed on sheets
     DataTree<Curve> sheetOutline,      // placed sheet outlines
     DataTree<TextEntity> npText,       // text entities per piece
     DataTree<Brep> nonOrientatedBrep,  // non-rotatable pieces placed on sheets
     DataTree<string> compileText)      // label string per piece
NestBreps(DataTree<Brep> widSrf_final,
          DataTree<Brep> flattenBrep_crv,
          double length,
          double width,
          BoundingBox globalBB)
        {
            // Every output tree is keyed by the sheet path {si}.
            DataTree<Brep> orientatedBrep = new();
            DataTree<Curve> sheetOutline = new();
            DataTree<TextEntity> npText = new();
            DataTree<Brep> nonOrientatedBrep = new();
            DataTree<string> compileText = new();

            // Returns empty trees only when both inputs are null or empty; one empty input is
            // enough to continue.
            if ((widSrf_final == null || widSrf_final.DataCount == 0) &&
                (flattenBrep_crv == null || flattenBrep_crv.DataCount == 0))
            {
                return (orientatedBrep, sheetOutline, npText, nonOrientatedBrep, compileText);
            }

            // ---- Build flat item lists ----
            var allItems = new List<SheetItem>();

            // Records, per branch path string, how many rotatable pieces were numbered, so
            // numbering can continue for the second input.
            var branchIndexTracker = new Dictionary<string, int>();
            foreach (GH_Path path in widSrf_final?.Paths ?? Enumerable.Empty<GH_Path>())
            {
                int idx = 0;
                foreach (Brep b in widSrf_final.Branch(path))
                {
                    // W and H are the world X and Y extents of the piece's bounding box; Z extent
                    // plays no part in packing.
                    BoundingBox bb = b.GetBoundingBox(true);
                    double w = bb.Max.X - bb.Min.X;
                    double h = bb.Max.Y - bb.Min.Y;
                    allItems.Add(new SheetItem { Brep = b, W = w, H = h, Path = path, Index = idx });
                    idx++;
                }
                branchIndexTracker[path.ToString()] = idx;
            }

            var notRotateItems = new List<SheetItem>();
            if (flattenBrep_crv != null)
            {
                foreach (GH_Path path in flattenBrep_crv.Paths)
                {
                    // Continue branch numbering from where allItems left off
                    int idx = branchIndexTracker.TryGetValue(path.ToString(), out int used) ? used : 0;
                    // If widSrf_final holds 4 pieces under {2}, the first non-rotatable piece
                    // under {2} gets Index 4, so the labels of the two inputs do not repeat.
                    foreach (Brep b in flattenBrep_crv.Branch(path))
                    {
                        BoundingBox bb = b.GetBoundingBox(true);
                        double w = bb.Max.X - bb.Min.X;
                        double h = bb.Max.Y - bb.Min.Y;
                        notRotateItems.Add(new SheetItem { Brep = b, W = w, H = h, Path = path, Index = idx });
                        idx++;
                    }
                }
            }

            // ---- Sheet layout config ----
            double sheetOffset = 30.0;
            // interval is the gap between pieces and also between sheets; sheetOffset is a clear
            // border on every sheet edge, which is why the packing area is length − 60 by width −
            // 60.
            double interval = 20.0;

            // ---- Pass 1: rotatable pieces ----
            var rotatePlaced = BL_Place(allItems,
                length - sheetOffset * 2,
                width - sheetOffset * 2,
                interval);

            // sheetsUsed is the highest sheet index used. BL_Place_NoRotate numbers its sheets
            // from sheetsUsed + 1, so non-rotatable pieces start on a fresh sheet. With no
            // rotatable pieces sheetsUsed is 0, those pieces begin at sheet 1, and sheet 0 gets an
            // outline only.
            int sheetsUsed = rotatePlaced.Count > 0
                ? rotatePlaced.Max(p => p.SheetIndex)
                : 0;

            // ---- Pass 2: non-rotatable pieces ----
            var noRotPlaced = BL_Place_NoRotate(notRotateItems,
                length - sheetOffset * 2,
                width - sheetOffset * 2,
                interval,
                sheetsUsed);

            // ---- Compile placement results ----
            var allPlaced = new List<PlacedItem>();
            allPlaced.AddRange(rotatePlaced);
            allPlaced.AddRange(noRotPlaced);

            if (allPlaced.Count == 0)
                return (orientatedBrep, sheetOutline, npText, nonOrientatedBrep, compileText);

            // Every index from 0 to the highest used gets an outline, even if no piece lands on
            // it.
            int sheetCount = allPlaced.Max(p => p.SheetIndex) + 1;

            for (int si = 0; si < sheetCount; si++)
            {
                GH_Path sheetPath = new GH_Path(si);

                // Compute sheet origin along global X
                double xOffset = si * (length + interval);
                // Sheets run in a row along +X, starting interval above the top edge of globalBB;
                // with length 2400 and interval 20, sheet 2 starts at globalBB.Min.X + 4840.
                BoundingBox mainBB = globalBB;
                Point3d sheetOrigin = new Point3d(
                    mainBB.Min.X + xOffset,
                    mainBB.Max.Y + interval,
                    mainBB.Min.Z);

                Plane sheetPlane = new Plane(sheetOrigin, Vector3d.XAxis, Vector3d.YAxis);
                // The outline covers the full length × width, and the pieces sit inside its
                // sheetOffset border.
                Rectangle3d sheetRect = new Rectangle3d(sheetPlane, length, width);
                sheetOutline.Add(sheetRect.ToNurbsCurve(), sheetPath);

                // Place rotatable pieces (orientatedBrep)
                var rotatedOnSheet = rotatePlaced.Where(p => p.SheetIndex == si);
                foreach (PlacedItem pi in rotatedOnSheet)
                {
                    // Works on a copy, so the input breps are not moved.
                    Brep piece = pi.Item.Brep.DuplicateBrep();
                    BoundingBox pieceBB = piece.GetBoundingBox(true);

                    if (pi.Item.Rotated)
                    {
                        // Rotating 90° about the bounding-box min corner swings the piece to the
                        // negative-X side of that corner, so the box is recomputed; its size now
                        // matches the W and H that BL_Place swapped.
                        Transform rotation = Transform.Rotation(Math.PI / 2.0, Vector3d.ZAxis,
                            new Point3d(pieceBB.Min.X, pieceBB.Min.Y, pieceBB.Min.Z));
                        piece.Transform(rotation);
                        pieceBB = piece.GetBoundingBox(true);
                    }

                    // Moves the box's min corner to sheetOrigin + sheetOffset + (X, Y); the Z
                    // component is 0, so pieces keep their elevation.
                    Vector3d moveVec = new Vector3d(
                        sheetOrigin.X + sheetOffset + pi.X - pieceBB.Min.X,
                        sheetOrigin.Y + sheetOffset + pi.Y - pieceBB.Min.Y,
                        0);

                    piece.Transform(Transform.Translation(moveVec));
                    orientatedBrep.Add(piece, sheetPath);

                    // Compile text label: path+index
                    BoundingBox finalBB = piece.GetBoundingBox(true);
                    // The label sits 12 units above the piece's top edge, aligned with its left
                    // edge.
                    Point3d textPos = new Point3d(finalBB.Min.X, finalBB.Max.Y + 12.0, finalBB.Min.Z);
                    // Uses the first path index and the piece index: path {3;1} with Index 2 gives
                    // "3-2".
                    string compileData = $"{pi.Item.Path.Indices[0]}-{pi.Item.Index}";
                    TextEntity te = new TextEntity();
                    te.Plane = new Plane(textPos, Vector3d.ZAxis);
                    te.PlainText = compileData;
                    te.TextHeight = 7.0;
                    npText.Add(te, sheetPath);

                    // The tag keeps the full path: path {3;1} with Index 2 gives "3;1-2".
                    string tagLabel = $"{string.Join(";", pi.Item.Path.Indices)}-{pi.Item.Index}";
                    compileText.Add(tagLabel, sheetPath);
                }

                // Place non-rotatable pieces (nonOrientatedBrep)
                var noRotOnSheet = noRotPlaced.Where(p => p.SheetIndex == si);
                foreach (PlacedItem pi in noRotOnSheet)
                {
                    Brep piece = pi.Item.Brep.DuplicateBrep();
                    BoundingBox pieceBB = piece.GetBoundingBox(true);

                    // Same translation as for rotatable pieces, with no rotation step.
                    Vector3d moveVec = new Vector3d(
                        sheetOrigin.X + sheetOffset + pi.X - pieceBB.Min.X,
                        sheetOrigin.Y + sheetOffset + pi.Y - pieceBB.Min.Y,
                        0);

                    piece.Transform(Transform.Translation(moveVec));
                    nonOrientatedBrep.Add(piece, sheetPath);

                    BoundingBox finalBB = piece.GetBoundingBox(true);
                    Point3d textPos = new Point3d(finalBB.Min.X, finalBB.Max.Y + 12.0, finalBB.Min.Z);
                    int[] pIdx = pi.Item.Path.Indices;
                    // Uses the first two path indices when there are at least two, e.g. {3;1}
                    // gives "3-1"; a one-level path {3} gives "3-" followed by Index.
                    string compileData = pIdx.Length >= 2
                        ? $"{pIdx[0]}-{pIdx[1]}"
                        : $"{pIdx[0]}-{pi.Item.Index}";
                    TextEntity te = new TextEntity();
                    te.Plane = new Plane(textPos, Vector3d.ZAxis);
                    te.PlainText = compileData;
                    te.TextHeight = 7.0;
                    npText.Add(te, sheetPath);

                    // Tags follow the same "path-Index" form as the rotatable pieces, so
                    // compileText lines up with npText entry by entry.
                    string tagLabel = $"{string.Join(";", pi.Item.Path.Indices)}-{pi.Item.Index}";
                    compileText.Add(tagLabel, sheetPath);
                }
            }

            return (orientatedBrep, sheetOutline, npText, nonOrientatedBrep, compileText);
        }

        // --------------------------------------------------------
        /// <summary>
        /// Bottom-Left multi-sheet packing. Each item is tried on the existing sheets
        /// and one new sheet, first in its original orientation and then rotated by 90°.
        /// Items that fit nowhere are lined up along the bottom of the last sheet.
        /// </summary>
        internal static List<PlacedItem> BL_Place(
            List<SheetItem> items,
            double length, double width, double margin)
        {
            // Placed items come out in placement order, with any overflow items appended last.
            var placed = new List<PlacedItem>();

            // sheets[s] = list of PlacedItems on sheet s (for overlap checks)
            var sheets = new List<List<PlacedItem>> { new List<PlacedItem>() };

            // overflow: collected, placed AFTER all sheets done
            var overflowItems = new List<SheetItem>();

            // Items are packed in the order given, without sorting, so input order shapes the
            // layout.
            foreach (SheetItem it in items)
            {
                bool itemPlaced = false;

                // outer loop: existing sheets (0..n) + 1 new sheet
                foreach (int si in Enumerable.Range(0, sheets.Count + 1))
                {
                    // The range is fixed when the loop starts, so at most one new sheet is added
                    // per item. A sheet added for an item that still does not fit stays in the
                    // list, empty.
                    if (si == sheets.Count)
                        sheets.Add(new List<PlacedItem>());

                    // rotations: always try original first
                    var tryList = new List<(double w, double h, bool rot)>
                    {
                        (it.W, it.H, false),
                        (it.H, it.W, true)
                    };

                    foreach (var (w, h, rot) in tryList)
                    {
                        // Skips an orientation that is larger than the sheet in either direction.
                        if (w > length || h > width) continue;

                        // Candidates are rebuilt on every try, because the sheet's contents change
                        // as items are placed.
                        var candidates = GetCandidatePositions(sheets[si], length, width, margin);
                        foreach (var (px, py) in candidates)
                        {
                            // Rejects a position that would push the item past the sheet's right
                            // or top edge.
                            if (px + w > length || py + h > width) continue;
                            if (HasOverlap(sheets[si], px, py, w, h, margin)) continue;

                            // Changes the item itself: W and H are swapped when rotated, and
                            // NestBreps reads Rotated to turn the brep to match.
                            it.Rotated = rot;
                            it.W = w;
                            it.H = h;
                            var pla = new PlacedItem { Item = it, X = px, Y = py, SheetIndex = si };
                            placed.Add(pla);
                            sheets[si].Add(pla);
                            itemPlaced = true;
                            break;
                        }
                        if (itemPlaced) break;
                    }
                    if (itemPlaced) break;  // broke out of sheet loop — item placed
                }

                // if nothing fits on any sheet, add to overflow
                if (!itemPlaced)
                    overflowItems.Add(it);
            }

            // ---- overflow items: lined up at the bottom of the last sheet ----
            if (overflowItems.Count > 0)
            {
                // Overflow goes to the last sheet in the list, even if that sheet is empty.
                int outSheet = sheets.Count - 1;   // current last sheet index
                // Overflow starts margin to the right of the rightmost item on that sheet, or at 0
                // on an empty sheet.
                double xCursor = sheets[outSheet].Count > 0
                    ? sheets[outSheet].Max(p => p.X + p.Item.W) + margin
                    : 0;

                foreach (SheetItem it in overflowItems)
                {
                    it.Rotated = false;             // no rotation for overflow
                    // Overflow positions are set at Y = 0 without the bounds or overlap checks
                    // used above.
                    var pla = new PlacedItem { Item = it, X = xCursor, Y = 0, SheetIndex = outSheet };
                    placed.Add(pla);
                    sheets[outSheet].Add(pla);
                    xCursor += it.W + margin;
                }
            }

            return placed;
        }

        /// <summary>
        /// Non-rotatable pass of BL nesting.
        /// Places items without rotation, continuing sheet indices from startSheetIndex.
        /// </summary>
        internal static List<PlacedItem> BL_Place_NoRotate(
            List<SheetItem> items,
            double length, double width, double margin,
            int startSheetIndex)
        {
            var placed = new List<PlacedItem>();
            // Local sheet numbers start at 0 and map to startSheetIndex + local + 1, so these
            // sheets follow the rotatable ones.
            var sheets = new List<List<PlacedItem>> { new List<PlacedItem>() };

            // overflow collected for placement after all sheets
            var overflowItems = new List<SheetItem>();

            foreach (SheetItem it in items)
            {
                bool itemPlaced = false;
                foreach (int localSi in Enumerable.Range(0, sheets.Count + 1))
                {
                    if (localSi == sheets.Count)
                        sheets.Add(new List<PlacedItem>());

                    // An item larger than the area skips every sheet, but the new sheet for this
                    // pass has already been added.
                    if (it.W > length || it.H > width) continue;

                    var candidates = GetCandidatePositions(sheets[localSi], length, width, margin);
                    foreach (var (px, py) in candidates)
                    {
                        if (px + it.W > length || py + it.H > width) continue;
                        if (HasOverlap(sheets[localSi], px, py, it.W, it.H, margin)) continue;

                        it.Rotated = false;
                        // With startSheetIndex 2, local sheet 0 becomes sheet 3.
                        var pla = new PlacedItem
                        {
                            Item = it,
                            X = px,
                            Y = py,
                            SheetIndex = startSheetIndex + localSi + 1
                        };
                        placed.Add(pla);
                        sheets[localSi].Add(pla);
                        itemPlaced = true;
                        break;
                    }
                    if (itemPlaced) break;
                }

                // no fit on any sheet → overflow
                if (!itemPlaced)
                    overflowItems.Add(it);
            }

            // ---- overflow: lined up at the bottom of the last sheet ----
            if (overflowItems.Count > 0)
            {
                // Overflow sits along the bottom of the last local sheet, as in BL_Place.
                int outSheet = sheets.Count - 1;  // local index of last sheet
                double xCursor = sheets[outSheet].Count > 0
                    ? sheets[outSheet].Max(p => p.X + p.Item.W) + margin
                    : 0;

                foreach (SheetItem it in overflowItems)
                {
                    it.Rotated = false;
                    var pla = new PlacedItem
                    {
                        Item = it,
                        X = xCursor,
                        Y = 0,
                        SheetIndex = startSheetIndex + outSheet + 1
                    };
                    placed.Add(pla);
                    sheets[outSheet].Add(pla);
                    xCursor += it.W + margin;
                }
            }

            return placed;
        }

        /// <summary>Candidate positions sorted by row (Y) then column (X).</summary>
        internal static List<(double x, double y)> GetCandidatePositions(
            List<PlacedItem> placed, double sheetW, double sheetH, double margin)
        {
            // Candidates are the origin plus, for each placed item, the spots margin to its right
            // and margin above it: an item at (0, 0) with W 100, H 50 and margin 20 gives (120, 0)
            // and (0, 70).
            var pos = new List<(double, double)> { (0, 0) };
            foreach (var p in placed)
            {
                pos.Add((p.X + p.Item.W + margin, p.Y));          // right of item
                pos.Add((p.X, p.Y + p.Item.H + margin));          // above item
            }
            // Sorts by Y, then X, with Y values within 0.001 treated as one row, so the lowest row
            // is tried first and then the leftmost spot. Duplicate positions are kept.
            pos.Sort((a, b) =>
                Math.Abs(a.Item2 - b.Item2) > 0.001
                    ? a.Item2.CompareTo(b.Item2)
                    : a.Item1.CompareTo(b.Item1));
            return pos;
        }

        /// <summary>AABB overlap test with margin inflation on both boxes.</summary>
        internal static bool HasOverlap(
            List<PlacedItem> placed, double x, double y, double w, double h, double margin)
        {
            foreach (var pi in placed)
            {
                // Each box is widened by margin on its right and top, and the comparisons are
                // strict, so a gap of exactly margin passes: an existing item at X = 0 with W =
                // 100 and margin 20 against a candidate x = 120 gives 120 < 120, false.
                bool overlapX = x < pi.X + pi.Item.W + margin && x + w + margin > pi.X;
                bool overlapY = y < pi.Y + pi.Item.H + margin && y + h + margin > pi.Y;
                // Returns on the first overlap found; an empty sheet never overlaps.
                if (overlapX && overlapY) return true;
            }
            return false;
        }

        // --------------------------------------------------------
        internal static DataTree<GH_ObjectWrapper> ConvertToGH_Wrapper(DataTree<TextEntity> text)
        {
            // Wraps each text entity under the same path and in the same order.
            DataTree<GH_ObjectWrapper> convertedText = new DataTree<GH_ObjectWrapper>();

            foreach (GH_Path path in text.Paths)
            {
                List<TextEntity> branch = text.Branch(path);
                foreach (TextEntity entity in branch)
                {
                    convertedText.Add(new GH_ObjectWrapper(entity), path);
                }
            }

            return convertedText;
        }


        // --------------------------------------------------------
        internal static DataTree<TextEntity> CreateSheetLabels(DataTree<Curve> sheets, string labelText, double textHeight = 50.0)
        {
            DataTree<TextEntity> sheetLabels = new DataTree<TextEntity>();

            foreach (GH_Path path in sheets.Paths)
            {
                List<Curve> curves = sheets.Branch(path);
                for (int i = 0; i < curves.Count; i++)
                {
                    // Each label sits at the left edge of its curve's bounding box, textHeight +
                    // 10 above its top, at Z = 0.
                    BoundingBox localBB = curves[i].GetBoundingBox(true);

                    Point3d labelPosition = new Point3d(
                        localBB.Min.X,
                        localBB.Max.Y + textHeight + 10,  
                        0
                    );

                    TextEntity t = new TextEntity();
                    t.Plane = new Plane(labelPosition, Vector3d.ZAxis);
                    t.PlainText = labelText;
                    t.TextHeight = textHeight;

                    // The label's path is the sheet path with the curve's index appended: the
                    // first curve under {2} is labeled under {2;0}.
                    sheetLabels.Add(t, path.AppendElement(i));
                }
            }

            return sheetLabels;
        }
    }
}
