// Stand-in for Grasshopper: namespaces that the plug-in's files import but take no type from.
// Each holds one internal marker so that the imports resolve.
namespace Grasshopper.Kernel { internal static class NamespaceMarker { } }
namespace Grasshopper.Kernel.Special { internal static class NamespaceMarker { } }
namespace Grasshopper.Kernel.Parameters { internal static class NamespaceMarker { } }
namespace Grasshopper.Kernel.Geometry.Delaunay { internal static class NamespaceMarker { } }
namespace Grasshopper.Kernel.Geometry.SpatialTrees { internal static class NamespaceMarker { } }
namespace Grasshopper.GUI.Canvas { internal static class NamespaceMarker { } }
