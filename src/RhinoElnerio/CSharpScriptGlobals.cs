/*
 * Bundles a Rhino document and an optional text builder into one settable object.
 */
using System.Collections.Concurrent;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RhinoElnerio;

namespace RhinoElnerio
{
    public class CSharpScriptGlobals
    {
        /// <summary>
        /// Starts null despite its non-nullable type, so assign it before reading.
        /// </summary>
        public Rhino.RhinoDoc doc { get; set; } = null!;
        public System.Text.StringBuilder? output { get; set; }
    }
}
