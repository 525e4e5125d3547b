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
    }
}
