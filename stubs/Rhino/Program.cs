// Stand-in for the Rhino host program: creates a document, loads the plug-in, creates its commands and runs
// Rhino's command line on this (the UI) thread. Typed lines come from stdin on a reader thread.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace RhinoHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.Out.Flush();
            var path = args.Length > 0 ? Path.GetFullPath(args[0]) : DefaultPlugInPath();
            RhinoApp.BecomeUiThread();
            CreateDocument();

            var plugin = Load(path);

            RhinoApp.HostWords = HostWords.TryRun;
            var echo = Console.IsInputRedirected;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    RhinoApp.PostCommandLine(line);
                RhinoApp.EndCommandLineInput();
            }) { IsBackground = true, Name = "stdin" };
            HostWords.EchoInput = echo;
            reader.Start();

            RhinoApp.RunCommandLine();

            try { plugin?.HostShutdown(); }
            catch (Exception ex) { Console.WriteLine($"[Rhino] OnShutdown failed: {ex.GetType().Name}: {ex.Message}"); }
            Console.Out.Flush();
            Environment.Exit(0);
            return 0;
        }

        /// <summary>&lt;repo&gt;/src/bin/Debug/net48/RhinoElnerio.dll, seen from &lt;repo&gt;/stubs/Rhino/bin/Debug/net48/Rhino.exe.</summary>
        private static string DefaultPlugInPath()
        {
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            var repo = Path.GetFullPath(Path.Combine(exeDir, "..", "..", "..", "..", ".."));
            return Path.Combine(repo, "src", "bin", "Debug", "net48", "RhinoElnerio.dll");
        }

        /// <summary>Creates the empty document through RhinoDoc.Create(string), when the document stand-in has it.</summary>
        private static void CreateDocument()
        {
            var create = typeof(RhinoDoc).GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (create == null) return;
            try { create.Invoke(null, new object[] { null }); }
            catch (Exception ex) { Console.WriteLine("[Rhino] Could not create a document: " + (ex.InnerException ?? ex).Message); }
        }

        private static PlugIn Load(string path)
        {
            var file = Path.GetFileName(path);
            if (!File.Exists(path))
            {
                Console.WriteLine($"[Rhino] {path} does not exist; build the plug-in first.");
                return null;
            }

            Type[] types;
            try
            {
                types = Assembly.LoadFrom(path).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                foreach (var le in ex.LoaderExceptions.Where(e => e != null).Select(e => e.Message).Distinct())
                    Console.WriteLine("[Rhino] " + le);
                types = ex.Types.Where(t => t != null).ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Rhino] Could not load {file}: {ex.Message}");
                return null;
            }

            PlugIn plugin = null;
            var pluginType = types.FirstOrDefault(t => t.IsPublic && !t.IsAbstract && typeof(PlugIn).IsAssignableFrom(t));
            if (pluginType == null)
                Console.WriteLine($"[Rhino] {file} holds no plug-in.");
            else
            {
                try
                {
                    plugin = (PlugIn)Activator.CreateInstance(pluginType);
                    var code = plugin.HostLoad(out var message);
                    if (code != LoadReturnCode.Success)
                    {
                        Console.WriteLine($"[Rhino] {plugin.Name} did not load ({code}){(string.IsNullOrEmpty(message) ? "" : ": " + message)}");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    Console.WriteLine($"[Rhino] {pluginType.Name} failed to load: {inner.GetType().Name}: {inner.Message}");
                    return null;
                }
            }

            foreach (var t in types.Where(t => t.IsPublic && !t.IsAbstract && typeof(Command).IsAssignableFrom(t)))
            {
                try { Activator.CreateInstance(t); }
                catch (Exception ex) { Console.WriteLine($"[Rhino] Command {t.Name} could not be created: {(ex.InnerException ?? ex).Message}"); }
            }
            var names = Command.GetCommands().Select(c => c.EnglishName).ToArray();
            if (names.Length > 0) Console.WriteLine($"[Rhino] Commands: {string.Join(", ", names)}");
            return plugin;
        }
    }
}
