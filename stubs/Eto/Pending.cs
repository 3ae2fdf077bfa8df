// Stand-in for Eto.Forms / Eto.Drawing: minimal types the plug-in's handler code calls; to be reconciled with the
// Eto stand-in's own versions.
namespace Eto.Drawing { internal static class NamespaceMarker { } }
namespace Eto.Forms { internal static class NamespaceMarker { } }
