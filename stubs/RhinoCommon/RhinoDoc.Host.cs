// Stand-in for RhinoCommon's RhinoDoc: the host's part holds no members; the document itself is defined elsewhere.
namespace Rhino
{
    public partial class RhinoDoc
    {
    }
}
