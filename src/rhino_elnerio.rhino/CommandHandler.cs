/*
 * Handles a JSON command string by running HandleScoped inside a BridgeExecution scope built from
 * the readOnly flag. The static constructor calls WatchCommands.Register once per type, before the
 * first Handle call completes.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Eto.Forms;
using FuzzySharp;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;
using Rhino.UI.Gumball;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        /// <summary>
        /// The runtime runs this once, before the first static member of CommandHandler is used.
        /// </summary>
        static CommandHandler()
        {
            WatchCommands.Register();
        }

        // The third parameter makes the safety policy an explicit fact instead of a hidden global.
        public static string Handle(string json, string source = "direct", bool readOnly = false)
        {
            // The using block disposes the scope whether HandleScoped returns or throws, so the
            // readOnly setting covers only this one call.
            using (new BridgeExecution(readOnly))
                return HandleScoped(json, source);
        }
    }
}
