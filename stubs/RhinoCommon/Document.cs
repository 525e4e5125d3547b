// Stand-in for Rhino's RhinoCommon (the CAD host is not served by any registry here):
// the document (layers, objects, views), the command line, and the display conduits that views draw.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        private RhinoDoc()
        {
            Layers = new DocObjects.Tables.LayerTable();
            Objects = new DocObjects.Tables.ObjectTable(this);
            Views = new DocObjects.Tables.ViewTable();
        }

        /// <summary>The document that commands and plug-ins work on.</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>A new, empty document without a window, as Rhino makes for a headless run.</summary>
        public static RhinoDoc CreateHeadless(string modelTemplateFileName) => new RhinoDoc();

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public DocObjects.Tables.LayerTable Layers { get; }
        public DocObjects.Tables.ObjectTable Objects { get; }
        public DocObjects.Tables.ViewTable Views { get; }
    }

    public static class RhinoApp
    {
        /// <summary>
        /// Writes to the process console here, unlike Rhino, which prints the message to its
        /// command-line history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);
        /// <summary>
        /// Always gives a zero handle in this stub, whereas Rhino returns the handle of its main
        /// window.
        /// </summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;
    }
}

namespace Rhino.DocObjects
{
    public class Layer
    {
        internal Tables.LayerTable Table;
        public string Name { get; set; } = "";
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; } = Guid.Empty;
        public Color Color { get; set; } = Color.Black;
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }

        public string FullPath
        {
            get
            {
                var parent = Table?.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }

        public Layer[] GetChildren()
        {
            var children = Table?.Where(l => l.ParentLayerId == Id).ToArray();
            return children == null || children.Length == 0 ? null : children;
        }
    }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    namespace Tables
    {
        public class LayerTable : IEnumerable<Layer>
        {
            private readonly List<Layer> _layers = new List<Layer>();

            public int Count => _layers.Count;

            public Layer this[int index] => _layers[index];

            public int Add(Layer layer)
            {
                if (string.IsNullOrEmpty(layer.Name)) return -1;
                var path = layer.ParentLayerId == Guid.Empty ? layer.Name : FindId(layer.ParentLayerId)?.FullPath + "::" + layer.Name;
                if (FindByFullPath(path, -1) >= 0) return -1;
                layer.Table = this;
                layer.Index = _layers.Count;
                _layers.Add(layer);
                return layer.Index;
            }

            public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

            public int FindByFullPath(string layerPath, int notFoundReturnValue)
            {
                var layer = _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
                return layer == null ? notFoundReturnValue : layer.Index;
            }

            public Layer FindName(string layerName) => _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

            public Layer FindId(Guid id) => id == Guid.Empty ? null : _layers.FirstOrDefault(l => l.Id == id);

            public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class ObjectTable : IEnumerable<RhinoObject>
        {
            private readonly RhinoDoc _doc;
            private readonly List<RhinoObject> _objects = new List<RhinoObject>();

            internal ObjectTable(RhinoDoc doc) { _doc = doc; }

            public int Count => _objects.Count;

            private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
            {
                if (geometry == null) return Guid.Empty;
                var obj = new RhinoObject(geometry, attributes ?? new ObjectAttributes());
                _objects.Add(obj);
                return obj.Id;
            }

            public Guid AddBrep(Brep brep) => Add(brep?.DuplicateBrep(), null);
            public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep?.DuplicateBrep(), attributes);
            public Guid AddCurve(Curve curve) => Add(curve?.DuplicateCurve(), null);
            public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve?.DuplicateCurve(), attributes);
            public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);

            public RhinoObject[] FindByLayer(Layer layer) => layer == null ? new RhinoObject[0] : _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

            public RhinoObject[] FindByLayer(string layerName) => FindByLayer(_doc.Layers.FindName(layerName));

            public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class ViewTable : IEnumerable<RhinoView>
        {
            private readonly List<RhinoView> _views = new List<RhinoView> { new RhinoView("Perspective") };

            public RhinoView ActiveView => _views[0];

            public void Redraw()
            {
                foreach (var view in _views) view.Redraw();
            }

            public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(string name)
        {
            ActiveViewport = new RhinoViewport(name);
        }

        public RhinoViewport ActiveViewport { get; }

        /// <summary>The pipeline of the last redraw: what the view was asked to draw.</summary>
        public DisplayPipeline DisplayPipeline { get; private set; } = new DisplayPipeline();

        /// <summary>Draws every enabled conduit: its bounding box first, then its objects.</summary>
        public void Redraw()
        {
            var pipeline = new DisplayPipeline();
            foreach (var conduit in DisplayConduit.EnabledConduits())
            {
                var bboxArgs = new CalculateBoundingBoxEventArgs(pipeline);
                conduit.OnCalculateBoundingBox(bboxArgs);
                pipeline.SceneBoundingBox = BoundingBox.Union(pipeline.SceneBoundingBox, bboxArgs.BoundingBox);
                conduit.OnPostDrawObjects(new DrawEventArgs(pipeline));
            }
            DisplayPipeline = pipeline;
        }
    }

    public class RhinoViewport
    {
        internal RhinoViewport(string name) { Name = name; }
        public string Name { get; }
        public BoundingBox ZoomedBoundingBox { get; private set; } = BoundingBox.Empty;
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            // Only stores the box for later reading; Rhino moves the viewport camera so the box
            // fills the view.
            ZoomedBoundingBox = box;
            return true;
        }
    }

    /// <summary>One call made to the display pipeline.</summary>
    public class DrawCall
    {
        public string Method { get; internal set; }
        public object Geometry { get; internal set; }
        public Color Color { get; internal set; }
    }

    public class DisplayPipeline
    {
        public List<DrawCall> Calls { get; } = new List<DrawCall>();
        public BoundingBox SceneBoundingBox { get; internal set; } = BoundingBox.Empty;

        /// <summary>
        /// Each draw method here only appends a record to Calls, unlike Rhino, whose pipeline
        /// renders the geometry into the viewport.
        /// </summary>
        private void Record(string method, object geometry, Color color) => Calls.Add(new DrawCall { Method = method, Geometry = geometry, Color = color });

        public void DrawBrepShaded(Brep brep, DisplayMaterial material) => Record(nameof(DrawBrepShaded), brep, material?.Diffuse ?? Color.Empty);
        /// <summary>
        /// The wire density is ignored here, while Rhino uses it to set how many isocurves it
        /// draws.
        /// </summary>
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) => Record(nameof(DrawBrepWires), brep, color);
        /// <summary>
        /// The thickness is not recorded, though Rhino draws the curve with that pixel width.
        /// </summary>
        public void DrawCurve(Curve curve, Color color, int thickness) => Record(nameof(DrawCurve), curve, color);
        public void DrawText(TextEntity text, Color color) => Record(nameof(DrawText), text, color);
        /// <summary>
        /// The dot's text and text colour are dropped, while Rhino draws the text inside the dot.
        /// </summary>
        public void DrawDot(Point3d location, string text, Color dotColor, Color textColor) => Record(nameof(DrawDot), location, dotColor);
    }

    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse;
            Transparency = transparency;
        }

        public Color Diffuse { get; set; }
        public double Transparency { get; set; }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display) { Display = display; }
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(DisplayPipeline display) : base(display) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) => BoundingBox = BoundingBox.Union(BoundingBox, box);
    }

    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> _enabled = new List<DisplayConduit>();
        private bool _isEnabled;

        internal static List<DisplayConduit> EnabledConduits()
        {
            lock (_enabled) return _enabled.ToList();
        }

        public bool Enabled
        {
            get => _isEnabled;
            set
            {
                lock (_enabled)
                {
                    _enabled.Remove(this);
                    if (value) _enabled.Add(this);
                }
                _isEnabled = value;
            }
        }

        internal void OnCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
        internal void OnPostDrawObjects(DrawEventArgs e) => PostDrawObjects(e);

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
    }
}
