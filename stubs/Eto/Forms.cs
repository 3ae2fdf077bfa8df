// Stand-in for Eto.Forms: only the members Rhino Elnerio calls.
namespace Eto.Forms { }
