/*
 * Keeps a Python runtime under the user's local application data folder. It checks the selected
 * generation against SHA-256 hashes, runs a bundled installer script to prepare or update it, and
 * builds the command that launches it. GetRepairReasons gates both maintenance and launch: an
 * empty list means current.json, the manifest and every listed file match their hashes. Prepare
 * runs the installer with a ten-minute limit and a process-tree kill, and it checks the JSON the
 * installer prints. One background maintenance task can be queued per process, and callers can
 * wait for it before launching.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography;

namespace RhinoElnerio.AI
{
    static class DesktopRuntimeSetup
    {
        /// <summary>
        /// Ten minutes, measured by a stopwatch across the whole installer run in Prepare.
        /// </summary>
        const int ProcessTimeoutMs = 600000;

        /// <summary>
        /// Guards _automaticUpdate so that concurrent callers create at most one maintenance task
        /// and see the same reference.
        /// </summary>
        static readonly object UpdateLock = new object();

        /// <summary>
        /// Nothing shown resets this field, so once a task is queued, later QueueAutomaticUpdate
        /// calls return early even after it finishes.
        /// </summary>
        static Task _automaticUpdate;

        internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RhinoElnerio", "Desktop");
        internal static string Launcher => Path.Combine(Root, "desktop_runtime.py");
        /// <summary>
        /// "-I" runs Python in isolated mode, so PYTHON* environment variables and user
        /// site-packages are ignored. Each read builds a new array, and IsManaged checks for
        /// exactly this shape.
        /// </summary>
        internal static string[] Arguments => new[] { "-I", Launcher, "launch" };

        /// <summary>
        /// Runs maintain on the thread pool and turns its exceptions into log messages, so the task
        /// itself does not fault. The outer catch only covers failures while scheduling.
        /// </summary>
        internal static void QueueAutomaticUpdate(Func<MaintenanceResult> maintain, Action<string> log = null)
        {
            try
            {
                lock (UpdateLock)
                {
                    if (_automaticUpdate != null)
                        return;
                    _automaticUpdate = Task.Run(() =>
                    {
                        try
                        {
                            MaintenanceResult result = maintain();
                            // The result is an enum, so the message ends with the member name,
                            // such as "Current".
                            LogMaintenance(log, "Desktop tools maintenance: " + result);
                        }
                        catch (Exception caught)
                        {
                            LogMaintenance(log, "Desktop tools update deferred; existing setup retained: " + caught.Message);
                        }
                    });
                }
            }
            catch (Exception caught)
            {
                LogMaintenance(log, "Could not schedule tools maintenance: " + caught.Message);
            }
        }

        /// <summary>
        /// Exceptions thrown by the log callback are swallowed so that logging cannot fault the
        /// task or reach the caller.
        /// </summary>
        static void LogMaintenance(Action<string> log, string message)
        {
            try { log?.Invoke(message); } catch { }
        }

        /// <summary>
        /// Returns at once if nothing was queued. A cancelled Wait throws
        /// OperationCanceledException, and the final check also catches cancellation when there is
        /// no task.
        /// </summary>
        internal static void WaitForAutomaticUpdate(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Task update;
            lock (UpdateLock) update = _automaticUpdate;
            update?.Wait(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Runs an update only when a valid runtime already exists. It reads the installed version
        /// from the selected generation's manifest and compares it with the bundled version. For
        /// example, installed 1.2.0 and bundled 1.3.0 leads to Prepare using that generation's own
        /// python.exe, which returns Updated.
        /// </summary>
        internal static MaintenanceResult MaintainExistingRuntime(string resources, string wheel, string version, string runtimeRoot = null, Action<string> prepare = null)
        {
            string desktopRoot = runtimeRoot ?? Root;
            // Only structure is checked here, without the wheel. A broken or absent runtime is
            // reported, not installed from scratch.
            if (GetRepairReasons(null, desktopRoot).Count != 0) return MaintenanceResult.NotConfigured;
            // Throwing makes the queued task log "update deferred" and leave the current setup
            // untouched.
            if (string.IsNullOrWhiteSpace(resources) || string.IsNullOrWhiteSpace(wheel) || !File.Exists(wheel))
                throw new InvalidOperationException("The bundled tools are unavailable; keeping the prepared runtime.");
            var current = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(
                Path.Combine(desktopRoot, "current.json")));
            string generationRoot = Path.Combine(desktopRoot, "generations", (string)current["generation"]);
            string manifest = File.ReadAllText(Path.Combine(generationRoot, "manifest.json"));
            // Version.TryParse needs at least major.minor, so a value like "1" makes this throw.
            if (!Version.TryParse((string)Newtonsoft.Json.Linq.JObject.Parse(manifest)["version"], out Version installedVersion) ||
                !Version.TryParse(version, out Version bundledVersion))
                throw new InvalidOperationException("Cannot verify the runtime version; keeping the prepared runtime.");
            if (installedVersion > bundledVersion) return MaintenanceResult.NewerInstalled;
            // With equal versions, the runtime is still rebuilt if the wheel, launcher or resource
            // hashes differ from the bundle.
            if (installedVersion == bundledVersion && GetRepairReasons(wheel, desktopRoot).Count == 0) return MaintenanceResult.Current;
            string python = Path.Combine(generationRoot, "env", "Scripts", "python.exe");
            // An injected prepare delegate replaces the installer run and receives only the
            // interpreter path.
            if (prepare != null) prepare(python);
            else Prepare(python, resources, wheel, version, false, null, desktopRoot);
            return MaintenanceResult.Updated;
        }

        internal enum MaintenanceResult { NotConfigured, Current, NewerInstalled, Updated }

        internal sealed class RuntimeLaunchSpec
        {
            internal string Python { get; set; }
            internal string[] Arguments { get; set; }
        }

        /// <summary>
        /// Checks structure only (no wheel comparison) and throws with every reason joined by "; ".
        /// Otherwise it returns the selected generation's interpreter together with the launcher
        /// arguments.
        /// </summary>
        internal static RuntimeLaunchSpec GetLaunchSpec(string bundledWheel = null)
        {
            var reasons = GetRepairReasons(null);
            if (reasons.Count != 0)
                throw new InvalidOperationException(string.Join("; ", reasons) + ". Open Settings and run connection setup.");
            var current = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(
                Path.Combine(Root, "current.json")));
            return new RuntimeLaunchSpec
            {
                Python = Path.Combine(Root, "generations", (string)current["generation"], "env", "Scripts", "python.exe"),
                Arguments = Arguments
            };
        }

        /// <summary>
        /// Returns true only for exactly three values matching Arguments, with the launcher path
        /// compared through CodexConfigWriter.SamePath. A null sequence gives false.
        /// </summary>
        internal static bool IsManaged(System.Collections.Generic.IEnumerable<string> arguments)
        {
            var values = arguments == null ? null : arguments.ToArray();
            return values != null && values.Length == 3 && values[0] == "-I" && values[2] == "launch" &&
                CodexConfigWriter.SamePath(values[1], Launcher);
        }

        internal static void Prepare(string python, string resources, string wheel, string version,
            bool rebuildDamagedMetadata = false, Action<string> progress = null, string runtimeRoot = null,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string desktopRoot = runtimeRoot ?? Root;
            // The installer script comes from the bundled resources, not from the copy already
            // installed under the root.
            string setup = Path.Combine(resources, "desktop_runtime.py");
            if (!File.Exists(setup) || !File.Exists(wheel))
                throw new InvalidOperationException("This Elnerio package is missing its Desktop installer or bundled wheel. Rebuild or reinstall the package.");
            var arguments = new System.Collections.Generic.List<string> {
                "-I", setup, "prepare", "--root", desktopRoot, "--wheel", wheel,
                "--resources", resources, "--plugin-version", version, "--allow-downloads"
            };
            if (rebuildDamagedMetadata) arguments.Add("--rebuild-damaged-metadata");
            // Each argument is quoted by Quote and then joined into a single Windows command line.
            var startInfo = new ProcessStartInfo(python, string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            int exitCode;
            string output, errors;
            using (var process = Process.Start(startInfo))
            {
                // Both pipes are read at the same time as the wait, so the child cannot stall on a
                // full output buffer.
                Task<string> done = process.StandardOutput.ReadToEndAsync();
                Task<string> setupErrors = ReadSetupErrors(process.StandardError, progress);
                var timer = Stopwatch.StartNew();
                // Polls every 100 ms so cancellation and the timeout are noticed while the
                // installer runs.
                while (!process.WaitForExit(100))
                {
                    if (cancellationToken.IsCancellationRequested || timer.ElapsedMilliseconds >= ProcessTimeoutMs)
                    {
                        // After the kill, cancellation surfaces as OperationCanceledException;
                        // otherwise a TimeoutException is thrown.
                        StopInstaller(process);
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new TimeoutException("Desktop runtime preparation timed out. The previous runtime remains selected unless preparation already completed. Retry setup.");
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Streams can stay open after the exit if a descendant process inherited them, so
                // the wait is capped at 10 seconds.
                if (!Task.WaitAll(new Task[] { done, setupErrors }, 10000, cancellationToken))
                    throw new TimeoutException("The installer exited but did not close its output streams. Retry connection setup.");
                output = done.Result;
                errors = setupErrors.Result;
                exitCode = process.ExitCode;
            }
            if (exitCode != 0)
            {
                // Keeps the last 600 characters. For example, 1000 characters of stderr become
                // characters 400 to 999.
                string detail = errors.Trim();
                if (detail.Length > 600) detail = detail.Substring(detail.Length - 600);
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail)
                    ? "Desktop runtime preparation failed." : detail);
            }
            // Stdout must be a JSON object whose "root" is the same path as desktopRoot. A parse
            // error is passed on to the caller.
            var result = Newtonsoft.Json.Linq.JObject.Parse(output);
            if (!CodexConfigWriter.SamePath((string)result["root"], desktopRoot))
                throw new InvalidOperationException("Desktop installer returned an unexpected runtime location.");
        }

        /// <summary>
        /// taskkill /T /F forcibly ends the installer and all of its child processes. This throws
        /// if taskkill takes more than 10 s, or if the installer has not exited within 5 s
        /// afterwards.
        /// </summary>
        static void StopInstaller(Process process)
        {
            if (process.HasExited) return;
            var startInfo = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                "/PID " + process.Id + " /T /F")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var taskkill = Process.Start(startInfo))
            {
                Task<string> output = taskkill.StandardOutput.ReadToEndAsync();
                Task<string> errors = taskkill.StandardError.ReadToEndAsync();
                if (!taskkill.WaitForExit(10000) || !process.WaitForExit(5000))
                    throw new InvalidOperationException("The setup installer could not be stopped. Close Rhino before retrying setup.");
                // Drains taskkill's output for up to one second; the text is discarded.
                Task.WaitAll(new Task[] { output, errors }, 1000);
            }
        }

        /// <summary>
        /// A line such as "ELNERIO_SETUP_PROGRESS:Installing" is passed to progress as
        /// "Installing". Every other line is kept, trimmed to its last 600 characters as reading
        /// goes on, so memory use stays bounded.
        /// </summary>
        static async Task<string> ReadSetupErrors(StreamReader reader, Action<string> progress)
        {
            var errors = new StringBuilder();
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                if (line.StartsWith("ELNERIO_SETUP_PROGRESS:", StringComparison.Ordinal))
                    progress?.Invoke(line.Substring("ELNERIO_SETUP_PROGRESS:".Length));
                else
                {
                    errors.AppendLine(line);
                    if (errors.Length > 600) errors.Remove(0, errors.Length - 600);
                }
            }
            return errors.ToString();
        }

        /// <summary>
        /// Structural problems throw InvalidDataException, and any exception becomes one generic
        /// reason. When bundledWheel is given, up to three freshness reasons can be added: for the
        /// wheel, the launcher and the resources.
        /// </summary>
        internal static System.Collections.Generic.List<string> GetRepairReasons(string bundledWheel, string runtimeRoot = null)
        {
            var reasons = new System.Collections.Generic.List<string>();
            string desktopRoot = runtimeRoot ?? Root;
            try
            {
                string launcher = Path.Combine(desktopRoot, "desktop_runtime.py");
                // A missing launcher returns right away, so the other checks are skipped.
                if (!File.Exists(launcher)) { reasons.Add("Desktop launcher is missing"); return reasons; }
                var current = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(desktopRoot, "current.json")));
                string generation = (string)current["generation"];
                // Format must be 1, and generation must be "g-" followed by 32 lowercase hex
                // digits, which also keeps the name free of path separators.
                if ((int?)current["format"] != 1 || generation == null || !Regex.IsMatch(generation, "^g-[a-f0-9]{32}$"))
                    throw new InvalidDataException();
                string generationRoot = Path.Combine(desktopRoot, "generations", generation);
                string manifestPath = Path.Combine(generationRoot, "manifest.json");
                // Hash returns lowercase hex and the comparison is ordinal, so a stored hash in
                // uppercase counts as a mismatch.
                if (Hash(manifestPath) != (string)current["manifest_sha256"]) throw new InvalidDataException();
                var manifest = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(manifestPath));
                if ((int?)manifest["format"] != 1 || !File.Exists(Path.Combine(generationRoot, "env", "Scripts", "python.exe")))
                    throw new InvalidDataException();
                var files = manifest["files"] as Newtonsoft.Json.Linq.JObject;
                if (files == null || !files.Properties().Any()) throw new InvalidDataException();
                foreach (var file in files.Properties())
                {
                    // Every entry must map a contained relative path to a string hash that matches
                    // the file on disk.
                    if (file.Value.Type != Newtonsoft.Json.Linq.JTokenType.String ||
                        Hash(ContainedFile(generationRoot, file.Name)) != (string)file.Value) throw new InvalidDataException();
                }
                if (bundledWheel != null && Hash(bundledWheel) != (string)manifest["wheel_sha256"])
                    reasons.Add("Desktop runtime needs the current bundled server; run setup to prepare it");
                if (bundledWheel != null)
                {
                    // For a wheel at P/wheel/x.whl, the package root is P.
                    string packageRoot = Directory.GetParent(Path.GetDirectoryName(bundledWheel)).FullName;
                    string bundledLauncher = Path.Combine(packageRoot, "desktop_runtime.py");
                    if (!File.Exists(bundledLauncher) || Hash(launcher) != Hash(bundledLauncher))
                        reasons.Add("Desktop launcher needs updating; run setup");
                    var expected = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (string bundledFile in Directory.EnumerateFiles(packageRoot, "*", SearchOption.AllDirectories))
                    {
                        // Manifest keys are "resources/" plus the path relative to P. The wheel
                        // folder, __pycache__ folders and desktop_runtime.py files are left out.
                        string relative = bundledFile.Substring(packageRoot.Length + 1).Replace('\\', '/');
                        if (!relative.StartsWith("wheel/", StringComparison.Ordinal) &&
                            !relative.Split('/').Contains("__pycache__") &&
                            Path.GetFileName(bundledFile) != "desktop_runtime.py")
                            expected["resources/" + relative] = Hash(bundledFile);
                    }
                    // Flags drift both ways: an expected file that is absent or hashed differently
                    // (a missing key reads as null), or a manifest "resources/" entry that the
                    // package no longer has.
                    if (expected.Any(file => (string)files[file.Key] != file.Value) ||
                        files.Properties().Any(file => file.Name.StartsWith("resources/", StringComparison.Ordinal) && !expected.ContainsKey(file.Name)))
                        reasons.Add("Desktop resources need updating; run setup");
                }
            }
            catch { reasons.Add("Desktop runtime is missing or incomplete; run setup to repair it"); }
            return reasons;
        }

        /// <summary>
        /// Rejects empty or rooted paths and any ".", ".." or colon segment, and requires the full
        /// path to lie under root (ignoring case). It then walks up from the file to root and
        /// rejects any reparse point, such as a symlink or junction. GetAttributes throws for a
        /// missing file.
        /// </summary>
        static string ContainedFile(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
                relative.Replace('\\', '/').Split('/').Any(part => part == ".." || part == "." || part.Contains(":")))
                throw new InvalidDataException();
            string absoluteRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(absoluteRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            for (string item = full; !string.Equals(item, absoluteRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); item = Path.GetDirectoryName(item))
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
            return full;
        }

        /// <summary>
        /// Returns the SHA-256 of the file contents as 64 lowercase hex characters.
        /// </summary>
        static string Hash(string path)
        {
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Quotes a value for the Windows command-line parser, which doubles backslashes only
        /// before a quote or at the end. For example, a\"b becomes "a\\\"b", and C:\dir\ becomes
        /// "C:\dir\\".
        /// </summary>
        internal static string Quote(string value)
        {
            var result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\') { slashes++; continue; }
                // Pending backslashes are doubled, plus one escape, only when a quote follows;
                // otherwise they are copied unchanged.
                result.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                result.Append(ch);
                slashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote.
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
