/*
 * Runs the Codex command-line tool as a child process for one request and returns its trimmed
 * standard output. SendAsync gets the executable from ResolveCliPath and the arguments from
 * BuildCliArgs, which also stores the prompt in _stdinPrompt. It then launches through
 * BuildProcessStartInfo, writes the prompt to standard input, and waits for exit while reading
 * both output streams. _process and _stdinPrompt are shared instance state, so overlapping calls
 * on one instance would overwrite each other. Cancellation and Dispose both end the child through
 * SafeKill.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoElnerio.AI
{
    public sealed class CodexClient : IDisposable
    {
        private readonly AIConfig _config;
        /// <summary>
        /// Set only by the internal constructor; when present it replaces the plugin's live MCP
        /// port in BuildCliArgs, and a null result still aborts the call.
        /// </summary>
        private readonly Func<int?> _portFactory;
        /// <summary>
        /// Child from the latest SendAsync; each call replaces it without disposing the previous
        /// one, and SafeKill and Dispose act on whichever is current.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Prompt text written to stdin, set in BuildCliArgs and cleared by CleanupTempFile after
        /// each call; RemovePromptEcho strips it from diagnostics while it is set.
        /// </summary>
        private string _stdinPrompt;
        private string _tempPromptFile;
        internal const string DefaultModel = "gpt-6-astra";
        public event Action<string> OnError;
        /// <summary>
        /// Arguments are the source tag "codex", the trimmed stderr line, and a state of running,
        /// done or error.
        /// </summary>
        public event Action<string, string, string> OnToolProgress;

        public CodexClient(AIConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        internal CodexClient(AIConfig config, Func<int?> portFactory)
            : this(config)
        {
            _portFactory = portFactory;
        }

        /// <summary>
        /// Lookup order is the configured path, then fixed per-user install locations, then the
        /// newest bundled copy, and finally a bare name left to the OS search path.
        /// </summary>
        public string ResolveCliPath()
        {
            // Whitespace-only settings count as unset, and a configured path is returned without
            // checking that it exists.
            if (!string.IsNullOrWhiteSpace(_config.CodexCliPath))
            {
                return _config.CodexCliPath;
            }

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            var candidates = new[]
            {
                Path.Combine(appData, "npm", "codex.cmd"),
                Path.Combine(home, ".local", "bin", "codex.exe"),
                Path.Combine(home, ".local", "bin", "codex")
            };

            foreach (var c in candidates)
            {
                if (File.Exists(c)) return c;
            }

            var bundled = FindBundledAppExecutable();
            if (bundled != null) return bundled;

            return Environment.OSVersion.Platform == PlatformID.Win32NT ? "codex.cmd" : "codex";
        }

        // The Codex desktop app bundles its own CLI at a versioned path:
        //   %LOCALAPPDATA%\OpenAI\Codex\bin\<version>\codex.exe
        // We discover the newest version dynamically.
        internal static string FindBundledAppExecutable()
        {
            // Picks the codex.exe with the latest write time rather than comparing folder names;
            // any I/O or permission error yields null, and the search falls through to the bare
            // name.
            try
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var root = Path.Combine(local, "OpenAI", "Codex", "bin");
                if (!Directory.Exists(root)) return null;

                string best = null;
                DateTime bestTime = DateTime.MinValue;
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    var exe = Path.Combine(dir, "codex.exe");
                    if (!File.Exists(exe)) continue;
                    var t = File.GetLastWriteTimeUtc(exe);
                    if (t > bestTime) { best = exe; bestTime = t; }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        public async Task<string> SendAsync(string userMessage, string systemPrompt, CancellationToken ct)
        {
            var cliPath = ResolveCliPath();
            var args = BuildCliArgs(userMessage, systemPrompt);

            // The finally block clears the stored prompt even when launch, the exit-code check or
            // cancellation throws.
            try
            {
                var psi = BuildProcessStartInfo(cliPath, args);

                // Optional BYOK env inject
                if (_config.CodexUseByokKey && !string.IsNullOrWhiteSpace(_config.ByokApiKey))
                {
                    psi.EnvironmentVariables["CODEX_API_KEY"] = _config.ByokApiKey;
                    psi.EnvironmentVariables["OPENAI_API_KEY"] = _config.ByokApiKey;
                }

                if (_config.CodexUseByokKey && !string.IsNullOrWhiteSpace(_config.ByokAnthropicApiKey))
                {
                    psi.EnvironmentVariables["ANTHROPIC_API_KEY"] = _config.ByokAnthropicApiKey;
                }

                try
                {
                    _process = Process.Start(psi);
                    if (_process == null)
                        throw new InvalidOperationException("Process.Start returned null.");
                }
                catch (Exception ex)
                {
                    // Any start failure is rewrapped with an install hint, keeping the original
                    // exception as the inner one.
                    throw new InvalidOperationException(
                        $"Failed to launch Codex CLI ('{cliPath}'). Install it with: npm i -g @openai/codex, or set CodexCliPath in Settings.",
                        ex);
                }

                // Codex treats the "-" positional prompt as the entire stdin task.
                try
                {
                    // Raw UTF-8 bytes without a byte-order mark keep the prompt's first characters
                    // clean. Closing the stream signals end of input, which the "-" prompt
                    // argument waits for. A write failure, such as the child exiting early, is
                    // ignored here and surfaces through the exit code instead.
                    if (_process.StartInfo.RedirectStandardInput)
                    {
                        var stdinPayload = _stdinPrompt ?? string.Empty;
                        var inputBytes = new UTF8Encoding(false).GetBytes(stdinPayload);
                        _process.StandardInput.BaseStream.Write(inputBytes, 0, inputBytes.Length);
                        _process.StandardInput.BaseStream.Flush();
                        _process.StandardInput.Close();
                    }
                }
                catch { }

                string stdout;
                string stderr;
                // Both streams are read before waiting so a full pipe buffer cannot stall the
                // child. On cancellation the registration kills the child, which lets WaitForExit
                // return.
                using (ct.Register(() => SafeKill()))
                {
                    var stdoutTask = _process.StandardOutput.ReadToEndAsync();
                    var stderrTask = _process.StandardError.ReadToEndAsync();
                    await Task.Run(() => _process.WaitForExit()).ConfigureAwait(false);
                    stdout = await stdoutTask.ConfigureAwait(false);
                    stderr = await stderrTask.ConfigureAwait(false);
                }

                // After a cancellation kill this throws OperationCanceledException instead of
                // reporting the killed process's nonzero exit code.
                ct.ThrowIfCancellationRequested();

                if (_process.ExitCode != 0)
                {
                    // Prefers stderr and falls back to stdout when stderr is blank; the prompt
                    // echo is removed so the error message does not repeat the whole request.
                    var diagnostic = RemovePromptEcho(!string.IsNullOrWhiteSpace(stderr) ? stderr : stdout);
                    var modelError = ModelCatalog.DescribeUnavailableModel("Codex", _config.CodexCliModel, diagnostic);
                    if (modelError != null)
                    {
                        throw new InvalidOperationException(
                            $"{modelError} Details: {TrimForError(diagnostic)}");
                    }

                    throw new InvalidOperationException(
                        $"Codex CLI exited with code {_process.ExitCode}: {TrimForError(diagnostic)}");
                }

                // On success, stderr is still scanned for progress and warnings but never fails
                // the call.
                if (!string.IsNullOrWhiteSpace(stderr))
                {
                    RouteStderrLines(stderr);
                }

                return (stdout ?? string.Empty).Trim();
            }
            finally
            {
                CleanupTempFile();
            }
        }

        private ProcessStartInfo BuildProcessStartInfo(string cliPath, string args)
        {
            // Codex CLI is a Node wrapper. On Windows the npm shim is codex.cmd,
            // which CreateProcess cannot launch directly. Route cmd.* through
            // cmd.exe /C so PATHEXT and the .cmd extension are honored.
            // Use a single inner-quoted command so the user account path stays intact.
            if (cliPath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                || cliPath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
            {
                // Example: for a cliPath of C:\Users\a b\npm\codex.cmd the arguments become /C
                // ""C:\Users\a b\npm\codex.cmd" -a never ... -". cmd strips the outer pair of
                // quotes and keeps the quoted path with its space.
                return new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C \"\"" + cliPath + "\" " + args + "\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
            }

            return new ProcessStartInfo
            {
                FileName = cliPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
        }

        private string BuildCliArgs(string userMessage, string systemPrompt)
        {
            // The plugin's active port is used unless a port factory was injected; neither yields
            // a port until MCP runs in this window.
            var liveRuntimePort = RhinoElnerioPlugin.Instance?.ActiveMcpPort;
            var expectedPort = _portFactory == null ? liveRuntimePort : _portFactory();
            if (!expectedPort.HasValue)
            {
                throw new InvalidOperationException("Start MCP in this Rhino window before using Local CLI.");
            }
            // A port of 8123 yields "-c mcp_servers.rhino.env.RHINO_ELNERIO_PORT='8123' ",
            // pointing the rhino MCP server entry at this window's port.
            var portOverride = expectedPort.HasValue
                ? "-c mcp_servers.rhino.env.RHINO_ELNERIO_PORT='"
                    + expectedPort.Value.ToString(CultureInfo.InvariantCulture) + "' "
                : "";
            // This side effect must happen before launch, because SendAsync writes _stdinPrompt
            // once the process starts.
            _stdinPrompt = BuildStdinPrompt(userMessage, systemPrompt);
            // Parts are joined directly, so each piece, including the model arguments from
            // ModelCatalog, must end with a space. The six enabled tools each get approval_mode
            // 'approve', and the final "-" makes the CLI read the prompt from stdin.
            return
                "-a never -s workspace-write exec --skip-git-repo-check "
                + ModelCatalog.CodexCliModelArgs(_config.CodexCliModel)
                + "--color never "
                + portOverride
                + "-c windows.sandbox='unelevated' "
                + "-c mcp_optional_startup_grace_ms=" + CodexConfigWriter.StartupGraceMs.ToString() + " "
                + "-c mcp_servers.rhino.enabled_tools=['get_context_and_recipes','discover_tools','execute_tool','execute_plan','get_elnerio_status','get_mcp_connection_status'] "
                + "-c mcp_servers.rhino.tools.get_context_and_recipes.approval_mode='approve' "
                + "-c mcp_servers.rhino.tools.discover_tools.approval_mode='approve' "
                + "-c mcp_servers.rhino.tools.execute_tool.approval_mode='approve' "
                + "-c mcp_servers.rhino.tools.execute_plan.approval_mode='approve' "
                + "-c mcp_servers.rhino.tools.get_elnerio_status.approval_mode='approve' "
                + "-c mcp_servers.rhino.tools.get_mcp_connection_status.approval_mode='approve' "
                + "-";
        }

        private static string BuildStdinPrompt(string userMessage, string systemPrompt)
        {
            var user = userMessage ?? string.Empty;
            // A blank system prompt sends the user text alone; otherwise the trimmed system
            // prompt, a blank line and a "User request:" header come first. The extra 64
            // characters of capacity cover the header and line breaks.
            if (string.IsNullOrWhiteSpace(systemPrompt)) return user;

            var sb = new StringBuilder(systemPrompt.Length + user.Length + 64);
            sb.AppendLine(systemPrompt.Trim());
            sb.AppendLine();
            sb.AppendLine("User request:");
            sb.Append(user);
            return sb.ToString();
        }

        private static string QuoteCli(string s)
        {
            // Quote for Windows CreateProcess command-line parsing.
            return "\"" + (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string TrimForError(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "No error output.";
            var t = text.Trim();
            // Keeps the tail: a 5000-character text yields its last 1200 characters.
            if (t.Length > 1200)
                return t.Substring(t.Length - 1200);
            return t;
        }

        private void RouteStderrLines(string stderr)
        {
            var cleaned = RemovePromptEcho(stderr);
            var lines = cleaned.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var errorLines = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                // "completed" is tested first, so a line mentioning both completion and an error
                // counts as done. "mcp: rhino failed" gives error, and any other mcp: line gives
                // running.
                if (trimmed.StartsWith("mcp:", StringComparison.OrdinalIgnoreCase))
                {
                    var state = "running";
                    if (trimmed.IndexOf("(completed)", StringComparison.OrdinalIgnoreCase) >= 0
                        || trimmed.IndexOf("completed", StringComparison.OrdinalIgnoreCase) >= 0)
                        state = "done";
                    else if (trimmed.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                        || trimmed.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
                        state = "error";

                    OnToolProgress?.Invoke("codex", trimmed, state);
                }
                else if (Regex.IsMatch(trimmed, @"^(?:(?:\d{4}-\d{2}-\d{2}T\S+)\s+)?(?:error|warn(?:ing)?|fatal)(?:\s|:|\[)", RegexOptions.IgnoreCase)
                    || trimmed.StartsWith("Traceback (most recent call last):", StringComparison.Ordinal))
                {
                    errorLines.Add(trimmed);
                }
            }

            // All collected lines go into a single OnError call, cut to the last 1200 characters.
            if (errorLines.Count > 0)
                OnError?.Invoke("Codex: " + TrimForError(string.Join("\n", errorLines)));
        }

        private string RemovePromptEcho(string text)
        {
            // Line endings are normalised on both sides so an echo with CRLF still matches. Only
            // exact copies of the whole trimmed prompt are removed, and an empty prompt leaves the
            // text unchanged.
            var input = (text ?? string.Empty).Replace("\r\n", "\n");
            var prompt = (_stdinPrompt ?? string.Empty).Replace("\r\n", "\n").Trim();
            return prompt.Length > 0 ? input.Replace(prompt, string.Empty) : input;
        }

        private void SafeKill()
        {
            try
            {
                if (_process != null && !_process.HasExited)
                {
                    // For the cmd.exe wrapper, killing cmd alone would leave the CLI it started
                    // running, so the whole tree is ended first.
                    if (string.Equals(_process.StartInfo.FileName, "cmd.exe", StringComparison.OrdinalIgnoreCase))
                        KillTree(_process.Id);
                    _process.Kill();
                }
            }
            catch { }
        }

        internal static void KillTree(int pid)
        {
            // /T includes child processes and /F forces termination. The wait lets taskkill finish
            // first, and the Kill that follows may then throw on an exited process, which
            // SafeKill's catch absorbs.
            var psi = new ProcessStartInfo("taskkill", "/T /F /PID " + pid.ToString(CultureInfo.InvariantCulture))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var killer = Process.Start(psi))
            {
                killer?.WaitForExit();
            }
        }

        public void Dispose()
        {
            // Kills before disposing, so a running child is ended rather than left orphaned.
            SafeKill();
            try { _process?.Dispose(); } catch { }
            CleanupTempFile();
        }

        private void CleanupTempFile()
        {
            // Once cleared, RemovePromptEcho strips nothing, so it is only meaningful during
            // SendAsync.
            _stdinPrompt = null;
            if (!string.IsNullOrEmpty(_tempPromptFile))
            {
                try { File.Delete(_tempPromptFile); } catch { }
                _tempPromptFile = null;
            }
        }
    }
}
