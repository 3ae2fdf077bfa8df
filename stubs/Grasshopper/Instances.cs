// Stand-in for Grasshopper: only the members Rhino Elnerio calls.
namespace Grasshopper { }
