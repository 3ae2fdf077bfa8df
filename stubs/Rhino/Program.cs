// Stand-in for the Rhino host program: loads the plug-in and runs its command line.
namespace RhinoHost
{
    internal static class Program
    {
        private static int Main(string[] args) => 0;
    }
}
