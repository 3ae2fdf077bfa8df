/*
 * Helpers behind the settings form that find a Python interpreter, a bundled wheel and a server
 * folder, and that probe the interpreter by starting short-lived child processes whose exit codes
 * decide each answer. FindPython yields the interpreter path that the version and package probes
 * then run. TryGetBundledWheel's result can feed ExtractWheelVersion, which reads the version from
 * the file name alone. Every probe swallows its exceptions and reports failure as null or false,
 * so callers never see an error from them. ExportToRepo asks the user to confirm, sends an export
 * command through CommandHandler and shows the returned message or error.
 */
using Eto.Forms;
using RhinoElnerio.AI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RhinoElnerio.UI
{
    public partial class SettingsDialog : Form
    {
        /// <summary>
        /// Tries the three names in array order and, for each, every path the Windows where command
        /// prints, in its order. A path wins only if running it with --version exits with code 0.
        /// Returns null when no path passes or every attempt throws.
        /// </summary>
        internal static string FindPython()
        {
            // Try python on the user PATH
            var candidates = new[] { "python", "python3", "py" };
            foreach (var candidate in candidates)
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "where",
                        Arguments = candidate,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                    var outputs = new List<string>();
                    using (var proc = Process.Start(psi))
                    {
                        string line;
                        while ((line = proc.StandardOutput.ReadLine()) != null)
                        {
                            var path = line.Trim();
                            // Skip Windows Store stubs — they exist on PATH but don't execute normally
                            if (!string.IsNullOrEmpty(path) && path.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) < 0 && File.Exists(path))
                            {
                                // Only non-empty paths that exist on disk are kept, so blank lines
                                // and dangling PATH entries never reach the version check.
                                outputs.Add(path);
                            }
                        }
                        // Output is read to its end before this wait, so the five-second limit
                        // only bounds the time after where closes its output.
                        proc.WaitForExit(5000);
                    }
                    // Verify the candidate is a real Python interpreter
                    foreach (var path in outputs)
                    {
                        try
                        {
                            var verify = Process.Start(new ProcessStartInfo
                            {
                                FileName = path,
                                Arguments = "--version",
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                CreateNoWindow = true
                            });
                            // ExitCode throws if the process is still running after five seconds.
                            // The empty catch then moves on to the next path.
                            using (verify) { verify.WaitForExit(5000); if (verify.ExitCode == 0) return path; }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Looks in Resources\wheel beside the executing assembly and returns the full path of one
        /// .whl file. Returns null when the folder or files are missing or any file system call
        /// throws.
        /// </summary>
        internal static string TryGetBundledWheel()
        {
            try
            {
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(assemblyDir)) return null;
                string wheelDir = Path.Combine(assemblyDir, "Resources", "wheel");
                if (!Directory.Exists(wheelDir)) return null;
                string[] wheels = Directory.GetFiles(wheelDir, "*.whl");
                if (wheels == null || wheels.Length == 0) return null;
                // Return alphabetically last wheel (for multiple versions, prefer the latest name)
                Array.Sort(wheels, StringComparer.OrdinalIgnoreCase);
                // The sort is ordinal and ignores case, so the last name in character order is
                // chosen: given x-1.1.0.whl and x-1.2.0.whl, the second is returned.
                return wheels[wheels.Length - 1];
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the second hyphen-separated piece of the file name, so pkg-2.0.whl yields
        /// 2.0.whl because nothing further is split off. A name without a hyphen gives null, and so
        /// does a null path, which throws and lands in the catch.
        /// </summary>
        internal static string ExtractWheelVersion(string wheelPath)
        {
            try
            {
                string fileName = Path.GetFileName(wheelPath);
                // rhino_elnerio-1.0.0-py3-none-any.whl → ["rhino_elnerio", "1.0.0", "py3", "none", "any.whl"]
                string[] parts = fileName.Split(new[] { '-' });
                if (parts.Length >= 2)
                    return parts[1];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs a one-line script that imports rhino_mcp and prints its __version__, returning the
        /// trimmed standard output on exit code 0. Null covers a failed import, empty output, a run
        /// past ten seconds (ExitCode throws) or an interpreter that cannot start.
        /// </summary>
        internal static string GetInstalledPackageVersion(string pythonPath)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = pythonPath,
                    Arguments = "-c \"import rhino_mcp; print(rhino_mcp.__version__)\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(psi))
                {
                    proc.WaitForExit(10000);
                    if (proc.ExitCode == 0)
                    {
                        string stdout = proc.StandardOutput.ReadToEnd().Trim();
                        if (!string.IsNullOrEmpty(stdout))
                            return stdout;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A single python -c run imports rhino_mcp and each listed submodule, so one missing or
        /// broken module gives a non-zero exit code and false. A run longer than ten seconds also
        /// yields false, through the catch.
        /// </summary>
        internal static bool HasRhinoMcpPackage(string pythonPath)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = pythonPath,
                    Arguments = "-c \"import rhino_mcp, rhino_mcp.tool_registry, rhino_mcp.server, rhino_mcp.connection, rhino_mcp.tool_hints, rhino_mcp.tracer, rhino_mcp.scene_resources, rhino_mcp.prompts, rhino_mcp.tools\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // Point the subprocess at the bundled resources folder.
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The variable is set only when the assembly location is known and a Resources
                // folder exists beside it; otherwise the child keeps the environment copied from
                // this process.
                if (!string.IsNullOrEmpty(assemblyDir))
                {
                    string resDir = Path.Combine(assemblyDir, "Resources");
                    if (Directory.Exists(resDir))
                        psi.EnvironmentVariables["RHINO_ELNERIO_RESOURCES_DIR"] = resDir;
                }
                using (var proc = Process.Start(psi))
                {
                    proc.WaitForExit(10000);
                    return proc.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Collects candidate folders in priority order and returns the first that exists and holds
        /// a pyproject.toml, or null. The configured ServerPath comes first, then a server folder
        /// beside each ancestor, then fixed per-user locations.
        /// </summary>
        internal static string FindServerDirectory()
        {
            var candidates = new List<string>();

            // 1) AIConfig ServerPath
            try
            {
                // A failing config load is ignored, so detection falls through to the remaining
                // candidates.
                var aiConfig = AIConfig.Load();
                if (!string.IsNullOrEmpty(aiConfig.ServerPath))
                    candidates.Add(aiConfig.ServerPath);
            }
            catch { }

            // 2) Auto-detect by walking up to five parents from the assembly location,
            //    looking for a "server" sub-dir with pyproject.toml.
            string ghaDir = Path.GetDirectoryName(typeof(SettingsDialog).Assembly.Location);
            if (ghaDir != null)
            {
                string current = ghaDir;
                // For an assembly in C:\a\b\c this adds C:\a\b\server, C:\a\server and C:\server.
                // It then stops early because the drive root has no parent.
                for (int i = 0; i < 5; i++)
                {
                    string parent = Path.GetDirectoryName(current);
                    if (parent == null) break;
                    candidates.Add(Path.Combine(parent, "server"));
                    current = parent;
                }
            }

            // 3) Standard Windows install locations
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            candidates.Add(Path.Combine(appData, "RhinoElnerio", "server"));
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            candidates.Add(Path.Combine(userProfile, "Documents", "Projects", "rhino-mcp", "server"));
            candidates.Add(Path.Combine(userProfile, "rhino-mcp", "server"));

            // Candidates are checked in the order added, so an earlier match shadows every later
            // one.
            foreach (string dir in candidates)
            {
                if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, "pyproject.toml")))
                    return dir;
            }
            return null;
        }

        /// <summary>
        /// Holds the outcome of a command-line run: an exit code, a timeout flag and two captured
        /// text values.
        /// </summary>
        private sealed class CliConfigurationResult
        {
            public int ExitCode { get; set; }
            public bool TimedOut { get; set; }
            public string Output { get; set; }
            public string Stdout { get; set; }
        }

        /// <summary>
        /// When the button exists but is hidden or disabled, the user is only informed and nothing
        /// is sent. A null button skips that guard.
        /// </summary>
        private void ExportToRepo()
        {
            try
            {
                if (_exportToRepoBtn != null &&
                    (!_exportToRepoBtn.Visible || !_exportToRepoBtn.Enabled))
                {
                    MessageBox.Show(this,
                        "Repo export is unavailable from this installation.",
                        "Export to Repo", MessageBoxType.Information);
                    return;
                }

                var confirm = MessageBox.Show(this,
                    "This will overwrite existing skill/technique files with the same names in the repo. Continue?",
                    "Confirm Export", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
                if (confirm != DialogResult.Yes) return;
                // Serializes to the command export_to_repo with an empty params object; the @
                // prefix only lets the C# keyword params serve as a member name.
                var req = new { command = "export_to_repo", @params = new { } };
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(req);
                string resp = CommandHandler.Handle(json, "direct", false);
                // A response that is not a JSON object makes Parse throw, which lands in the catch
                // and shows the failure text.
                var parsed = Newtonsoft.Json.Linq.JObject.Parse(resp);
                var result = parsed["result"];
                // An error member in result takes priority. Otherwise the message member is shown,
                // with a fixed text when result or message is absent, and the button state is
                // refreshed only on this success path.
                if (result?["error"] != null)
                {
                    MessageBox.Show(this, result["error"].ToString(),
                        "Export to Repo", MessageBoxType.Error);
                }
                else
                {
                    string message = result?["message"]?.ToString() ?? "Export complete.";
                    MessageBox.Show(this, message, "Export to Repo", MessageBoxType.Information);
                    RefreshExportToRepoButtonState();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Export failed: " + ex.Message, "Error", MessageBoxType.Error);
            }
        }

        /// <summary>
        /// The three access mode keys in a fixed order.
        /// </summary>
        private static readonly string[] AccessModeOrder = { "desktop", "byok", "cli" };
    }
}
