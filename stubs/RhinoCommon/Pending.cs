// Stand-in for RhinoCommon: minimal Rhino.Commands / Rhino.PlugIns / Rhino.UI / Rhino.Input types the plug-in's
// handler code calls; to be reconciled with the host developer's versions.
namespace Rhino.Commands { internal static class NamespaceMarker { } }
namespace Rhino.PlugIns { internal static class NamespaceMarker { } }
namespace Rhino.UI { internal static class NamespaceMarker { } }
namespace Rhino.UI.Gumball { internal static class NamespaceMarker { } }
namespace Rhino.UI.Controls { internal static class NamespaceMarker { } }
namespace Rhino.Input { internal static class NamespaceMarker { } }
namespace Rhino.Input.Custom { internal static class NamespaceMarker { } }
