using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;
using System.Linq;
using System.Threading;
namespace melmevan.Tests {
public class Scratch {
  private readonly ITestOutputHelper _o; public Scratch(ITestOutputHelper o) { _o = o; }
  [Fact] public void S2() {
    using (var backend = new Backend()) {
    var doc = Models.NewDoc();
    var processor = new WallAndSlab();
    var run = Models.RunHouse(processor, 600, 400, CancellationToken.None);
    Models.PayWhenAsked(backend, () => processor.PaymentRequired, run);
    foreach (var l in doc.Layers) foreach (var o in doc.Objects.FindByLayer(l)) {
      var g = o.Geometry; string d = g is Curve c ? $"crv n{c.SpanCount} closed={c.IsClosed} len={c.GetLength():0.0}" : g is Brep b ? $"brep F{b.Faces.Count} solid={b.IsSolid}" : g is TextEntity t ? "text " + t.PlainText : "";
      _o.WriteLine(l.FullPath + " : " + d + " bb=" + g.GetBoundingBox(true));
    }
    for (int i = 0; i < 50 && backend.Rows().Count == 0; i++) Thread.Sleep(100); var r = backend.Rows()[0]; foreach (var prop in ((Newtonsoft.Json.Linq.JObject)r).Properties()) _o.WriteLine(prop.Name + " = " + prop.Value.ToString().Substring(0, System.Math.Min(200, prop.Value.ToString().Length)));
  }}
}}
