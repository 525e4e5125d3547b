using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using System;
using System.Linq;
using System.Threading;
using Xunit;
using Xunit.Abstractions;

namespace melmevan.Tests
{
    public class JobTests
    {
        private readonly ITestOutputHelper _out;

        public JobTests(ITestOutputHelper output) { _out = output; }

        private void Report(RhinoDoc doc)
        {
            foreach (var kv in Models.Baked(doc).Where(kv => kv.Value > 0 && kv.Key.StartsWith("LaserCuttingDrawings")))
                _out.WriteLine(kv.Key + ": " + kv.Value);
        }

        [Fact]
        public void PlugInLoadsAndRegistersItsCommands()
        {
            var result = PlugIn.LoadPlugIn(typeof(melmevan).Assembly.Location, out _);

            Assert.Contains(result, new[] { LoadPlugInResult.Success, LoadPlugInResult.SuccessAlreadyLoaded });
            Assert.NotNull(melmevan.Instance);
            Assert.True(Command.IsCommand("WallAndSlab"));
            Assert.True(Command.IsCommand("Terrain"));
        }

        [Fact]
        public void WallAndSlabBakesTheHouseOncePaidAndUploadsItsData()
        {
            using (var backend = new Backend())
            {
                var doc = Models.NewDoc();
                var processor = new WallAndSlab();
                var run = Models.RunHouse(processor, 600, 400, CancellationToken.None);
                Models.PayWhenAsked(backend, () => processor.PaymentRequired, run);
                Report(doc);

                var baked = Models.Baked(doc);
                Assert.True(baked["LaserCuttingDrawings::Rectangle"] > 0);
                Assert.True(baked["LaserCuttingDrawings::OutterCrv"] > 0);
                Assert.True(baked["LaserCuttingDrawings::EngraveCrv"] > 0);
                Assert.True(baked["LaserCuttingDrawings::Text"] > 0);
                Assert.True(Models.BakedUnder(doc, "LaserCuttingDrawings_3D modeling::Walls::") > 0);
                Assert.True(Models.BakedUnder(doc, "LaserCuttingDrawings_3D modeling::Roof::") > 0);
                for (int i = 0; i < 50 && backend.Rows().Count == 0; i++) Thread.Sleep(100);
                var row = Assert.Single(backend.Rows());
                Assert.Equal(0.01, (double)row["scale"]);
                Assert.NotEqual("", (string)row["wall1_srf"]);
                Assert.NotEqual("", (string)row["slab1"]);
            }
        }
    
        [Theory]
        [InlineData("stacking")]
        [InlineData("assembly")]
        public void TerrainBakesContourPiecesOncePaid(string mode)
        {
            using (var backend = new Backend())
            {
                var doc = Models.NewDoc();
                var processor = new Terrain();
                var run = Models.RunTerrain(processor, mode, true, CancellationToken.None);
                Models.PayWhenAsked(backend, () => processor.PaymentRequired, run);
                Report(doc);

                var baked = Models.Baked(doc);
                Assert.True(baked["LaserCuttingDrawings::Rectangle"] > 0);
                Assert.True(baked["LaserCuttingDrawings::OutterCrv"] > 0);
                Assert.True(baked["LaserCuttingDrawings::EngraveCrv"] > 0);
                Assert.True(Models.BakedUnder(doc, "LaserCuttingDrawings_3D modeling::Terrain::") > 0);
                Assert.True(Models.BakedUnder(doc, "LaserCuttingDrawings_3D modeling::Buildings::") > 0);
            }
        }
    
        [Fact]
        public void UnpaidTerrainJobStopsAtPaymentWithNothingBakedAndReturnsOnCancel()
        {
            using (var backend = new Backend())
            {
                var doc = Models.NewDoc();
                var processor = new Terrain();
                var cts = new CancellationTokenSource();
                var run = Models.RunTerrain(processor, "stacking", false, cts.Token);
                for (int i = 0; i < 600 && !processor.PaymentRequired; i++) Thread.Sleep(100);

                Assert.True(processor.PaymentRequired);
                var job = Assert.Single(backend.Jobs());
                Assert.False((bool)job["paid"]);
                Assert.True((int)job["pieces"] > 0);
                Thread.Sleep(2500);
                Assert.False(run.IsCompleted);
                Assert.Equal(0, Models.BakedUnder(doc, "LaserCuttingDrawings"));

                cts.Cancel();
                Terrain.ClearPreview();
                Assert.True(run.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(0, Models.BakedUnder(doc, "LaserCuttingDrawings"));
                Assert.Empty(doc.Views.ActiveView.DisplayPipeline.Calls);
            }
        }

        [Fact]
        public void CancelledWallAndSlabRunReturnsBeforeItsPreviewAndPayment()
        {
            var doc = Models.NewDoc();
            var processor = new WallAndSlab();
            var cts = new CancellationTokenSource();
            cts.Cancel();

            Assert.True(Models.RunHouse(processor, 600, 400, cts.Token).Wait(TimeSpan.FromMinutes(1)));
            doc.Views.Redraw();

            Assert.False(processor.PaymentRequired);
            Assert.Empty(doc.Views.ActiveView.DisplayPipeline.Calls);
            Assert.Equal(0, Models.BakedUnder(doc, "LaserCuttingDrawings"));
        }

        [Fact]
        public void PreviewIsDrawnOnRedrawAndClearedByClearPreview()
        {
            var doc = Models.NewDoc();
            var processor = new WallAndSlab();
            var cts = new CancellationTokenSource();
            var run = Models.RunHouse(processor, 600, 400, cts.Token);
            for (int i = 0; i < 600 && !processor.PaymentRequired; i++) Thread.Sleep(100);

            var calls = doc.Views.ActiveView.DisplayPipeline.Calls;
            Assert.Equal(6, calls.Count(c => c.Method == "DrawBrepShaded"));
            Assert.Contains(calls, c => c.Method == "DrawCurve" && c.Color.ToArgb() == System.Drawing.Color.FromArgb(255, 0, 255).ToArgb());
            Assert.Contains(calls, c => c.Method == "DrawText");
            Assert.True(doc.Views.ActiveView.DisplayPipeline.SceneBoundingBox.IsValid);

            cts.Cancel();
            run.Wait(TimeSpan.FromSeconds(10));
            WallAndSlab.ClearPreview();
            Assert.Empty(doc.Views.ActiveView.DisplayPipeline.Calls);
        }
    }
}
