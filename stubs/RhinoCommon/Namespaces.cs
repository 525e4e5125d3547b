// Stand-in for Rhino's RhinoCommon: namespaces that the plug-in's files import but take no type from.
// Each holds one internal marker so that the imports resolve.
namespace Rhino.Collections { internal static class NamespaceMarker { } }
namespace Rhino.Input { internal static class NamespaceMarker { } }
namespace Rhino.Input.Custom { internal static class NamespaceMarker { } }
namespace Rhino.UI { internal static class NamespaceMarker { } }
namespace Rhino.Runtime { internal static class NamespaceMarker { } }
