using System;
using System.Collections.Generic;
using System.IO;

namespace RhinoElnerio
{
    /// <summary>The plug-in's data folder and a helper to drive the Rhino command line.</summary>
    public static class Elnerio
    {
        /// <summary>%APPDATA%/RhinoElnerio: the folder holding gh_json/ and the other plug-in data.</summary>
        public static string ElnerioDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio");

        /// <summary>Run each command-line string in turn through RhinoApp.RunScript.</summary>
        public static void RunCommands(List<string> commands)
        {
            foreach (var command in commands)
                Rhino.RhinoApp.RunScript(command, false);
        }
    }
}
