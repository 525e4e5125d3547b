/*
 * Static helpers that turn building geometry held in Grasshopper DataTrees into flat pieces laid
 * out on sheets. They move wall base curves between slab frames, pick the lowest or highest faces
 * in each branch, stack or extrude them by bounding-box heights, unroll walls into flat rectangles
 * with fold positions, and nest the pieces on sheets with labels. Most methods walk the input tree
 * path by path and write results under the same GH_Path. Trees passed together, such as breps with
 * bounding boxes, heights or frames, must therefore share branch paths, and where items are
 * matched by position they must also share order. Tol() supplies the tolerance for every
 * comparison.
 */
using Grasshopper;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Moves each branch of finalwall_bottom from the frame of its slab_z brep to the frame of
        /// the matching slab_inRectangle brep after that tree is re-keyed by label. A frame is the
        /// start point and unit direction of the first edge of the first brep in a branch. Curves
        /// are translated by the start-point difference, then rotated about world Z through sStart
        /// by the angle between the two directions. Paths missing from either frame tree are
        /// dropped from the output.
        /// </summary>
        internal static DataTree<Curve> Finalwall_bottom_terrain(DataTree<Brep> slab_z, DataTree<Brep> slab_inRectangle, DataTree<string> slab_label_index, DataTree<Curve> finalwall_bottom)
        {
            // === 提取 slab_z 第一条边的起点和方向 ===
            DataTree<Point3d> slab_z_starts = new DataTree<Point3d>();
            DataTree<Vector3d> slab_z_vectors = new DataTree<Vector3d>();

            // Only brepList[0] and its first edge define the frame, so an empty branch yields no
            // frame and its curves are skipped later.
            foreach (var path in slab_z.Paths)
            {
                List<Brep> brepList = slab_z.Branch(path);
                if (brepList == null || brepList.Count == 0) continue;

                BrepEdge edge = brepList[0].Edges[0]; // 第一条边
                Point3d start = edge.PointAtStart;
                Vector3d vec = edge.PointAtEnd - edge.PointAtStart;
                vec.Unitize();

                slab_z_starts.Add(start, path);
                slab_z_vectors.Add(vec, path);
            }

            // === 根据 slab_label_index 重排 slab_inRectangle ===
            DataTree<Brep> sortedSlabs = new DataTree<Brep>();
            foreach (var path in slab_inRectangle.Paths)
            {
                List<Brep> breps = slab_inRectangle.Branch(path);
                // Labels are matched to breps by position, so the label branch at the same path
                // needs at least as many items as the brep branch.
                List<string> labels = slab_label_index.Branch(path);

                for (int i = 0; i < breps.Count; i++)
                {
                    // The text before the first '-' is split on ';' into path indices. For example
                    // "0;2-5" gives "0;2", then {0,2}, then GH_Path {0;2}. Several breps with the
                    // same prefix end up in one branch in input order, and int.Parse throws on a
                    // non-numeric piece.
                    int[] idx = labels[i].Split('-')[0].Split(';').Select(int.Parse).ToArray();
                    sortedSlabs.Add(breps[i], new GH_Path(idx));
                }
            }

            // === 提取 sortedSlabs 第一条边的起点和方向 ===
            DataTree<Point3d> slab_starts = new DataTree<Point3d>();
            DataTree<Vector3d> slab_vectors = new DataTree<Vector3d>();

            // Only the first brep added to each re-keyed path sets its frame, so when labels
            // collide the later breps have no effect on placement.
            foreach (var path in sortedSlabs.Paths)
            {
                List<Brep> brepList = sortedSlabs.Branch(path);
                if (brepList == null || brepList.Count == 0) continue;

                BrepEdge edge = brepList[0].Edges[0]; // 第一条边
                Point3d start = edge.PointAtStart;
                Vector3d vec = edge.PointAtEnd - edge.PointAtStart;
                vec.Unitize();

                slab_starts.Add(start, path);
                slab_vectors.Add(vec, path);
            }

            // === 对 finalwall_bottom 的每条曲线做变换 ===
            DataTree<Curve> result = new DataTree<Curve>();
            foreach (var path in finalwall_bottom.Paths)
            {
                // Both frame trees must hold this path. Each holds exactly one point and one
                // vector per path, which is why index 0 is read below.
                if (!slab_z_starts.PathExists(path) || !slab_starts.PathExists(path)) continue;

                Point3d zStart = slab_z_starts.Branch(path)[0];
                Vector3d zVec = slab_z_vectors.Branch(path)[0];
                Point3d sStart = slab_starts.Branch(path)[0];
                Vector3d sVec = slab_vectors.Branch(path)[0];

                // 平移
                Transform t1 = Transform.Translation(sStart - zStart);

                // 旋转（绕 Z 轴，从 zVec → sVec）
                Transform t2 = Transform.Rotation(
                    Vector3d.VectorAngle(zVec, sVec, Plane.WorldXY),
                    Vector3d.ZAxis, // 直接用模型空间 Z 轴
                    sStart
                );

                // 遍历这一个分支内的多条曲线
                foreach (var crv in finalwall_bottom.Branch(path))
                {
                    if (crv == null) continue;

                    // The input curve is duplicated so the caller's tree keeps its original
                    // geometry.
                    Curve newCrv = crv.DuplicateCurve();
                    // Order matters: after t1 the old start point lies on sStart, which is the
                    // rotation centre of t2, so the curve turns about the slab corner. For
                    // example, zStart (0,0) with direction +X and sStart (10,5) with direction +Y
                    // gives a move of (10,5), then a +90° turn about (10,5).
                    newCrv.Transform(t1); // 先平移
                    newCrv.Transform(t2); // 再绕 Z 轴旋转

                    // 输出时保持分支结构
                    result.Add(newCrv, path);
                }
            }
            return result;
        }

        public class SurfaceData
        {
            public string Branch { get; set; }
            public string Vector { get; set; }
        }
        public partial class CurveData
        {
            public string Branch { get; set; }
            public string Vertices { get; set; }
            public string LoopType { get; set; }
        }
        /// <summary>
        /// Takes the upper output of AngleCalculation and keeps, per branch, the breps whose first
        /// vertex sits at the lowest first-vertex Z within Tol(). It then stacks copies of each
        /// kept brep from its bounding box's Min.Z upward in steps of thickness. For example, Min.Z
        /// 0, Max.Z 9 and thickness 3 give copies at Z 0, 3 and 6; 9 is excluded because the loop
        /// test is strict.
        /// </summary>
        internal static DataTree<Brep> Contour_building(DataTree<Brep> input, DataTree<BoundingBox> _boundingbox_building, double thickness)
        {
            DataTree<Brep> faceongrounds = AngleCalculation(input).upper;

            // 1️⃣ 筛选每个分支下Z值最低面
            DataTree<Brep> faceongroundlowest = new DataTree<Brep>();
            foreach (var path in faceongrounds.Paths)
            {
                var breps = faceongrounds.Branch(path);
                double minZ = double.MaxValue;

                // 先找出该分支中的最低 Z
                foreach (var brep in breps)
                {
                    // Only Vertices[0] is sampled, so a brep is judged by its first vertex, not by
                    // its true lowest point.
                    minZ = Math.Min(minZ, brep.Vertices[0].Location.Z);
                }

                // 添加所有 Z == minZ 的 Brep
                foreach (var brep in breps)
                {
                    // Every brep tied with the minimum within Tol() is kept, so several footprints
                    // at the same level all pass.
                    if (Math.Abs(brep.Vertices[0].Location.Z - minZ) < Tol())
                    {
                        faceongroundlowest.Add(brep, path);
                    }
                }
            }

            // 2️⃣ 根据分支结构向上延伸每个 Brep 至边界框顶
            DataTree<Brep> result = new DataTree<Brep>();

            foreach (var path in faceongroundlowest.Paths)
            {
                var breps = faceongroundlowest.Branch(path);

                for (int i = 0; i < breps.Count; i++)
                {
                    var sourceBrep = breps[i];
                    if (sourceBrep == null) continue;

                    // i indexes the filtered branch, so the bounding-box branch at this path must
                    // list one box per kept brep in the same order.
                    var bbox = _boundingbox_building.Branch(path)[i];
                    double minZ = bbox.Min.Z;
                    double maxZ = bbox.Max.Z;

                    // 从 minZ 向 maxZ 每隔 thickness 创建一个副本
                    int floorIndex = 0;
                    for (double liftZ = minZ; liftZ < maxZ; liftZ += thickness)
                    {
                        // The lift is measured from the source's first vertex, so each copy's
                        // first vertex lands exactly on liftZ whatever the source height.
                        Vector3d moveVec = new Vector3d(0, 0, liftZ - sourceBrep.Vertices[0].Location.Z);
                        Brep copy = sourceBrep.DuplicateBrep();
                        Transform move = Transform.Translation(moveVec);
                        copy.Transform(move);

                        result.Add(copy, path);
                        floorIndex++;
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Keeps the upper-output breps whose vertices all lie at the branch's highest Z, then
        /// splits each face by an offset of its outer loop. The offset is thickness in world XY,
        /// and the split produces a band along the edge and an inner piece. The piece with the
        /// larger total edge length goes to upper and the other to lower.
        /// </summary>
        internal static (DataTree<Brep> upper, DataTree<Brep> lower) OffsetThickness(DataTree<Brep> input, double thickness)
        {
            // 提取最高层面
            DataTree<Brep> faceongrounds = AngleCalculation(input).upper;

            DataTree<Brep> faceongroundHighest = new DataTree<Brep>();
            foreach (var path in faceongrounds.Paths)
            {
                var breps = faceongrounds.Branch(path);
                // maxZ is taken over every vertex of every brep in the branch, not only the first
                // vertex.
                double maxZ = double.MinValue;

                // 先找出该分支中的最高 Z
                foreach (var brep in breps)
                {
                    foreach (var vertex in brep.Vertices)
                    {
                        maxZ = Math.Max(maxZ, vertex.Location.Z);
                    }
                }

                // 遍历每个 Brep，判断是否所有顶点 Z 都等于 maxZ
                foreach (var brep in breps)
                {
                    bool allAtMaxZ = true;
                    foreach (var vertex in brep.Vertices)
                    {
                        // A single vertex more than Tol() away from maxZ excludes the whole brep,
                        // so only flat breps lying at the top level pass.
                        if (Math.Abs(vertex.Location.Z - maxZ) > Tol())
                        {
                            allAtMaxZ = false;
                            break;
                        }
                    }

                    if (allAtMaxZ)
                    {
                        faceongroundHighest.Add(brep, path);
                    }
                }
            }

            DataTree<Brep> upperFaces = new DataTree<Brep>();
            DataTree<Brep> lowerFaces = new DataTree<Brep>();

            // 分离两层面
            foreach (var path in faceongroundHighest.Paths)
            {
                var breps = faceongroundHighest.Branch(path);
                foreach (var brep in breps)
                {
                    foreach (var face in brep.Faces)
                    {
                        // 外轮廓
                        Curve outer = face.OuterLoop.To3dCurve();

                        // 内侧偏移（-offset） 外侧偏移
                        Curve[] innerCurves = outer.Offset(Plane.WorldXY, thickness, Tol(), CurveOffsetCornerStyle.Sharp);
                        // Offset is tried in both directions because its sign does not fix which
                        // side is inward. Only the first curve of each result is compared.
                        Curve[] outerCurves = outer.Offset(Plane.WorldXY, -thickness, Tol(), CurveOffsetCornerStyle.Sharp);

                        if (innerCurves != null && outerCurves != null)
                        {
                            // The shorter of the two offsets is chosen as the split curve; for a
                            // closed outline this is the one lying inside.
                            Curve boundaryCrv = innerCurves[0].GetLength() < outerCurves[0].GetLength() ? innerCurves[0] : outerCurves[0];

                            // 复制该面
                            Brep copyFace = face.DuplicateFace(false);

                            // 用内偏移曲线裁切这个面
                            Brep[] split = copyFace.Split(new Curve[] { boundaryCrv }, Tol());

                            // 可能会裁出两个片段：内侧圆环面 和 外部环状面
                            if (split != null && split.Length >= 2)
                            {
                                // 用边长总和判断哪个是“较大的/较小的”
                                double area0 = split[0].Edges.Sum(e => e.GetLength());
                                // The band's edges include both the outer loop and the cut curve,
                                // so its sum is larger. For example, a 10×10 square offset by 1
                                // gives an inner 8×8 piece with sum 32, while the band has 40 + 32
                                // = 72 and goes to upper. When the split yields fewer than two
                                // pieces, the face adds nothing.
                                double area1 = split[1].Edges.Sum(e => e.GetLength());

                                if (area0 > area1)
                                {
                                    upperFaces.Add(split[0], path);
                                    lowerFaces.Add(split[1], path);
                                }
                                else
                                {
                                    upperFaces.Add(split[1], path);
                                    lowerFaces.Add(split[0], path);
                                }
                            }
                        }
                    }
                }
            }
            return (upperFaces, lowerFaces);
        }

        /// <summary>
        /// Extrudes the first face of every brep in a branch downward by the Z extent of the first
        /// bounding box at the same path. For example, Min.Z 0 and Max.Z 12 give the vector
        /// (0,0,-12). The extrusion path starts at the origin, so only its vector matters, and the
        /// true argument caps the result.
        /// </summary>
        internal static DataTree<Brep> ExtrudeByHeight(DataTree<Brep> input, DataTree<BoundingBox> _boundingbox_building) {

            DataTree<Brep> extrudeBreps = new DataTree<Brep>();

            // 按 path 遍历 input 和 _boundingbox_building
            foreach (var path in input.Paths)
            {
                BoundingBox bbox = _boundingbox_building.Branch(path)[0];

                // 拉伸向量 = 包围盒Z轴方向（从Max.Z到Min.Z，一个整体）
                Vector3d extrudeVec = new Vector3d(0, 0, bbox.Min.Z - bbox.Max.Z);

                foreach (var brep in input.Branch(path))
                {
                    // 用第一个面来创建拉伸
                    Brep extrudedBrep = brep.Faces[0].CreateExtrusion(new LineCurve(Point3d.Origin, Point3d.Origin + extrudeVec), true);

                    // Failed extrusions are skipped, so an output branch can hold fewer breps than
                    // its input.
                    if (extrudedBrep != null)
                    {
                        extrudeBreps.Add(extrudedBrep, path);
                    }
                }
            }
            return extrudeBreps;
        }

        // ---- 计算每条曲线上多段线拐点的归一化位置（0..1，按弧长） ----
        internal static DataTree<double> ExtractVertex(DataTree<Curve> input)
        {
            // Only curves that convert to a polyline contribute. Each vertex is projected back
            // with ClosestPoint, and the arc length up to that parameter is divided by the total
            // length. Values within Tol() of 0 or 1 are dropped, leaving the interior corners. For
            // example, an L polyline with legs 3 and 7 gives the single value 0.3. All curves in a
            // branch append to the same output branch.
            DataTree<double> tPos = new DataTree<double>();

            // 保护：如果没连 Brep / Curve，返回空树直接结束
            if (input == null) { return tPos; }

            foreach (var path in input.Paths)
            {
                var curves = input.Branch(path);

                foreach (var c in curves)
                {
                    if (c == null) continue;

                    // 取多段线顶点，这里不关心线段本身，只关心“拐点”位置
                    if (!c.TryGetPolyline(out var poly)) continue;

                    var L = c.GetLength();
                    // Skipping near-zero lengths keeps the division by L below finite.
                    if (L <= Tol()) continue;

                    foreach (var p in poly)
                    {
                        // A vertex whose closest-point search fails is skipped rather than
                        // stopping the curve.
                        if (!c.ClosestPoint(p, out var tHit)) continue;

                        //从曲线起点到 tHit 的路径长度
                        double s = c.GetLength(new Interval(c.Domain.Min, tHit));

                        // 标准化到 0..1
                        double u = s / L;

                        // 丢掉接近端点或者太靠近的
                        if (u <= Tol() || u >= 1 - Tol()) continue;

                        tPos.Add(u, path);
                    }
                }
            }
            return tPos;
        }

        /// <summary>
        /// Each box gives its absolute Z extent under the same path and in the same order, so the
        /// output lines up item for item with the input.
        /// </summary>
        internal static DataTree<double> BoundingBoxHeight(DataTree<BoundingBox> input)
        {
            DataTree<double> boundingBoxHeightMap = new DataTree<double>();

            // 保护：如果没连 Brep / Curve，返回空树直接结束
            if (input == null) { return boundingBoxHeightMap; }

            foreach (var path in input.Paths)
            {
                var bboxes = input.Branch(path);

                foreach (var bbox in bboxes)
                {
                    boundingBoxHeightMap.Add(Math.Abs(bbox.Max.Z - bbox.Min.Z), path);
                }
            }

            return boundingBoxHeightMap;
        }

        /// <summary>
        /// The first height in the matching branch applies to every brep in that branch, and
        /// downward only flips the sign of the Z vector. The first face of each brep is extruded
        /// along a line from the origin with caps, so the output holds solids.
        /// </summary>
        internal static DataTree<Brep> ExtrudeHeight(DataTree<Brep> input, DataTree<double> heights, bool downward)
        {
            DataTree<Brep> lines = new DataTree<Brep>();

            // 保护：如果没连 Brep / Curve，返回空树直接结束
            if (input == null) { return lines; }

            foreach (var path in input.Paths)
            {
                // The heights tree must contain every input path with at least one value.
                var height = heights.Branch(path)[0];
                var breps = input.Branch(path);

                for (int i = 0; i < breps.Count; i++)
                {

                    var brep = breps[i];
                    if (brep == null) continue;

                    // 向下方向的拉伸向量
                    var direction = downward ? new Vector3d(0, 0, -height) : new Vector3d(0, 0, height);

                    // 拉伸第一个面
                    var extruded = brep.Faces[0].CreateExtrusion(new Line(Point3d.Origin, direction).ToNurbsCurve(), true);

                    if (extruded != null)
                        lines.Add(extruded, path);

                }
            }

            return lines;
        }

        /// <summary>
        /// For each branch, builds a flat rectangle in world XY at the origin. Its X extent is the
        /// first curve's length and its Y extent is the branch's first height, giving the wall
        /// unrolled. For example, length 120 and height 30 give corners (0,0), (120,0), (120,30)
        /// and (0,30). The frame is WorldXY for every branch, and the third output receives the
        /// curve length.
        /// </summary>
        internal static (DataTree<Brep> rect, DataTree<Plane> frame, DataTree<double> height) BuildWallRects(
         DataTree<Curve> openCrv, DataTree<double> heights)
        {
            var rect = new DataTree<Brep>();
            var frame = new DataTree<Plane>();
            var rectHeight = new DataTree<double>();

            foreach (var path in openCrv.Paths)
            {
                var curveList = openCrv.Branch(path);
                // Only the first curve of a branch is used; an empty branch or a null first curve
                // yields no rectangle, frame or value.
                if (curveList.Count == 0 || curveList[0] == null) continue;

                double length = curveList[0].GetLength();
                double height = heights.Branch(path)[0];

                // 定义一个标准坐标系（全局 WorldXY 对齐）
                var pl = Plane.WorldXY;
                var corners = new Point3d[] {
                    new Point3d(0, 0, 0),
                    new Point3d(length, 0, 0),
                    new Point3d(length, height, 0),
                    new Point3d(0, height, 0)
                };

                var br = Brep.CreateFromCornerPoints(corners[0], corners[1], corners[2], corners[3], Tol());
                rect.Add(br, path);
                frame.Add(pl, path);
                rectHeight.Add(length, path);
            }

            return (rect, frame, rectHeight);
        }

        /// 表示一个矩形（Brep）及其上下文信息
        internal class SheetItem
        {
            public Brep Brep;
            /// <summary>
            /// W and H are the world-XY bounding-box width and height, measured when the item is
            /// built in NestBuilding.
            /// </summary>
            public double W;
            public double H;
            /// <summary>
            /// Read in NestBuilding; when true, the piece is turned +90° about Z at its
            /// bounding-box minimum before it is moved.
            /// </summary>
            public bool Rotated;
            /// <summary>
            /// The first index of Path and Index together form the sheet label "path-index".
            /// </summary>
            public GH_Path Path;
            public int Index;
            /// <summary>
            /// Stays Unset for root items; wall items get their frame, or WorldXY when no frame is
            /// supplied.
            /// </summary>
            public Plane Frame = Plane.Unset;
        }

        /// 表示一个物体在某张原料（sheet）上的最终放置结果
        internal class PlacedItem
        {
            public SheetItem Item;    // 引用的物体
            public double X;          // 在 sheet 坐标系下的位置 X
            public double Y;          // 在 sheet 坐标系下的位置 Y
            /// <summary>
            /// Wall items have this shifted after placement so their sheets follow the root sheets.
            /// </summary>
            public int SheetIndex;    // 属于第几张板
        }

        // ---- 在 Brep 顶面中心生成矩形板并排 ----
        internal static (DataTree<Brep> nestedBuilding, DataTree<Curve> nestedSheet, DataTree<TextEntity> nestedText,
                         DataTree<Brep> nestedWall, DataTree<Plane> nestedWallPlanes)
            NestBuilding(
                DataTree<Brep> widSrf_final,
                DataTree<Plane> frames,
                DataTree<Brep> flattenBrep_crv,
                double length, 
                double width,
                BoundingBox globalBB)
        {
            // --- 输出容器 ---
            var nestedBuilding = new DataTree<Brep>();
            // Outputs are filled only in the final placement loop: sheet outlines, root-branch
            // pieces and all labels are keyed by sheet path {s}. Wall pieces are keyed by sheet,
            // and their moved frames by the original item path.
            var nestedSheet = new DataTree<Curve>();
            var nestedText = new DataTree<TextEntity>();
            var nestedWall = new DataTree<Brep>();
            var nestedWallPlanes = new DataTree<Plane>();

            // 输入检查：如果没有墙面输入，直接返回
            if (widSrf_final == null || widSrf_final.DataCount == 0)
            {
                return (nestedBuilding, nestedSheet, nestedText, nestedWall, nestedWallPlanes);
            }

            // --- 1) 构建用于 BL 排布的输入：先放根目录分支(Path 0)，再放其余分支 ---
            // 根分支：对应 GH 里第一个输入 flattenBrep_crv
            var srcRootZero = new List<SheetItem>();

            // 记录非根分支的“下一个 index”偏移，方便最后拼回 index
            var persistent = new Dictionary<string, int>();

            // 1.1 add source -> PathIndex[0]（如果有）
            if (flattenBrep_crv != null)
            {
                // Root items are numbered from 0 within each path. persistent stores the count per
                // path so wall items under the same path continue the numbering. For example,
                // three root breps in {2} take 0, 1 and 2, and walls in {2} are then labelled 2-3,
                // 2-4 and so on.
                foreach (var p in flattenBrep_crv.Paths)
                {
                    int idx = 0;
                    foreach (var b in flattenBrep_crv.Branch(p))
                    {
                        var bb = b.GetBoundingBox(true);
                        double w = (bb.Max.X - bb.Min.X);
                        double h = (bb.Max.Y - bb.Min.Y);
                        srcRootZero.Add(new SheetItem { Brep = b, W = w, H = h, Path = p, Index = idx++ });
                    }
                    persistent[p.ToString()] = idx; // 从下一个 index 之后的值复制给其它分支
                }
            }

            // 1.2 then add wall -> 展开为一个列表，并按顺序继续 index 序列
            var srcRest = new List<SheetItem>();
            foreach (var path in widSrf_final.Paths)
            {
                // Paths are matched by their string form; a wall path with no root entry starts
                // its numbering at 0.
                int start_index_for_branch = persistent.TryGetValue(path.ToString(), out var idx) ? idx : 0;

                var breps = widSrf_final.Branch(path);
                // Frames are matched to breps by position; a missing frame branch or a short one
                // falls back to WorldXY.
                var plnList = (frames != null) ? frames.Branch(path) : null;

                for (int i = 0; i < breps.Count; i++)
                {
                    var br = breps[i];
                    var bb = br.GetBoundingBox(true);
                    double w = (bb.Max.X - bb.Min.X);
                    double h = (bb.Max.Y - bb.Min.Y);

                    srcRest.Add(new SheetItem
                    {
                        Brep = br,
                        W = w,
                        H = h,
                        Path = path,
                        Index = start_index_for_branch,
                        Frame = (plnList != null && i < plnList.Count) ? plnList[i] : Plane.WorldXY
                    });

                    start_index_for_branch++; // 该分支内顺序递增
                }
            }

            // --- 2) 两次 BL 排布 ---
            const double padding = 30.0;
            // padding is removed from both sides of the sheet for placement, so 600×400 sheets
            // leave 540×340. gap serves as the item margin, the space between sheets and the
            // offset above globalBB.
            const double gap = 20.0;

            // 第一次：不旋转（4 方向），用于根分支 index 0 的内容
            var placedZero = BL_Place_NoRotate(
                srcRootZero,
                length: length - padding * 2,
                width: width  - padding * 2,
                margin: gap,
                startSheetIndex: -1 // 自动按单根长度算
            );

            // 取 BL0 的最大板号，供第二次排布做偏移
            int maxSheetsFromZero = placedZero.Count > 0 ? placedZero.Max(p => p.SheetIndex) : -1;

            // 第二次：允许旋转，用于其余分支
            var placedRest = BL_Place(
                srcRest,
                length: length - padding * 2,
                width: width  - padding * 2,
                margin: gap);

            // 其余分支整体顺延 sheet 序号
            foreach (var pr in placedRest)
                pr.SheetIndex += (maxSheetsFromZero + 1);

            // 合并两个结果
            var placed = new List<PlacedItem>();
            // Root pieces use sheets 0 to maxSheetsFromZero, and wall sheets are shifted past
            // them. With no root pieces the maximum is -1, so walls start at sheet 0; if root
            // pieces used sheets 0 and 1, walls start at sheet 2.
            placed.AddRange(placedRest);
            placed.AddRange(placedZero);

            if (placed.Count == 0)
            {
                return (nestedBuilding, nestedSheet, nestedText, nestedWall, nestedWallPlanes);
            }

            // An outline is drawn for every index up to the highest used, including any index that
            // holds no piece.
            int sheetsUsed = placed.Max(p => p.SheetIndex) + 1;

            // --- 3) 在对象层平移到每块矩形板，并生成矩形板轮廓 + 名称标注 ---
            // 给第 s 张板建立一个坐标系 planeS（WorldXY 平移）
            for (int s = 0; s < sheetsUsed; s++)
            {
                var pathS = new GH_Path(s);

                // Sheets run in a row along +X, each shifted by length + gap, and sit gap above
                // the top Y of globalBB. For example, sheet 2 with length 600 and gap 20 starts
                // 1240 to the right of globalBB.Min.X.
                double offsetX = s * (length + gap);
                var bb = globalBB;
                var ptBottomLeft   = new Point3d(bb.Min.X + offsetX, bb.Max.Y + gap, bb.Min.Z); // 左下
                var planeS         = new Plane(ptBottomLeft, Vector3d.XAxis, Vector3d.YAxis);

                // 1) 外框（到原料）
                var rectS = new Rectangle3d(planeS, length, width);
                // The outline uses the full length × width, so the padding margin lies inside it.
                nestedSheet.Add(rectS.ToNurbsCurve(), pathS);

                // -------- 非旋转：根分支内容 ---------
                var itemsThisSheetZero = placedZero.Where(p => p.SheetIndex == s);
                foreach (var pr in itemsThisSheetZero)
                {
                    // 对象层平移量：sheet 坐标系 + 该物体在 sheet 中的 (X, Y) + padding - 物体自身 bbox.min
                    var item = pr.Item;
                    var moved = item.Brep.DuplicateBrep();
                    var bbLoc = moved.GetBoundingBox(true);

                    // Moves the copy's bounding-box minimum to the sheet corner plus padding plus
                    // the placed (X, Y), leaving Z unchanged. For example, a corner at (0,420),
                    // placement (50,0) and a piece min at (5,5) give a move of (75,445,0).
                    var vSelf = new Vector3d(
                        (ptBottomLeft.X + padding + pr.X - bbLoc.Min.X),
                        (ptBottomLeft.Y + padding + pr.Y - bbLoc.Min.Y),
                        0.0);

                    moved.Transform(Transform.Translation(vSelf));
                    nestedWall.Add(moved, pathS);

                    // 名称标注（放在该物体上方 +12mm）
                    var tbox = moved.GetBoundingBox(true);
                    // The label sits 12 units above the piece's top edge, aligned with its left
                    // side.
                    var basePt = new Point3d(tbox.Min.X, tbox.Max.Y + 12.0, tbox.Min.Z);
                    var text = new TextEntity();
                    text.Plane = new Plane(basePt, Vector3d.ZAxis);
                    text.PlainText = $"{item.Path.Indices[0]}-{item.Index}";
                    text.TextHeight = 7.0;
                    nestedText.Add(text, pathS);
                }

                // -------- 可旋转：墙面内容 ---------
                var itemsThisSheetRest = placedRest.Where(p => p.SheetIndex == s);
                foreach (var pr in itemsThisSheetRest)
                {
                    var item = pr.Item;
                    var moved = item.Brep.DuplicateBrep();
                    // Plane is a struct, so localPlane is a copy and transforming it leaves
                    // item.Frame untouched.
                    var localPlane = item.Frame; // ← 原始坐标系

                    var bbLoc = moved.GetBoundingBox(true);

                    // （1）物体存在旋转，先旋转
                    if (item.Rotated)
                    {
                        // The rotation centre is the bounding-box minimum. The box is measured
                        // again afterwards because the turn moves the minimum, and the translation
                        // below relies on the new one.
                        var rot = Transform.Rotation(+Math.PI / 2.0, Vector3d.ZAxis, new Point3d(bbLoc.Min.X, bbLoc.Min.Y, bbLoc.Min.Z));
                        moved.Transform(rot);
                        localPlane.Transform(rot);
                        bbLoc = moved.GetBoundingBox(true);
                    }

                    // （2）再移动到目标坐标系
                    var vSelf = new Vector3d(
                        (ptBottomLeft.X + padding + pr.X - bbLoc.Min.X),
                        (ptBottomLeft.Y + padding + pr.Y - bbLoc.Min.Y),
                        0.0);

                    var xform = Transform.Translation(vSelf);
                    moved.Transform(xform);
                    // The frame receives the same rotation and translation as the piece, so it
                    // stays fixed to the placed wall.
                    localPlane.Transform(xform);

                    // （3）添加
                    nestedBuilding.Add(moved, pathS);
                    // Frames go under the item's original path rather than the sheet path, so they
                    // can be matched back to their source wall.
                    nestedWallPlanes.Add(localPlane, item.Path);

                    // 名称标注（放在该物体上方 +12mm）
                    var tbox = moved.GetBoundingBox(true);
                    var basePt = new Point3d(tbox.Min.X, tbox.Max.Y + 12.0, tbox.Min.Z);
                    var text = new TextEntity();
                    text.Plane = new Plane(basePt, Vector3d.ZAxis);
                    text.PlainText = $"{item.Path.Indices[0]}-{item.Index}";
                    text.TextHeight = 7.0;
                    nestedText.Add(text, pathS);
                }
            }

        return (nestedBuilding, nestedSheet, nestedText, nestedWall, nestedWallPlanes);

        }

        internal static (DataTree<Curve> wallEngrave, DataTree<Brep> wallCut) BuildWallEngraveAndCut(
            DataTree<Plane> frames, DataTree<double> lengths, DataTree<double> tBreak, DataTree<double> heights, double laser_tolerance)
        {
            var wallEngrave = new DataTree<Curve>();
            var wallCut = new DataTree<Brep>();

            if (frames == null) { return (wallEngrave, wallCut); }

            foreach (var path in frames.Paths)
            {
                // Empty frame branches are skipped; lengths, heights and tBreak must hold each
                // remaining path.
                if (frames.Branch(path).Count == 0) continue;

                var f = frames.Branch(path)[0];
                var len = lengths.Branch(path)[0];
                var h = heights.Branch(path)[0];

                var origin = f.Origin;
                var offsetY = f.YAxis * h;

                var lineA = new Line(origin, origin + f.XAxis * len);
                var lineB = new Line(origin + offsetY, origin + f.XAxis * len + offsetY);

                // 刻线（折点位置）
                foreach (var x in tBreak.Branch(path))
                {
                    var pA = lineA.PointAt(x);
                    var pB = lineB.PointAt(x);
                    wallEngrave.Add(new LineCurve(pA, pB), path);
                }

                // 切面
                var offsetLeft = -f.XAxis * laser_tolerance / 2.0;
                var offsetRight = f.XAxis * laser_tolerance / 2.0;

                // With len 120 and laser_tolerance 0.2, the corners span 120.2 along X, while Y
                // stays exactly h.
                Point3d ptCutA = origin + offsetLeft;
                Point3d ptCutB = origin + f.XAxis * len + offsetRight;
                Point3d ptCutC = ptCutB + offsetY;
                Point3d ptCutD = ptCutA + offsetY;

                // A null result from CreateFromCornerPoints adds no cut for that path, but its
                // engrave lines are still kept.
                var cutBrep = Brep.CreateFromCornerPoints(ptCutA, ptCutB, ptCutC, ptCutD, Tol());
                if (cutBrep != null)
                    wallCut.Add(cutBrep, path);
            }

            return (wallEngrave, wallCut);

        }

        }
}
