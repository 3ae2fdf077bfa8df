// Stand-in for Grasshopper: only the members Rhino Elnerio calls.
// Instances: the document server, the component server (a small catalogue) and the canvas.
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        /// <summary>Grasshopper counts as open here: there is always a canvas.</summary>
        public static GH_Canvas ActiveCanvas { get; } = new GH_Canvas();
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas
    {
        public GH_Document Document { get; set; }
        public void ZoomExtents() { }
    }
}

namespace Grasshopper.GUI { internal static class NamespaceMarker { } }
namespace Grasshopper.GUI.Base { internal static class NamespaceMarker { } }
namespace Grasshopper.Kernel.Expressions { internal static class NamespaceMarker { } }
namespace Grasshopper.Kernel.Types.Transforms { internal static class NamespaceMarker { } }
