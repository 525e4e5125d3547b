/*
 * Turns Grasshopper trees of slab and wall Breps into wall-bottom curves, one branch per slab
 * path. TopSurface keeps the breps that have nothing above them and drops those with two or more
 * short boundary edges touching an overlap with a neighbour. Vector_Z_transform flips
 * downward-facing breps, and ExtrudeZ turns faces into vertical solids. Finalwall_bottom merges
 * wall extrusions, takes the outer loop of each lowest face, keeps loops lying on a slab, projects
 * and splits them, and drops pieces whose both ends sit on slab edges. Finalwall_bottom_final then
 * moves and rotates the curves of each slab from a slab frame into a rectangle frame matched by
 * label number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper;
using Rhino.Geometry.Intersect;
using Rhino.Geometry;

namespace CyneDor
{
    internal static partial class SharedMethods//物理ソートの関数
    {
        /// <summary>
        /// Works branch by branch and only compares breps within the same branch. Output paths
        /// match the input paths, but a branch whose breps are all dropped adds nothing to the
        /// output.
        /// </summary>
        internal static DataTree<Brep> TopSurface(DataTree<Brep> input, double thickness)
        {
            DataTree<Brep> surface = new DataTree<Brep>();
            // A fresh unseeded Random per call, so the sampled points on each face differ from run
            // to run.
            Random rand = new Random();

            foreach (var path in input.Paths)
            {
                List<Brep> brepList = input.Branch(path);
                List<Brep> topBreps = new List<Brep>();

                // 各ブレップに対して、最上部の面を抽出する
                foreach (var brep in brepList)
                {
                    // Only the first face is tested and extruded in later steps, so any other
                    // faces of a multi-face brep are ignored.
                    BrepFace face = brep.Faces[0];

                    // 面のドメイン（パラメータ範囲）を取得
                    Interval u = face.Domain(0);
                    Interval v = face.Domain(1);

                    Point3d facePoint = Point3d.Unset;

                    // 面上にランダムな点を生成して、面の内側にある最初の点を選択
                    for (int i = 0; i < 100; i++)
                    {
                        // ParameterAt maps a 0..1 fraction into the domain; for a domain of [2,
                        // 6], a fraction of 0.25 gives 3.
                        double uVal = u.ParameterAt(rand.NextDouble());
                        double vVal = v.ParameterAt(rand.NextDouble());

                        // On a trimmed face a point in the untrimmed domain can fall in a hole or
                        // outside the trim, so only Interior points are used. If all 100 samples
                        // miss, facePoint stays Unset and the brep is dropped from the top set.
                        if (face.IsPointOnFace(uVal, vVal) == PointFaceRelation.Interior)
                        {
                            facePoint = face.PointAt(uVal, vVal);
                            break;
                        }
                    }


                    // 面上の点のほんの少し上から上方向にLineを伸ばし、他のブレップと交差しなければ最上部の面とする
                    if (facePoint.IsValid)
                    {
                        Point3d center_point = facePoint;

                        // The ray runs 10000 units straight up, so a brep higher than that above
                        // the point is not seen as covering it.
                        Point3d end_point = center_point + new Vector3d(0, 0, 10000);
                        // Starting 0.001 above the face keeps a neighbour that only touches at the
                        // sample's own height from counting as above.
                        Curve upCurve = new LineCurve(center_point + new Vector3d(0, 0, 0.001), end_point);

                        bool intersectsAbove = false;

                        // 他のブレップとの交差判定
                        foreach (var otherBrep in brepList)
                        {
                            // A reference comparison: only the very same Brep instance is skipped.
                            if (otherBrep == brep) continue;

                            Point3d[] intersectionPoints;
                            Curve[] overlapCurves;

                            // CurveBrep returns true even when nothing is hit, so the point count
                            // decides. Overlap curves alone do not mark a brep as covered.
                            if (Intersection.CurveBrep(upCurve, otherBrep, Tol(), out overlapCurves, out intersectionPoints))
                            {
                                if (intersectionPoints.Length > 0)
                                {
                                    intersectsAbove = true;
                                    break;
                                }
                            }
                        }

                        // 他のブレップと交差しなかった場合、最上部の面とみなす
                        if (!intersectsAbove)
                        {
                            topBreps.Add(brep);
                        }
                    }
                }

                // ブレップが1つ以下の場合はそのまま追加して次へ
                if (topBreps.Count < 2)
                {
                    foreach (var brep in topBreps)
                    {
                        surface.Add(brep, path);
                    }
                    continue;
                }

                // 共有する辺を探す
                List<Curve> sharedEdges = new List<Curve>();

                // Each unordered pair is checked once, because j starts after i.
                for (int i = 0; i < topBreps.Count; i++)
                {
                    for (int j = i + 1; j < topBreps.Count; j++)
                    {
                        // Naked edges are those used by a single face, i.e. the open boundary of
                        // each surface.
                        var edgesA = topBreps[i].Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => e.EdgeCurve);
                        var edgesB = topBreps[j].Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => e.EdgeCurve);

                        foreach (var curA in edgesA)
                        {
                            foreach (var curB in edgesB)
                            {
                                var intersections = Intersection.CurveCurve(curA, curB, Tol(), Tol());

                                foreach (var evt in intersections)
                                {
                                    // Only overlapping stretches count as shared; single crossing
                                    // points are ignored. Trimming curA to OverlapA keeps just the
                                    // common portion, so sharedEdges holds the segments two breps
                                    // have in common.
                                    if (evt.IsOverlap)
                                    {
                                        sharedEdges.Add(curA.Trim(evt.OverlapA));
                                    }
                                }
                            }
                        }
                    }
                }

                // 最上部のブレップから共有辺に接する短いエッジを数える
                bool[] consecutiveCheck = new bool[topBreps.Count];

                for (int idx = 0; idx < topBreps.Count; idx++)
                {
                    // Collects this brep's naked edges that touch any shared segment, then keeps
                    // only those shorter than thickness. An edge that itself overlaps a shared
                    // segment also touches it, so it is counted when short enough.
                    var nonSharedEdges = topBreps[idx].Edges
                        .Where(e => e.Valence == EdgeAdjacency.Naked)
                        .Select(e => e.EdgeCurve)
                        .ToList()
                        .Where(ne => sharedEdges
                            .Any(se =>
                            {
                                // Four endpoint tests in turn: the edge's start or end lying on
                                // the shared segment, or the segment's start or end lying on the
                                // edge. Meeting at an end counts as touching as well as full
                                // containment.
                                se.ClosestPoint(ne.PointAtStart, out double tParam);
                                if (se.PointAt(tParam).DistanceTo(ne.PointAtStart) < Tol()) return true;

                                se.ClosestPoint(ne.PointAtEnd, out tParam);
                                if (se.PointAt(tParam).DistanceTo(ne.PointAtEnd) < Tol()) return true;

                                ne.ClosestPoint(se.PointAtStart, out tParam);
                                if (ne.PointAt(tParam).DistanceTo(se.PointAtStart) < Tol()) return true;

                                ne.ClosestPoint(se.PointAtEnd, out tParam);
                                if (ne.PointAt(tParam).DistanceTo(se.PointAtEnd) < Tol()) return true;

                                return false;
                            }))
                        .ToList()
                        .Where(e => e.GetLength() < thickness)
                        .ToList();

                    // Two or more short touching edges mark the brep; with thickness 0.3, a brep
                    // with two 0.2-long edges ending on a shared segment is dropped.
                    if (nonSharedEdges.Count >= 2)
                    {
                        consecutiveCheck[idx] = true;
                    }
                }

                // フィルタリングされたブレップを surface に追加
                for (int i = 0; i < topBreps.Count; i++)
                {
                    // Unmarked breps are added in their original order under the original path.
                    if (consecutiveCheck[i] == false)
                    {
                        surface.Add(topBreps[i], path);
                    }
                }
            }

            return surface;
        }


        /// <summary>
        /// Makes the first face of every brep point upward, keeping paths and order.
        /// </summary>
        internal static DataTree<Brep> Vector_Z_transform(DataTree<Brep> surface)
        {
            DataTree<Brep> finalSurface = new DataTree<Brep>();


            foreach (var path in surface.Paths)
            {
                foreach (Brep brep in surface.Branch(path))
                {
                    BrepFace face = brep.Faces[0];

                    double u, v;
                    // The bounding-box centre may lie off the face, so ClosestPoint returns the
                    // nearest surface parameters, and the normal is read there. A normal with Z
                    // exactly 0 is left unflipped.
                    face.ClosestPoint(face.GetBoundingBox(false).Center, out u, out v);

                    Rhino.Geometry.Vector3d normal = face.NormalAt(u, v);

                    // Upward breps are passed on as the same instance, not as copies.
                    Brep flippedBrep = brep;

                    // もし法線がZ負方向なら反転
                    if (normal.Z < 0)
                    {
                        // Duplicating before Flip leaves the input brep unchanged.
                        flippedBrep = brep.DuplicateBrep();
                        flippedBrep.Flip();
                    }

                    finalSurface.Add(flippedBrep, path);
                }
            }

            return finalSurface;
        }


        /// <summary>
        /// Extrudes the first face of each brep straight along Z by thickness, downward when
        /// downward is true. With thickness 0.2 and downward true the path is (0, 0, -0.2). The
        /// true argument caps the ends into a closed solid. Null breps and failed extrusions are
        /// skipped, so an output branch can hold fewer items than its input.
        /// </summary>
        internal static DataTree<Brep> ExtrudeZ(DataTree<Brep> input, double thickness, bool downward)
        {
            DataTree<Brep> extrusionSrfTree = new DataTree<Brep>();

            // 各パスに存在するブレップリストを処理
            foreach (var path in input.Paths)
            {
                List<Brep> breps = input.Branch(path);

                for (int i = 0; i < breps.Count; i++)
                {
                    Brep brep = breps[i];
                    if (brep == null) continue;

                    // thickness と downward に基づいて押し出し方向を決定
                    Vector3d vector = downward ? new Vector3d(0, 0, -thickness) : new Vector3d(0, 0, thickness);

                    // 押し出し操作
                    Brep extrusion = brep.Faces[0].CreateExtrusion(new Line(Point3d.Origin, vector).ToNurbsCurve(), true);

                    // 結果をデータツリーに格納
                    if (extrusion != null)
                        extrusionSrfTree.Add(extrusion, path);
                }
            }

            // 処理結果を返す
            return extrusionSrfTree;
        }

        /// <summary>
        /// The result keeps slab_z paths, so each slab's curves stay in that slab's branch.
        /// </summary>
        internal static DataTree<Curve> Finalwall_bottom(
        DataTree<Brep> slab_z,
        DataTree<Brep> extrudeSrf_1, DataTree<Brep> extrudeSrf_crv_1,
        DataTree<Brep> extrudeSrf_2, DataTree<Brep> extrudeSrf_crv_2,
        DataTree<Brep> extrudeSrf_3, DataTree<Brep> extrudeSrf_crv_3,
        DataTree<Brep> extrudeSrf_4, DataTree<Brep> extrudeSrf_crv_4,
        DataTree<Brep> extrudeSrf_5, DataTree<Brep> extrudeSrf_crv_5,
        DataTree<Brep> extrudeSrf_window, DataTree<Brep> extrudeSrf_crv_window
    )
        {
            // extrudeSrf系とextrudeSrf_crv系を合併
            DataTree<Brep> extrudeSrf_finalTree = new DataTree<Brep>();

            // MergeTree appends items from branches with the same path into one branch, so walls
            // from different inputs sharing a path end up together. The plain trees go through
            // Union only when they are non-empty, while the _crv trees are merged as given.
            if (extrudeSrf_1 != null && extrudeSrf_1.DataCount > 0)
                extrudeSrf_finalTree.MergeTree(Union(extrudeSrf_1));

            if (extrudeSrf_2 != null && extrudeSrf_2.DataCount > 0)
                extrudeSrf_finalTree.MergeTree(Union(extrudeSrf_2));

            if (extrudeSrf_3 != null && extrudeSrf_3.DataCount > 0)
                extrudeSrf_finalTree.MergeTree(Union(extrudeSrf_3));

            if (extrudeSrf_4 != null && extrudeSrf_4.DataCount > 0)
                extrudeSrf_finalTree.MergeTree(Union(extrudeSrf_4));

            if (extrudeSrf_5 != null && extrudeSrf_5.DataCount > 0)
                extrudeSrf_finalTree.MergeTree(Union(extrudeSrf_5));

            if (extrudeSrf_window != null && extrudeSrf_window.DataCount > 0)
                extrudeSrf_finalTree.MergeTree(Union(extrudeSrf_window));

            if (extrudeSrf_crv_1 != null)
                extrudeSrf_finalTree.MergeTree(extrudeSrf_crv_1);

            if (extrudeSrf_crv_2 != null)
                extrudeSrf_finalTree.MergeTree(extrudeSrf_crv_2);

            if (extrudeSrf_crv_3 != null)
                extrudeSrf_finalTree.MergeTree(extrudeSrf_crv_3);

            if (extrudeSrf_crv_4 != null)
                extrudeSrf_finalTree.MergeTree(extrudeSrf_crv_4);

            if (extrudeSrf_crv_5 != null)
                extrudeSrf_finalTree.MergeTree(extrudeSrf_crv_5);

            if (extrudeSrf_crv_window != null)
                extrudeSrf_finalTree.MergeTree(extrudeSrf_crv_window);

            // UpSrf に属するブレップから、最も Z が小さい面の下部を収集
            var UpSrf = AngleCalculation(extrudeSrf_finalTree).upper;
            // A flat list, so path information is lost here; curves are matched to slabs later
            // only by height and containment.
            List<Curve> lowSurfaces = new List<Curve>();

            foreach (var path in UpSrf.Paths)
            {
                foreach (Brep brep in UpSrf.Branch(path))
                {
                    BrepFace lowestFace = null;
                    // Starting from MaxValue lets the first face always become the candidate.
                    double minZ = double.MaxValue;

                    // もっとも下にある面を特定
                    foreach (var face in brep.Faces)
                    {
                        // Faces are ranked by bounding-box centre height. For a closed vertical
                        // extrusion the bottom cap wins, since the side faces centre at
                        // mid-height. Ties keep the face found first because of the strict
                        // comparison.
                        BoundingBox faceBBox = face.GetBoundingBox(false);
                        Rhino.Geometry.Point3d faceCenter = faceBBox.Center;
                        double z = faceCenter.Z;
                        if (z < minZ)
                        {
                            minZ = z;
                            lowestFace = face;
                        }
                    }

                    if (lowestFace != null)
                    {
                        // もっとも下にある面の境界を抽出し、下部のエッジを収集
                        foreach (BrepLoop loop in lowestFace.Loops)
                        {
                            // Inner loops (openings) are skipped; only outer boundaries are
                            // collected.
                            if (loop.LoopType == BrepLoopType.Outer) // 外側ループのみ処理
                            {
                                Curve lowEdge = loop.To3dCurve();
                                if (lowEdge != null)
                                {
                                    lowSurfaces.Add(lowEdge);
                                }
                            }
                        }
                    }
                }
            }

            // slab_z 内のブレップが持つ z 座標と lowSurfaces の下部エッジの z 座標の対応を解析
            var finalwall_bottom2 = new DataTree<Curve>();

            // Each slab path is compared against every collected loop, so one loop can be added
            // under several slabs.
            foreach (var path in slab_z.Paths)
            {
                // slab_z の下部エッジを取得
                var lowestFace = slab_z.Branch(path)[0].Faces[0];
                // Only the outer loop of the first face of the first brep in the branch is used as
                // the slab boundary.
                Curve lowestEdge = null;

                foreach (BrepLoop loop in lowestFace.Loops)
                {
                    if (loop.LoopType == BrepLoopType.Outer)
                    {
                        lowestEdge = loop.To3dCurve();
                        break; // 外側ループのみ処理
                    }
                }

                // もっとも下にあるエッジが存在する場合
                if (lowestEdge != null)
                {
                    // lowSurfaces のエッジを解析し、Z 座標の対応を確認
                    foreach (var curve in lowSurfaces)
                    {
                        // lowSurfaces のエッジの中点を取得
                        var candidateBBox = curve.GetBoundingBox(false);
                        // A loop is matched by its bounding-box centre height against the start
                        // height of the slab outline. If Tol() were 0.001, a slab outline at z =
                        // 3.000 would accept a loop centred at z = 3.0005. The centre is then
                        // moved to z = 3.000 and tested in WorldXY; only Inside counts, so centres
                        // on the outline or outside it are rejected.
                        Rhino.Geometry.Point3d candidateMidpoint = candidateBBox.Center;

                        // lowestEdge の起点を取得
                        Rhino.Geometry.Point3d lowestEdgeStartPoint = lowestEdge.PointAtStart;

                        // Z座標の差分が Tol 以内にあるかを確認
                        if (Math.Abs(candidateMidpoint.Z - lowestEdgeStartPoint.Z) <= Tol())
                        {
                            // 中点の Z 座標を lowestEdge の起点の Z 座標に揃える
                            Rhino.Geometry.Point3d scaledMidpoint = new Point3d(
                                candidateMidpoint.X,
                                candidateMidpoint.Y,
                                lowestEdgeStartPoint.Z
                            );

                            // 揃えた中点について包含判定を行う
                            if (lowestEdge.Contains(scaledMidpoint, Plane.WorldXY, Tol()) == PointContainment.Inside)
                            {
                                finalwall_bottom2.Add(curve, path); // 対応関係を結果に保存
                            }
                        }
                    }
                }
            }

            // Projects each matched loop onto its slab, keeping the slab path.
            var finalwall_bottom3 = new DataTree<Curve>();

            foreach (var path in finalwall_bottom2.Paths)
            {
                // finalwall_bottom2 の対応データを取得
                List<Curve> matchingLowSurfaces = finalwall_bottom2.Branch(path);

                // slab_z から対応するブレップを取得
                if (slab_z.PathExists(path))
                {
                    // Only the first brep of the slab branch is the projection target, even if the
                    // branch holds more.
                    List<Brep> matchingBreps = slab_z.Branch(path);
                    if (matchingBreps != null && matchingBreps.Count > 0)
                    {
                        Brep slabBrep = matchingBreps[0];

                        // lowSurfaces の各交線を slabBrep に投影
                        foreach (var lowSurface in matchingLowSurfaces)
                        {
                            if (lowSurface != null)
                            {
                                // lowSurface を slabBrep に投影
                                var projectedCurves = Rhino.Geometry.Curve.ProjectToBrep(
                                    lowSurface,
                                    slabBrep,
                                    Vector3d.ZAxis,
                                    Tol()
                                );

                                // 投影された交線を結果に格納
                                if (projectedCurves != null && projectedCurves.Length > 0)
                                {
                                    // A projection can split into several curves; all of them are
                                    // stored, while null or empty results add nothing.
                                    finalwall_bottom3.AddRange(projectedCurves, path);
                                }
                            }
                        }
                    }
                }
            }

            // Breaks the projected curves into pieces and drops pieces lying along the slab
            // outline.
            var lowCurves = new DataTree<Curve>();

            foreach (var path in finalwall_bottom3.Paths)
            {
                // finalwall_bottom3 の対応データを取得
                List<Curve> matchingLowSurfaces = finalwall_bottom3.Branch(path);

                // slab_z のエッジを収集する List
                if (slab_z.PathExists(path))
                {
                    List<Brep> matchingBreps = slab_z.Branch(path);
                    if (matchingBreps != null && matchingBreps.Count > 0)
                    {
                        // Unlike the projection step, edges of every brep in the slab branch are
                        // gathered here.
                        List<Curve> slabEdges = new List<Curve>();

                        foreach (var brep in matchingBreps)
                        {
                            foreach (BrepEdge loop in brep.Edges)
                            {
                                slabEdges.Add(loop); // エッジを List に追加
                            }
                        }

                        // slab_z のエッジと matchingLowSurfaces を比較
                        foreach (var lowSurface in matchingLowSurfaces)
                        {
                            if (lowSurface != null)
                            {
                                // 交線を分解（ポリラインなら線分単位に）
                                List<Curve> segments = new List<Curve>();
                                // Polylines are split into straight segments; any other curve
                                // stays whole, so it is judged by its two endpoints only.
                                if (lowSurface.TryGetPolyline(out Polyline polyline))
                                {
                                    for (int i = 0; i < polyline.SegmentCount; i++)
                                    {
                                        segments.Add(polyline.SegmentAt(i).ToNurbsCurve());
                                    }
                                }
                                else
                                {
                                    segments.Add(lowSurface);
                                }
                                // segments 内の null エントリを削除
                                segments.RemoveAll(s => s == null);

                                foreach (var segment in segments)
                                {
                                    // 線分の端点を取得
                                    Point3d segmentStart = segment.PointAtStart;
                                    Point3d segmentEnd = segment.PointAtEnd;

                                    // slab_z のエッジとの重複を確認
                                    bool isOnStart = slabEdges.Any(edge =>
                                    {
                                        edge.ClosestPoint(segmentStart, out double t);
                                        return edge.PointAt(t).DistanceTo(segmentStart) < Tol();
                                    });

                                    bool isOnEnd = slabEdges.Any(edge =>
                                    {
                                        edge.ClosestPoint(segmentEnd, out double t);
                                        return edge.PointAt(t).DistanceTo(segmentEnd) < Tol();
                                    });

                                    if (!(isOnStart && isOnEnd)) // 両端点が slab_z 上にないセグメントを保存
                                    {
                                        lowCurves.Add(segment, path);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return JoinCrv(lowCurves);
        }

        /// <summary>
        /// Both frames come from the first edge of the first brep in a branch: its start point and
        /// unit direction. The rectangles are re-keyed by the number in their label text so their
        /// paths line up with slab_z paths.
        /// </summary>
        internal static DataTree<Curve> Finalwall_bottom_final(
    DataTree<Brep> slab_z, DataTree<Brep> slab_inRectangle, DataTree<Rhino.Geometry.TextEntity> slab_Labels, DataTree<Curve> finalwall_bottom)
        {
            var slabZ_start = new DataTree<Rhino.Geometry.Point3d>();
            var slabZ_vector = new DataTree<Rhino.Geometry.Vector3d>();

            // slab_z の最初の辺を解析
            foreach (var path in slab_z.Paths)
            {
                var brepList = slab_z.Branch(path);
                if (brepList != null && brepList.Count > 0)
                {
                    // Which edge is Edges[0] depends on the brep's stored edge order, not on
                    // geometry.
                    BrepEdge slab_Start = brepList[0].Edges[0];
                    var start =slab_Start.PointAtStart;
                    var vector = slab_Start.PointAtEnd - slab_Start.PointAtStart;
                    vector.Unitize();
                    slabZ_start.Add(start, path);
                    slabZ_vector.Add(vector, path);
                }
            }
            // slab_inRectangle の順序を slab_Labels に基づいて変更
            var slab_inRectangleOrdered = new DataTree<Brep>();

            // Labels are read by position, so each slab_Labels branch must match the rectangle
            // branch at the same path item for item.
            foreach (var path in slab_inRectangle.Paths)
            {
                var breps = slab_inRectangle.Branch(path);
                var labels = slab_Labels.Branch(path);

                for (int i = 0; i < breps.Count; i++)
                {
                    // The text before the first '-' must parse as an integer; a label "12-3" puts
                    // the rectangle in path {12}. Rectangles sharing a number share a branch, and
                    // the first one added becomes that branch's reference.
                    int labelNumber = int.Parse(labels[i].PlainText.Split('-')[0]);
                    slab_inRectangleOrdered.Add(breps[i], new Grasshopper.Kernel.Data.GH_Path(labelNumber));
                }
            }

            var SlabInRectangleStart = new DataTree<Rhino.Geometry.Point3d>();
            var SlabInRectangleVector = new DataTree<Rhino.Geometry.Vector3d>();
            // slab_inRectangleOrdered の最初の辺を解析
            foreach (var path in slab_inRectangleOrdered.Paths)
            {
                var brepList = slab_inRectangleOrdered.Branch(path);
                if (brepList != null && brepList.Count > 0)
                {
                    BrepEdge slab_Start = brepList[0].Edges[0];
                    var start = slab_Start.PointAtStart;
                    var vector = slab_Start.PointAtEnd - slab_Start.PointAtStart;
                    vector.Unitize();
                    SlabInRectangleStart.Add(start, path);
                    SlabInRectangleVector.Add(vector, path);
                }
            }

            //slabZの辺をslab_inRectangleOrderedの辺に合うように回転と移動
            var finalwall_bottom_final2 = new DataTree<Curve>();

            // Only the first index of each curve path is used for lookup, so {12;0} looks up {12}.
            // A slab_z path must therefore be exactly {n} for its frame to be found; curve
            // branches with no match produce no output.
            foreach (var path in finalwall_bottom.Paths)
            {
                // finalwall_bottom のパスに対応する slabZ と slab_inRectangleOrdered の点・ベクトルを取得
                var finalwall_path = new GH_Path(path.Indices[0]);

                if (slabZ_start.PathExists(finalwall_path) &&
                    slabZ_vector.PathExists(finalwall_path) &&
                    SlabInRectangleStart.PathExists(finalwall_path) &&
                    SlabInRectangleVector.PathExists(finalwall_path))
                {
                    var slabZ_p = slabZ_start.Branch(finalwall_path)[0];
                    var slabZ_v = slabZ_vector.Branch(finalwall_path)[0];
                    var slabInRect_p = SlabInRectangleStart.Branch(finalwall_path)[0];
                    var slabInRect_v = SlabInRectangleVector.Branch(finalwall_path)[0];

                    // 移動（Translation）
                    var translation = Transform.Translation(slabInRect_p - slabZ_p);
                    // 回転（Rotation）
                    var rotation = Transform.Rotation(Vector3d.VectorAngle(slabZ_v, slabInRect_v, Plane.WorldXY), Vector3d.ZAxis, slabInRect_p);
                    // finalwall_bottom の各 Curve に変換を適用
                    foreach (var curve in finalwall_bottom.Branch(path))
                    {
                        if (curve != null)
                        {
                            // 曲線を複製して変換
                            Curve transformedCurve = curve.DuplicateCurve();
                            // The translation must come first: it lands the slab start on the
                            // rotation centre, so the rotation then swings the curves around that
                            // shared point.
                            transformedCurve.Transform(translation); // 移動を適用
                            transformedCurve.Transform(rotation); // 回転を適用

                            // 結果に追加
                            finalwall_bottom_final2.Add(transformedCurve, path);
                        }
                    }
                }
            }
            // Output keeps each curve's original full path, not the shortened lookup path.
            return finalwall_bottom_final2;
        }
    }
}
