// Stand-in for RhinoCommon: namespaces the plug-in imports.
namespace Rhino.Geometry { internal static class NamespaceMarker { } }
namespace Rhino.Geometry.Intersect { internal static class NamespaceMarker { } }
namespace Rhino.DocObjects { internal static class NamespaceMarker { } }
namespace Rhino.DocObjects.Tables { internal static class NamespaceMarker { } }
namespace Rhino.Display { internal static class NamespaceMarker { } }
namespace Rhino.Render { internal static class NamespaceMarker { } }
namespace Rhino.FileIO { internal static class NamespaceMarker { } }
namespace Rhino.Runtime { internal static class NamespaceMarker { } }
namespace Rhino.Collections { internal static class NamespaceMarker { } }
namespace Rhino.ApplicationSettings { internal static class NamespaceMarker { } }
