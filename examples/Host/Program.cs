// The example host: does Rhino's part for one run of the plug-in, no more.
// Reads a model file (layers with Breps, and the fields the command's window would hold), makes it the
// active document, loads the plug-in as Rhino does, then does what the window's Start does.
using Grasshopper;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Host
{
    /// <summary>
    /// One row line of the model file: the layer path whose Breps a part takes, and three numbers
    /// passed on unchanged as that part's L, W and T arguments.
    /// </summary>
    internal class Row
    {
        public string Layer;
        public double L, W, T;
    }

    /// <summary>
    /// Everything the model file sets apart from geometry. A field the file does not set keeps the
    /// default shown, so a file with only layers and shapes runs WallAndSlab at scale 0.01.
    /// </summary>
    internal class Model
    {
        public string Command = "WallAndSlab";
        public Dictionary<string, List<Row>> Rows = new Dictionary<string, List<Row>>();
        public double Scale = 0.01, CurveDistance = 10, LaserTolerance = 0.1;
        public string Mode = "assembly";
        public bool EngraveBuildings, EngraveTerrain;

        /// <summary>
        /// Gives the rows of one kind in file order, or a fresh empty list when the file has none,
        /// so FirstOrDefault and ElementAtOrDefault in Main work on it without a null check.
        /// </summary>
        public List<Row> RowsOf(string kind) => Rows.TryGetValue(kind, out var r) ? r : new List<Row>();

        /// <summary>Reads the model into the active document; see README for the form.</summary>
        public static Model Read(string file, RhinoDoc doc)
        {
            var model = new Model();
            // Index of the layer named by the last layer line; shapes go there, and the -1 that
            // stands until a layer line appears makes AddBrep refuse them.
            int layerIndex = -1;
            foreach (var raw in File.ReadAllLines(file))
            {
                // Everything after a '#' is a remark, and empty lines are skipped; the rest is
                // split on any whitespace, so a keyword with too few words throws
                // IndexOutOfRangeException when a missing word is read.
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (w[0])
                {
                    case "command": model.Command = w[1]; break;
                    case "scale": model.Scale = ParseScale(w[1]); break;
                    case "curve_distance": model.CurveDistance = Num(w[1]); break;
                    case "laser_tolerance": model.LaserTolerance = Num(w[1]); break;
                    case "mode": model.Mode = w[1]; break;
                    // Only the exact word true turns a flag on; True or yes leave it false.
                    case "engrave_buildings": model.EngraveBuildings = w[1] == "true"; break;
                    case "engrave_terrain": model.EngraveTerrain = w[1] == "true"; break;
                    case "layer": layerIndex = AddLayerPath(doc, w[1]); break;
                    case "box":
                        // The six numbers are min x, min y, min z, max x, max y, max z of an
                        // axis-aligned box.
                        AddBrep(doc, layerIndex, Brep.CreateFromBox(new BoundingBox(Num(w[1]), Num(w[2]), Num(w[3]), Num(w[4]), Num(w[5]), Num(w[6]))));
                        break;
                    case "face":
                        // Each word after face is one x,y,z corner; the first corner is appended
                        // again so the polyline closes, and a loop that yields no planar face
                        // (CreatePlanarBreps gives null) adds nothing.
                        var pts = w.Skip(1).Select(Point).ToList();
                        pts.Add(pts[0]);
                        foreach (var b in Brep.CreatePlanarBreps(new PolylineCurve(pts), doc.ModelAbsoluteTolerance) ?? new Brep[0])
                            AddBrep(doc, layerIndex, b);
                        break;
                    case "row":
                        if (!model.Rows.ContainsKey(w[1])) model.Rows[w[1]] = new List<Row>();
                        // Rows pile up per kind in file order, the order in which Main fills its
                        // slots: the first wall row becomes Wall_1, the second Wall_2.
                        model.Rows[w[1]].Add(new Row { Layer = w[2], L = Num(w[3]), W = Num(w[4]), T = Num(w[5]) });
                        break;
                    // Any other keyword stops reading and quotes the whole raw line, remark
                    // included.
                    default: throw new InvalidDataException("Unknown line: " + raw);
                }
            }
            return model;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point whatever the machine's locale, so 0.1
        /// reads as one tenth everywhere.
        /// </summary>
        private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        private static Point3d Point(string s)
        {
            // Needs at least three comma-separated numbers; extra ones are ignored and fewer
            // throw.
            var c = s.Split(',').Select(Num).ToArray();
            return new Point3d(c[0], c[1], c[2]);
        }

        private static double ParseScale(string s)
        {
            var parts = s.Split('/');
            // A fraction such as 1/100 gives 0.01; anything else is read as one plain number.
            return parts.Length == 2 ? Num(parts[0]) / Num(parts[1]) : Num(s);
        }

        /// <summary>
        /// Creates each level of a path such as A::B::C that the document lacks, each under the
        /// level before it, and returns the deepest level's index.
        /// </summary>
        private static int AddLayerPath(RhinoDoc doc, string fullPath)
        {
            int index = -1;
            string path = null;
            foreach (var name in fullPath.Split(new[] { "::" }, StringSplitOptions.None))
            {
                // The parent is the level found or made in the previous pass; the top level gets
                // Guid.Empty, that is, no parent.
                var parent = index >= 0 ? doc.Layers[index].Id : Guid.Empty;
                path = path == null ? name : path + "::" + name;
                // FindByFullPath returns its second argument, -1, when nothing matches. For A::B
                // the passes look up A, then A::B, and add a layer named B under A only when A::B
                // is missing.
                index = doc.Layers.FindByFullPath(path, -1);
                if (index < 0) index = doc.Layers.Add(new Layer { Name = name, ParentLayerId = parent });
            }
            return index;
        }

        private static void AddBrep(RhinoDoc doc, int layerIndex, Brep brep)
        {
            if (layerIndex < 0) throw new InvalidDataException("A shape comes before any layer line.");
            doc.Objects.AddBrep(brep, new ObjectAttributes { LayerIndex = layerIndex });
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit code 2 for wrong usage, 1 when the model's command is not registered, 0 once a
            // run has returned.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Host.exe <model file>");
                return 2;
            }
            // Read fills this headless document with the model's layers and Breps before the
            // plug-in is loaded, and it is made active first.
            var doc = RhinoDoc.CreateHeadless(null);
            RhinoDoc.ActiveDoc = doc;
            var model = Model.Read(args[0], doc);

            // The plug-in is loaded from the assembly file holding melmevan.melmevan; the load
            // result is only printed.
            var result = PlugIn.LoadPlugIn(typeof(melmevan.melmevan).Assembly.Location, out _);
            Console.WriteLine("Plug-in: " + result + "; commands: " + string.Join(", ", Command.GetCommandNames(true, true)));
            if (!Command.IsCommand(model.Command))
            {
                Console.WriteLine("No command " + model.Command);
                return 1;
            }

            var cts = new CancellationTokenSource();
            // Progress<int> has no synchronization context to post to here, so reports arrive on
            // pool threads and may print out of order.
            var progress = new Progress<int>(p => Console.WriteLine("progress " + p + "%"));
            // Read by the wait loop below; each branch points it at its own processor's
            // PaymentRequired.
            Func<bool> paymentRequired;
            Task run;
            if (model.Command == "Terrain")
            {
                // Only the first terrain row and the first buildings row count; a missing row
                // leaves its three sizes 0 and its has-flag false.
                var terrain = model.RowsOf("terrain").FirstOrDefault();
                var buildings = model.RowsOf("buildings").FirstOrDefault();
                var terrainTree = new DataTree<Brep>();
                // Terrain Breps are flattened into the single branch {0}, while buildings keep
                // Gather's one branch per Brep.
                foreach (var b in Gather(doc, terrain?.Layer).AllData()) terrainTree.Add(b, new GH_Path(0));
                var buildingsTree = Gather(doc, buildings?.Layer);
                var processor = new melmevan.Terrain();
                paymentRequired = () => processor.PaymentRequired;
                run = Task.Run(() => processor.Run(terrainTree, buildingsTree, model.Scale, model.LaserTolerance,
                    terrain?.L ?? 0, terrain?.W ?? 0, terrain?.T ?? 0, buildings?.L ?? 0, buildings?.W ?? 0, buildings?.T ?? 0,
                    terrain != null && terrainTree.DataCount > 0, buildings != null && buildingsTree.DataCount > 0,
                    model.Mode, model.EngraveBuildings, model.EngraveTerrain, progress, cts.Token));
            }
            else
            {
                var rows = new List<Row>();
                // Ten slots in fixed order: walls 0 to 4, window 5, slabs 6 to 8, roof 9.
                // ElementAtOrDefault leaves a slot null when the file has fewer rows of that kind:
                // with two wall rows, slots 2 to 4 get the labels Wall_3 to Wall_5, sizes 0, 0, 0
                // and has false.
                var kinds = new[] { ("wall", 5), ("window", 1), ("slab", 3), ("roof", 1) };
                var names = new[] { "Wall_1", "Wall_2", "Wall_3", "Wall_4", "Wall_5", "Window", "Slab_1", "Slab_2", "Slab_3", "Roof" };
                foreach (var (kind, count) in kinds)
                    for (int i = 0; i < count; i++) rows.Add(model.RowsOf(kind).ElementAtOrDefault(i));
                var trees = rows.Select(r => Gather(doc, r?.Layer)).ToArray();
                var has = rows.Select((r, i) => r != null && trees[i].DataCount > 0).ToArray();
                // A row's label is the last segment of its layer path, so Model::Walls::North
                // gives North; names only fill empty slots.
                var label = rows.Select((r, i) => r == null ? names[i] : r.Layer.Split(new[] { "::" }, StringSplitOptions.None).Last()).ToArray();
                var size = rows.Select(r => r == null ? new double[3] : new[] { r.L, r.W, r.T }).ToArray();
                var processor = new melmevan.WallAndSlab();
                paymentRequired = () => processor.PaymentRequired;
                // Arguments go per slot: ten trees, three model settings, ten L, W, T triples, ten
                // flags, ten labels, then progress, token and a delegate that prints a line when
                // invoked.
                run = Task.Run(() => processor.Run(trees[0], trees[1], trees[2], trees[3], trees[4], trees[5], trees[6], trees[7], trees[8], trees[9],
                    model.Scale, model.CurveDistance, model.LaserTolerance,
                    size[0][0], size[0][1], size[0][2], size[1][0], size[1][1], size[1][2], size[2][0], size[2][1], size[2][2],
                    size[3][0], size[3][1], size[3][2], size[4][0], size[4][1], size[4][2], size[5][0], size[5][1], size[5][2],
                    size[6][0], size[6][1], size[6][2], size[7][0], size[7][1], size[7][2], size[8][0], size[8][1], size[8][2],
                    size[9][0], size[9][1], size[9][2],
                    has[0], has[1], has[2], has[3], has[4], has[5], has[6], has[7], has[8], has[9],
                    label[0], label[1], label[2], label[3], label[4], label[5], label[6], label[7], label[8], label[9],
                    progress, cts.Token, () => Console.WriteLine("Payment verified: baking")));
            }

            while (!run.IsCompleted && !paymentRequired()) run.Wait(200);
            // The loop above polls every 200 ms and ends when the run completes or as soon as
            // payment is required. In that case the preview is printed while it is still drawn,
            // then the token is cancelled and both previews are cleared, as closing the window
            // does.
            if (paymentRequired())
            {
                PrintPreview(doc);
                Console.WriteLine("Payment required: the job waits for payment. Closing the window cancels it.");
                cts.Cancel();
                melmevan.WallAndSlab.ClearPreview();
                melmevan.Terrain.ClearPreview();
            }
            // Waits for the run to end, after cancellation too; an exception thrown by the run
            // surfaces here wrapped in an AggregateException.
            run.Wait();
            Console.WriteLine("Run returned; payment required: " + paymentRequired());
            // Counts objects on every layer whose full path starts with LaserCuttingDrawings,
            // sublayers included; empty layers are not printed.
            foreach (var layer in doc.Layers.Where(l => l.FullPath.StartsWith("LaserCuttingDrawings")))
            {
                int n = doc.Objects.FindByLayer(layer).Length;
                if (n > 0) Console.WriteLine("baked " + n + " on " + layer.FullPath);
            }
            return 0;
        }

        /// <summary>The Breps on a layer and its sublayers, one branch each, extrusions as Breps.</summary>
        private static DataTree<Brep> Gather(RhinoDoc doc, string layerPath)
        {
            var tree = new DataTree<Brep>();
            if (layerPath == null) return tree;
            // The full path is tried first, then a plain layer name; a path matching neither gives
            // a null layer and so an empty tree.
            int index = doc.Layers.FindByFullPath(layerPath, RhinoMath.UnsetIntIndex);
            var layer = index != RhinoMath.UnsetIntIndex ? doc.Layers[index] : doc.Layers.FindName(layerPath);
            var pending = new List<Layer> { layer };
            int i = 0;
            // Children go to the front of pending, so the walk is depth-first: a layer's Breps,
            // then its first child's whole subtree, then the next child's. Each Brep gets the next
            // branch number, {0}, {1} and so on, across all layers.
            while (pending.Count > 0 && pending[0] != null)
            {
                var current = pending[0];
                pending.RemoveAt(0);
                foreach (var obj in doc.Objects.FindByLayer(current))
                {
                    // Geometry that is neither a Brep nor an Extrusion is skipped.
                    var brep = obj.Geometry as Brep ?? (obj.Geometry as Extrusion)?.ToBrep();
                    if (brep != null) tree.Add(brep, new GH_Path(i++));
                }
                pending.InsertRange(0, current.GetChildren() ?? new Layer[0]);
            }
            return tree;
        }

        private static void PrintPreview(RhinoDoc doc)
        {
            // Counts the active view's recorded draw calls by method name.
            var calls = doc.Views.ActiveView.DisplayPipeline.Calls;
            Console.WriteLine("preview: " + calls.Count(c => c.Method == "DrawBrepShaded") + " Breps, "
                + calls.Count(c => c.Method == "DrawCurve") + " curves, " + calls.Count(c => c.Method == "DrawText") + " texts");
        }
    }
}
