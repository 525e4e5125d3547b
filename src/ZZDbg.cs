using System.Linq;
using Rhino.Geometry;
using Grasshopper;
namespace CyneDor { internal static partial class SharedMethods { internal static void Dbg(string n, object o) {
 var p = o?.GetType().GetProperty("DataCount");
 string s = o == null ? "null" : p != null ? p.GetValue(o).ToString() : o.GetType().Name;
 if (o is DataTree<Brep> bt) foreach (var path in bt.Paths.Take(4)) s += " | " + path + ": " + string.Join("; ", bt.Branch(path).Take(3).Select(b => b == null ? "null" : $"F{b.Faces.Count} solid={b.IsSolid} bb={b.GetBoundingBox(true)}"));
 if (o is DataTree<Curve> ct) foreach (var path in ct.Paths.Take(4)) s += " | " + path + ": " + string.Join("; ", ct.Branch(path).Take(4).Select(c => c == null ? "null" : $"n{c.SpanCount} cl={c.IsClosed} {c.PointAtStart}->{c.PointAtEnd}"));
 if (o is DataTree<Surface> st) foreach (var path in st.Paths.Take(4)) s += " | " + path + ": " + string.Join("; ", st.Branch(path).Take(3).Select(b => b == null ? "null" : $"bb={b.GetBoundingBox(true)}"));
 System.Console.Error.WriteLine("DBG " + n + " = " + s); } } }
