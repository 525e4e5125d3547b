using CyneDor;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace melmevan.Tests
{
    /// <summary>The rules the jobs rest on, through SharedMethods as the processors call it.</summary>
    public class RuleTests
    {
        private static Brep Flat(double w, double h) => Models.Face(new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(w, h, 0), new Point3d(0, h, 0));

        private static Brep FlatWithHole(double size, double hole0, double hole1)
        {
            var outer = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(size, 0, 0), new Point3d(size, size, 0), new Point3d(0, size, 0), new Point3d(0, 0, 0) });
            var inner = new PolylineCurve(new[] { new Point3d(hole0, hole0, 0), new Point3d(hole1, hole0, 0), new Point3d(hole1, hole1, 0), new Point3d(hole0, hole1, 0), new Point3d(hole0, hole0, 0) });
            return Brep.CreatePlanarBreps(new Curve[] { outer, inner }, 0.001)[0];
        }

        [Fact]
        public void NestingLabelsPiecesPathIndexInsideTheirSheetsAndASmallerSheetTakesMoreSheets()
        {
            Models.NewDoc();
            var pieces = Models.Tree(Flat(100, 50), Flat(100, 50), Flat(100, 50));
            var globalBox = new BoundingBox(0, 0, 0, 100, 100, 10);

            var (nested, sheets, texts, _, _) = SharedMethods.NestBreps(pieces, null, 400, 200, globalBox);
            var (_, smallSheets, _, _, _) = SharedMethods.NestBreps(pieces, null, 170, 120, globalBox);

            var sheet = Assert.Single(sheets.AllData());
            Assert.Equal(3, smallSheets.DataCount);
            Assert.Equal(new[] { "0-0", "1-0", "2-0" }, texts.AllData().Select(t => t.PlainText).OrderBy(t => t));
            var sheetBox = sheet.GetBoundingBox(true);
            Assert.Equal(120, sheetBox.Min.Y);
            foreach (var piece in nested.AllData())
                Assert.True(sheetBox.Contains(piece.GetBoundingBox(true)));
            Assert.Equal(3, SharedMethods.NestBreps(null, pieces, 400, 200, globalBox).nonOrientatedBrep.DataCount);
        }

        [Fact]
        public void SplittingToTheSheetSizeCutsFarFromTheOriginAndKeepsEachPieceInItsOwnBranch()
        {
            Models.NewDoc();
            var branch = new DataTree<Brep>();
            branch.AddRange(new[]
            {
                Models.Face(new Point3d(0, 100000, 0), new Point3d(1000, 100000, 0), new Point3d(1000, 100100, 0), new Point3d(0, 100100, 0)),
                Models.Face(new Point3d(2000, 100000, 0), new Point3d(3000, 100000, 0), new Point3d(3000, 100100, 0), new Point3d(2000, 100100, 0)),
            }, new GH_Path(0));

            var pieces = SharedMethods.SpliteUntilSizeIn(branch, 600, 400);

            Assert.Equal(5, pieces.DataCount);
            Assert.All(pieces.Branches, b => Assert.Single(b));
        }

        [Fact]
        public void SimplifiedPolylinesKeepTheEndsOfAnOpenRunAndTheirTurningPoints()
        {
            Models.NewDoc();
            var turning = new DataTree<Curve>();
            turning.Add(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(5, 0, 0) }));

            Assert.True(SharedMethods.CleanOutlineCurve(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(5, 0, 0), new Point3d(10, 0, 0) }), out Curve straight));
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0) }, new[] { straight.PointAtStart, straight.PointAtEnd });
            Assert.Equal(15, SharedMethods.CleanCrv(turning).AllData().Single().GetLength(), 6);
        }

        [Fact]
        public void UnionLeavesTheCallersBrepsAsTheyWere()
        {
            Models.NewDoc();
            var twoFaces = Brep.JoinBreps(new[] { Flat(10, 10), Models.Face(new Point3d(10, 0, 0), new Point3d(20, 0, 0), new Point3d(20, 10, 0), new Point3d(10, 10, 0)) }, 0.001).Single();

            SharedMethods.Union(Models.Tree(twoFaces));

            Assert.Equal(2, twoFaces.Faces.Count);
        }

        [Fact]
        public void PointsWithNoCurveInTheirBranchAreUntouched()
        {
            Models.NewDoc();
            var points = new DataTree<Point3d>();
            points.Add(new Point3d(0, 0, 0), new GH_Path(0));
            points.Add(new Point3d(5, 5, 0), new GH_Path(1));
            var curves = new DataTree<Curve>();
            curves.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), new GH_Path(0));

            var (touched, untouched) = SharedMethods.PtTouchToCrv(points, curves);

            Assert.Equal(new Point3d(0, 0, 0), touched.AllData().Single());
            Assert.Equal(new Point3d(5, 5, 0), untouched.Branch(new GH_Path(1)).Single());
        }

        [Fact]
        public void BottomLeftPlacementRotatesToFitOpensNewSheetsAndLinesUpOversizedPieces()
        {
            var tall = new SharedMethods.SheetItem { W = 40, H = 100, Path = new GH_Path(0) };
            var wide = new SharedMethods.SheetItem { W = 100, H = 40, Path = new GH_Path(1) };
            var second = new SharedMethods.SheetItem { W = 100, H = 40, Path = new GH_Path(2) };
            var huge = new SharedMethods.SheetItem { W = 300, H = 300, Path = new GH_Path(3) };

            var placed = SharedMethods.BL_Place(new List<SharedMethods.SheetItem> { tall, wide, second, huge }, 120, 60, 10);

            Assert.True(placed.Single(p => p.Item == tall).Item.Rotated);
            Assert.Equal(0, placed.Single(p => p.Item == tall).SheetIndex);
            Assert.Equal(1, placed.Single(p => p.Item == wide).SheetIndex);
            Assert.Equal(2, placed.Single(p => p.Item == second).SheetIndex);
            var overflow = placed.Single(p => p.Item == huge);
            Assert.Equal(placed.Max(p => p.SheetIndex), overflow.SheetIndex);
            Assert.Equal(0, overflow.Y);
            Assert.False(huge.Rotated);
        }

        [Fact]
        public void ScaleAndMoveScalesAndMovesEverythingToTheOrigin()
        {
            var walls = Models.Tree(Models.Box(1000, 2000, 500, 3000, 2200, 3500));
            var slab = Models.Tree(Models.Box(1000, 2000, 3500, 3000, 4000, 3700));
            var empty = new DataTree<Brep>();

            var result = SharedMethods.ScaleAndMove(walls, empty, empty, empty, empty, empty, slab, empty, empty, null, 0.01);

            var wall = result.Item1.AllData().Single().GetBoundingBox(true);
            Assert.Equal(new Point3d(0, 0, 0), wall.Min);
            Assert.Equal(new Point3d(20, 2, 30), wall.Max);
            Assert.Equal(new Point3d(20, 20, 32), result.Item11.Max);
            Assert.Equal(wall.Max, result.Item12.AllData().Single().Max);
            Assert.Equal(0, result.Item10.DataCount);
        }

        [Theory]
        [InlineData("x", 5, 0, 0)]
        [InlineData("Y", 0, 5, 0)]
        [InlineData("z", 0, 0, 5)]
        public void MoveObjectMovesAlongTheNamedAxis(string axis, double x, double y, double z)
        {
            var moved = SharedMethods.MoveObject(Models.Tree(Models.Box(0, 0, 0, 1, 1, 1)), axis, 5);

            Assert.Equal(new Point3d(x, y, z), moved.AllData().Single().GetBoundingBox(true).Min);
        }

        [Fact]
        public void UpperBranchGivesEachItemItsOwnBranchAndLowerBranchGathersThemBack()
        {
            var tree = new DataTree<int>();
            tree.AddRange(new[] { 7, 8 }, new GH_Path(2));

            var upper = SharedMethods.UpperBranch(tree);
            var lower = SharedMethods.LowerBranch(upper);

            Assert.Equal(new[] { "{2;0}", "{2;1}" }, upper.Paths.Select(p => p.ToString()));
            Assert.Equal(8, upper.Branch(new GH_Path(2, 1)).Single());
            Assert.Equal(new[] { 7, 8 }, lower.Branch(new GH_Path(2)));
            Assert.Equal(new[] { 7, 8 }, SharedMethods.LowerBranch(tree).Branch(new GH_Path(2)));
        }

        [Fact]
        public void KerfOffsetGrowsTheOuterLoopAndShrinksHoles()
        {
            Models.NewDoc();

            var offset = SharedMethods.OffsetFlatBreps(Models.Tree(FlatWithHole(10, 4, 6)), 0.2).AllData().Single();

            var (outs, ins) = SharedMethods.Sort_InOrOut(Models.Tree(offset));
            Assert.Equal(40.8, outs.AllData().Single().GetLength(), 6);
            Assert.Equal(7.2, ins.AllData().Single().GetLength(), 6);
        }

        [Fact]
        public void SortInOrOutSeparatesOuterLoopsFromHoles()
        {
            var (outs, ins) = SharedMethods.Sort_InOrOut(Models.Tree(FlatWithHole(10, 4, 6), Flat(3, 3)));

            Assert.Equal(new[] { 40.0, 12.0 }, outs.AllData().Select(c => c.GetLength()));
            Assert.Equal(8.0, ins.AllData().Single().GetLength());
            Assert.Equal(new[] { "{0}", "{1}" }, outs.Paths.Select(p => p.ToString()));
        }

        [Fact]
        public void BakingMakesTheLayerPathsTheCodeAsksFor()
        {
            var doc = Models.NewDoc();
            var breps = new DataTree<Brep>();
            breps.AddRange(new[] { Models.Box(0, 0, 0, 1, 1, 1), Models.Box(2, 0, 0, 3, 1, 1) }, new GH_Path(3));
            var curves = new DataTree<Curve>();
            curves.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)));
            var texts = new DataTree<TextEntity>();
            texts.Add(new TextEntity { PlainText = "3-0" });

            SharedMethods.BakeObject(breps, "Walls", "LaserCuttingDrawings_3D modeling");
            SharedMethods.BakeObject(breps, "Walls", "LaserCuttingDrawings_3D modeling");
            SharedMethods.PaintCrv(curves, "LaserCuttingDrawings", "EngraveCrv", (0, 0, 255));
            SharedMethods.PaintText(texts, "LaserCuttingDrawings", "Text", (0, 0, 0));

            var baked = Models.Baked(doc);
            Assert.Equal(2, baked["LaserCuttingDrawings_3D modeling::Walls::3-0"]);
            Assert.Equal(2, baked["LaserCuttingDrawings_3D modeling::Walls::3-1"]);
            Assert.Equal(1, baked["LaserCuttingDrawings::EngraveCrv"]);
            Assert.Equal(1, baked["LaserCuttingDrawings::Text"]);
            Assert.Equal(1, doc.Layers.Count(l => l.FullPath == "LaserCuttingDrawings_3D modeling::Walls"));
            Assert.Equal(System.Drawing.Color.FromArgb(0, 0, 255), doc.Layers.Single(l => l.FullPath == "LaserCuttingDrawings::EngraveCrv").Color);
        }

        [Fact]
        public void SurfaceDataExtractorWritesFacesLoopsAndHeightsAsJson()
        {
            Models.NewDoc();
            var box = Models.Tree(Models.Box(0, 0, 0, 10, 2, 30));

            var (surfaces, curves) = SharedMethods.SurfaceDataExtractor.ExtractWall(box);
            var heights = SharedMethods.SurfaceDataExtractor.ExtractCrvWall(box).heights;
            var slab = JArray.Parse(SharedMethods.SurfaceDataExtractor.ExtractSlab(Models.Tree(FlatWithHole(10, 4, 6))));

            var faces = JArray.Parse(surfaces);
            Assert.Equal(6, faces.Count);
            Assert.Contains(faces, f => (string)f["Vector"] == "0,0,1" && (string)f["Branch"] == "{0}");
            Assert.Equal(6, JArray.Parse(curves).Count);
            Assert.Equal(30.0, (double)JArray.Parse(heights)[0]["Height"]);
            Assert.Equal(new[] { "Outer", "Inner" }, slab.Select(c => (string)c["LoopType"]));
            Assert.Contains("4,4,0", (string)slab[1]["Vertices"]);
            Assert.Contains("6,6,0", (string)slab[1]["Vertices"]);
        }

        [Fact]
        public void SurfaceDataExtractorWritesDotDecimalsWhateverTheMachinesCulture()
        {
            Models.NewDoc();
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var roof = JArray.Parse(SharedMethods.SurfaceDataExtractor.ExtractRoof(Models.Tree(Models.Face(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 10), new Point3d(0, 10, 10)))));
                var slab = JArray.Parse(SharedMethods.SurfaceDataExtractor.ExtractSlab(Models.Tree(FlatWithHole(10, 4.5, 6))));

                Assert.Equal("0,-0.707107,0.707107", (string)roof[0]["Vector"]);
                Assert.Equal("4.5,4.5,0;4.5,6,0;6,6,0;6,4.5,0;4.5,4.5,0", (string)slab[1]["Vertices"]);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CornersAreSortedByTheAngleBetweenTheirTwoEdges()
        {
            var poly = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 5, 0), new Point3d(-5, 5, 0), new Point3d(0, 0, 0) });
            var corners = new DataTree<(Point3d, int, int, Polyline)>();
            corners.Add((poly[0], 0, 4, poly), new GH_Path(0));
            corners.Add((poly[1], 1, 4, poly), new GH_Path(0));
            corners.Add((poly[3], 3, 4, poly), new GH_Path(0));

            var (right, acute, obtuse, _, _, _) = SharedMethods.IsRightAngle(corners);

            Assert.Equal(new Point3d(10, 0, 0), right.AllData().Single());
            Assert.Equal(new Point3d(-5, 5, 0), acute.AllData().Single());
            Assert.Equal(new Point3d(0, 0, 0), obtuse.AllData().Single());
        }

        [Fact]
        public void OutlinesSplitOnlyAtTheirOwnCorners()
        {
            var branch = new DataTree<Brep>();
            branch.AddRange(new[] { Flat(10, 10), Models.Face(new Point3d(20, 0, 0), new Point3d(30, 0, 0), new Point3d(25, 8, 0)) }, new GH_Path(0));
            var corners = new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0), new Point3d(20, 0, 0), new Point3d(30, 0, 0), new Point3d(25, 8, 0) };

            var (curves, lines) = SharedMethods.LineLookLikeCrv(branch);

            var pieces = curves.AllData().Concat(lines.AllData()).ToList();
            Assert.Equal(5, pieces.Count);
            foreach (var piece in pieces)
            {
                Assert.Contains(corners, c => c.DistanceTo(piece.PointAtStart) < 1e-6);
                Assert.Contains(corners, c => c.DistanceTo(piece.PointAtEnd) < 1e-6);
            }
        }

        [Fact]
        public void WithoutSettingsAJobIsUnpaidAndNothingIsUploaded()
        {
            var payment = new SharedMethods.PaymentHandler();
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            Assert.False(payment.Handle(5));
            Assert.False(payment.WaitForVerification(cancelled.Token));
            Assert.False(SharedMethods.SupabaseUploader.Upload(
                "a", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                "", "", "", "", "", "", "", "", "", 3, 0, 0, 0, 0, 0, 3, 0, 0, 2, 0.01, 6).Result);
        }
    }
}
