using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    // Calls into the user's Claude Code subscription by spawning the `claude` CLI in headless
    // stream-json mode. The CLI handles its own agentic loop and tool dispatch. When Rhino tools are
    // served through the bundled MCP server (the usual case), tool_use blocks the CLI emits are only
    // reported to the UI. Without an MCP config, a tool_use block for one of OUR Rhino tools is
    // executed in Rhino and fed back as a `tool_result` over our stdin, while the CLI's own internal
    // tools are answered with an error result.
    //
    // Transport: `claude --print --verbose --allowedTools mcp__rhino --input-format stream-json
    // --output-format stream-json --include-partial-messages`. Then:
    //   stdin  -> {"type":"user","message":{...}} the user message and the tool_results we send
    //   stdout -> stream_event {type:"stream_event", event:{type:...}} raw Anthropic SSE events, with
    //             --include-partial-messages
    //             assistant {type:"assistant", message:{content:[...]}}  complete content blocks
    //             result   {type:"result", session_id, is_error, ...}  final summary
    //             system   {type:"system", session_id, ...}  init
    //
    // Auth: the CLI uses its own stored login, unless the user chose API key usage in our settings,
    // in which case the stored key is forwarded to the CLI as ANTHROPIC_API_KEY.
    public sealed class AgentCliClient : System.IDisposable
    {
        private readonly System.Object _stdinLock = new System.Object();
        private readonly System.Threading.Tasks.TaskCompletionSource<bool> _exited = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly AIConfig _config;
        private readonly System.Func<DesktopRuntimeSetup.RuntimeLaunchSpec> _launchFactory;
        private readonly System.Func<int?> _portFactory;
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, System.Text.StringBuilder>> _streamedText = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, System.Text.StringBuilder>>();

        private System.Diagnostics.Process _process;
        private System.IO.StreamWriter _stdin;
        private bool _hasMcpConfig;
        // Message id of the assistant message the stream events currently belong to, plus the raw
        // text the CLI has streamed per content-block index this message. Any streamed block that
        // matches an assistant block by index must not be emitted a second time from the assistant
        // object itself.
        private string _streamMessageId;
        private string _tempMcpConfigPath;

        internal AgentCliClient(AIConfig config, System.Func<DesktopRuntimeSetup.RuntimeLaunchSpec> launchFactory, System.Func<int?> portFactory)
            : this(config)
        {
            _launchFactory = launchFactory;
            _portFactory = portFactory;
        }

        // Fires for every token of model text we relay from the CLI.
        public event System.Action<string> OnTextDelta;

        // Fires for stderr lines and unexpected stream errors.
        public event System.Action<string> OnError;

        // Fires for every tool_use block the CLI emits while Rhino tools are served through the
        // MCP config.
        public event System.Action<string, JObject> OnToolUseObserved;

        // Hook from the CLI stream back into the Rhino tool loop. Returning
        // (success, resultText)—the resultText becomes the tool_result content visible to the model,
        // and success drives the is_error flag on the reply.
        public System.Func<string, JObject, System.Threading.Tasks.Task<(bool, string)>> ToolExecutor { get; set; }

        // Captured from the stream's `system`/`result` events, so the caller can pass it back as
        // `resumeSessionId` on the next turn.
        public string SessionId { get; private set; }

        public AgentCliClient(AIConfig config)
        {
            _config = config ?? throw new System.ArgumentNullException(nameof(config));
        }

        // Resolve the `claude` CLI binary location.
        //
        // On Windows the following locations are checked:
        //   %USERPROFILE%\.local\bin\claude.exe  (native install)
        //   %APPDATA%\npm\claude.cmd           (npm global)
        //   %USERPROFILE%\AppData\Local\Microsoft\WinGet\Packages\Anthropic.ClaudeCode_...\claude.exe
        //   %APPDATA%\Claude\claude-code\<ver>\claude.exe  (Claude Desktop bundled)
        // Otherwise the bare name is returned and resolved through PATH.
        public string ResolveCliPath()
        {
            if (!string.IsNullOrWhiteSpace(_config.AgentCliPath))
            {
                return _config.AgentCliPath;
            }

            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
            {
                var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                var candidates = new[]
                {
                    System.IO.Path.Combine(userProfile, ".local", "bin", "claude.exe"),
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "npm", "claude.cmd"),
                    System.IO.Path.Combine(userProfile, "AppData", "Local", "Microsoft", "WinGet", "Packages", "Anthropic.ClaudeCode_Microsoft.Winget.Source_8wekyb3d8bbwe", "claude.exe"),
                };
                foreach (var c in candidates)
                {
                    if (System.IO.File.Exists(c))
                    {
                        return c;
                    }
                }
                // Claude Desktop bundles the CLI under `%APPDATA%\Claude\claude-code\<version>\claude.exe`.
                // Scan version directories and pick the highest version.
                var desktopBundled = FindClaudeDesktopBundledCli();
                if (desktopBundled != null)
                {
                    return desktopBundled;
                }
            }

            return System.Environment.OSVersion.Platform == System.PlatformID.Win32NT ? "claude.exe" : "claude";
        }

        // Scan Claude Desktop's bundled-build directory for the highest-versioned `claude.exe`.
        // Returns null when nothing is found—callers fall through to the bare `claude.exe` name
        // and let CreateProcess do a PATH lookup.
        internal static string FindClaudeDesktopBundledCli()
        {
            try
            {
                var root = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "Claude", "claude-code");
                if (!System.IO.Directory.Exists(root))
                {
                    return null;
                }
                string best = null;
                System.Version bestVersion = null;
                foreach (var dir in System.IO.Directory.EnumerateDirectories(root))
                {
                    var candidate = System.IO.Path.Combine(dir, "claude.exe");
                    if (!System.IO.File.Exists(candidate))
                    {
                        continue;
                    }
                    var name = System.IO.Path.GetFileName(dir);
                    if (System.Version.TryParse(name, out var v) && (bestVersion == null || v > bestVersion))
                    {
                        best = candidate;
                        bestVersion = v;
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        // Run one `send` against the Claude Agent CLI and pump the stream until its `result`.
        // The CLI is given the system prompt (or the session to resume) and the latest user message.
        public async System.Threading.Tasks.Task SendAsync(
            JToken userContent,
            string systemPrompt,
            System.Collections.Generic.IReadOnlyList<JObject> tools,
            System.Threading.CancellationToken ct,
            string resumeSessionId = null)
        {
            _streamedText.Clear();
            _streamMessageId = null;
            var exe = ResolveCliPath();
            var args = BuildCliArgs(systemPrompt, resumeSessionId);
            if (ToolExecutor == null && !_hasMcpConfig)
            {
                throw new System.InvalidOperationException("AgentCliClient.ToolExecutor must be set before calling SendAsync.");
            }

            System.Diagnostics.ProcessStartInfo psi;
            if (exe.EndsWith(".cmd", System.StringComparison.OrdinalIgnoreCase)
                || exe.EndsWith(".bat", System.StringComparison.OrdinalIgnoreCase))
            {
                // Without UseShellExecute we can't invoke a .cmd/.bat shim directly, so wrap it in
                // cmd /C using the nested-quote form `"<exe>" <args>`.
                psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C \"\"" + exe + "\" " + args + "\"",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8,
                };
            }
            else
            {
                psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8,
                };
            }

            // When the user picked API key usage, forward the stored key as ANTHROPIC_API_KEY so the
            // CLI uses direct API billing instead of its stored subscription login.
            if (_config.AgentCliUseByokKey && !string.IsNullOrWhiteSpace(_config.ByokAnthropicApiKey))
            {
                psi.EnvironmentVariables["ANTHROPIC_API_KEY"] = _config.ByokAnthropicApiKey;
            }

            try
            {
                _process = System.Diagnostics.Process.Start(psi);
            }
            catch (System.Exception launchEx)
            {
                throw new System.InvalidOperationException(
                    "Failed to launch Claude Agent CLI CLI ('" + exe + "'). "
                    + "Install it with: npm i -g @anthropic-ai/claude-code, "
                    + "or set AgentCliPath in Settings.",
                    launchEx);
            }

            _stdin = _process.StandardInput;
            _process.EnableRaisingEvents = true;
            _process.Exited += (_, __) => _exited.TrySetResult(true);

            _ = System.Threading.Tasks.Task.Run(() => PumpStderrAsync(_process.StandardError, ct));

            // The first line we send over stdin is the user's initial message. After that, every
            // line is a tool_result we produce in response to a tool_use the CLI emits.
            await SendStreamJsonAsync(new JObject
            {
                ["type"] = "user",
                ["message"] = new JObject
                {
                    ["role"] = "user",
                    ["content"] = userContent,
                },
            }).ConfigureAwait(false);

            using (ct.Register(() => SafeKill()))
            {
                await PumpStdoutAsync(_process.StandardOutput, ct).ConfigureAwait(false);
            }
        }

        private string BuildCliArgs(string systemPrompt, string resumeSessionId)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("--print ");
            sb.Append("--verbose ");
            sb.Append("--allowedTools mcp__rhino ");
            sb.Append("--input-format stream-json ");
            sb.Append("--output-format stream-json ");
            sb.Append("--include-partial-messages");
            sb.Append(ModelCatalog.ClaudeCliModelArgs(_config.AgentCliModel));

            if (!string.IsNullOrEmpty(resumeSessionId))
            {
                sb.Append(" --resume ");
                sb.Append(QuoteCli(resumeSessionId));
            }
            else if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                sb.Append(" --append-system-prompt ");
                sb.Append(QuoteCli(systemPrompt));
            }

            var mcpPath = BuildMcpConfigIfAvailable();
            _hasMcpConfig = mcpPath != null;
            if (_hasMcpConfig)
            {
                sb.Append(" --mcp-config ");
                sb.Append(QuoteCli(mcpPath));
            }

            return sb.ToString();
        }

        private string BuildMcpConfigIfAvailable()
        {
            try
            {
                var port = RhinoElnerioPlugin.Instance?.ActiveMcpPort;
                if (_portFactory != null)
                    port = _portFactory();
                if (port == null)
                    throw new System.InvalidOperationException("Start Elnerio MCP before using Local CLI.");

                var pluginDir = System.IO.Path.GetDirectoryName(typeof(AgentCliClient).Assembly.Location);
                var wheelRoot = System.IO.Path.Combine(pluginDir, "Resources", "wheel");
                var choices = System.IO.Directory.Exists(wheelRoot)
                    ? System.IO.Directory.GetFiles(wheelRoot, "*.whl")
                    : System.Array.Empty<System.String>();
                if (_launchFactory == null && choices.Length != 1)
                    throw new System.InvalidOperationException("This plugin is missing its unique bundled server wheel. Reinstall the Elnerio package.");
                var launch = _launchFactory != null
                    ? _launchFactory()
                    : DesktopRuntimeSetup.GetLaunchSpec(choices[0]);
                var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RhinoElnerio");
                System.IO.Directory.CreateDirectory(tempDir);
                _tempMcpConfigPath = System.IO.Path.Combine(
                    tempDir,
                    "cli-mcp-" + System.Guid.NewGuid().ToString("N") + ".json");

                var server = ClaudeDesktopConfigWriter.BuildServerEntry(launch.Python, null, launch.Arguments);
                ((JObject)server["env"])["RHINO_ELNERIO_PORT"] = port.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var root = new JObject
                {
                    ["mcpServers"] = new JObject
                    {
                        ["rhino"] = server
                    }
                };
                System.IO.File.WriteAllText(_tempMcpConfigPath, JsonHelper.ToJson(root, Formatting.Indented));
                return _tempMcpConfigPath;
            }
            catch (System.Exception ex)
            {
                throw new System.InvalidOperationException(
                    "Local CLI connection is not ready. Run connection setup in Elnerio Settings. " + ex.Message,
                    ex);
            }
        }

        internal static string FindPython()
        {
            var candidates = new System.Collections.Generic.List<string> { "python", "python3" };

            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
            {
                var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                for (int minor = 10; minor <= 14; minor++)
                {
                    candidates.Add(System.IO.Path.Combine(localAppData, "Programs", "Python", $"Python3{minor}", "python.exe"));
                }
                for (int minor = 10; minor <= 14; minor++)
                {
                    candidates.Add($@"C:\Python3{minor}\python.exe");
                    candidates.Add($@"C:\Python\Python3{minor}\python.exe");
                }

                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "where.exe",
                        Arguments = "python",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var p = System.Diagnostics.Process.Start(psi))
                    {
                        var output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(3000);
                        if (p.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                        {
                            foreach (var line in output.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
                            {
                                var path = line.Trim();
                                if (path.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
                                    && !path.Contains("WindowsApps"))
                                {
                                    candidates.Add(path);
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            foreach (var candidate in candidates)
            {
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = candidate,
                        Arguments = "--version",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var p = System.Diagnostics.Process.Start(psi))
                    {
                        p.WaitForExit(3000);
                        if (p.ExitCode == 0) return candidate;
                    }
                }
                catch { }
            }

            return null;
        }

        private static string QuoteCli(string s)
        {
            // Wrap in double quotes, escaping backslashes and quotes.
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        // Pump stdout messages until the CLI signals completion (`type: "result"`), then return.
        // The CLI also emits a `system` message at startup with the session id.
        private async System.Threading.Tasks.Task PumpStdoutAsync(System.IO.StreamReader reader, System.Threading.CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var readTask = reader.ReadLineAsync();
                if (!readTask.IsCompleted)
                {
                    var completed = await System.Threading.Tasks.Task.WhenAny(readTask, _exited.Task).ConfigureAwait(false);
                    if (completed == _exited.Task && !readTask.IsCompleted)
                    {
                        var drainGrace = System.Threading.Tasks.Task.Delay(3000);
                        if (await System.Threading.Tasks.Task.WhenAny(readTask, drainGrace).ConfigureAwait(false) != readTask)
                        {
                            return;
                        }
                    }
                }
                var line = await readTask.ConfigureAwait(false);
                if (line == null)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(line)) continue;

                JObject msg;
                try
                {
                    msg = JObject.Parse(line);
                }
                catch (System.Exception parseEx)
                {
                    OnError?.Invoke("Agent CLI: failed to parse event: " + parseEx.Message);
                    continue;
                }

                var type = msg["type"]?.ToString();
                switch (type)
                {
                    case "stream_event":
                    {
                        // --include-partial-messages emits raw Anthropic SSE events wrapped in a
                        // stream_event envelope, interleaved with the complete assistant messages.
                        // text_delta events carry the model's visible text a few tokens at a time;
                        // relaying them live keeps the chat from going silent until each turn
                        // finishes. Subagent events (parent_tool_use_id set) are skipped.
                        if (msg["parent_tool_use_id"] != null && msg["parent_tool_use_id"].Type != JTokenType.Null)
                        {
                            break;
                        }
                        HandleStreamEvent(msg["event"] as JObject);
                        break;
                    }

                    case "assistant":
                    {
                        // Text and tool calls arrive as content blocks in this envelope. Pull out
                        // anything the stream events did not already deliver live.
                        await HandleAssistantMessageAsync(msg["message"] as JObject, ct).ConfigureAwait(false);
                        break;
                    }

                    case "result":
                    {
                        var sid = msg["session_id"]?.ToString();
                        if (!string.IsNullOrEmpty(sid))
                        {
                            SessionId = sid;
                        }
                        if (msg["is_error"]?.Type == JTokenType.Boolean && msg["is_error"].Value<bool>())
                        {
                            var err = msg["result"]?.ToString();
                            if (string.IsNullOrWhiteSpace(err))
                            {
                                err = msg["subtype"]?.ToString();
                            }
                            OnError?.Invoke(ModelCatalog.DescribeUnavailableModel("Claude Code", _config.AgentCliModel, err) ?? ("Agent CLI: " + err));
                        }
                        return;
                    }

                    case "system":
                    {
                        // Take the latest session id the CLI reports.
                        var sid = msg["session_id"]?.ToString();
                        if (!string.IsNullOrEmpty(sid))
                        {
                            SessionId = sid;
                        }
                        break;
                    }
                }
            }
        }

        // A streamed content_block_start/_delta assistant event: text the CLI is producing at
        // this instant. Delivered to the processor as it arrives so long answers stream word by
        // word instead of appearing all at once.
        private void HandleStreamEvent(JObject evt)
        {
            if (evt == null)
            {
                return;
            }
            var evtType = (string)evt["type"];
            if (evtType == "message_start")
            {
                // A new API request begins: every message starts its content blocks at index 0
                // again, so it gets a fresh per-message buffer.
                _streamMessageId = (string)evt["message"]?["id"];
                if (!string.IsNullOrEmpty(_streamMessageId))
                {
                    _streamedText[_streamMessageId] = new System.Collections.Generic.Dictionary<int, System.Text.StringBuilder>();
                }
                return;
            }
            if (string.IsNullOrEmpty(_streamMessageId) || !_streamedText.TryGetValue(_streamMessageId, out var current))
            {
                return;
            }
            var index = (int?)evt["index"];
            if (index == null)
            {
                return;
            }
            string fragment = null;
            // A text content_block_start can already carry opening text (content_block.text) even
            // before any deltas arrive; the assistant message's text block starts with it too, so
            // it must be buffered or the dedupe below would wrongly re-emit it.
            if (evtType == "content_block_start" && (string)evt["content_block"]?["type"] == "text")
            {
                fragment = (string)evt["content_block"]?["text"];
            }
            else if (evtType == "content_block_delta" && (string)evt["delta"]?["type"] == "text_delta")
            {
                fragment = (string)evt["delta"]?["text"];
            }
            if (string.IsNullOrEmpty(fragment))
            {
                return;
            }
            if (!current.TryGetValue(index.Value, out var buffer))
            {
                current[index.Value] = buffer = new System.Text.StringBuilder();
            }
            buffer.Append(fragment);
            OnTextDelta?.Invoke(fragment);
        }

        private async System.Threading.Tasks.Task HandleAssistantMessageAsync(JObject message, System.Threading.CancellationToken ct)
        {
            if (message == null)
            {
                return;
            }
            var content = message["content"] as JArray;
            if (content == null)
            {
                return;
            }
            var messageId = (string)message["id"];
            System.Collections.Generic.Dictionary<int, System.Text.StringBuilder> streamed = null;
            if (messageId != null)
            {
                _streamedText.TryGetValue(messageId, out streamed);
            }
            for (var blockIndex = 0; blockIndex < content.Count; blockIndex++)
            {
                var block = content[blockIndex];
                var blockType = block["type"]?.ToString();
                if (blockType == "text")
                {
                    var text = block["text"]?.ToString();
                    // Already relayed live as streaming deltas (including this same block's initial
                    // text from content_block.text): deliver only whatever came after it.
                    if (streamed != null && streamed.TryGetValue(blockIndex, out var sb))
                    {
                        var delivered = sb.ToString();
                        text = text != null && text.StartsWith(delivered, System.StringComparison.Ordinal)
                            ? text.Substring(delivered.Length)
                            : null;
                    }
                    if (!string.IsNullOrEmpty(text))
                    {
                        OnTextDelta?.Invoke(text);
                    }
                }
                else if (blockType == "tool_use")
                {
                    var name = block["name"]?.ToString();
                    var id = block["id"]?.ToString();
                    var input = block["input"] as JObject ?? new JObject();
                    if (_hasMcpConfig)
                    {
                        OnToolUseObserved?.Invoke(name, input);
                        continue;
                    }
                    if (IsClaudeInternalTool(name))
                    {
                        await SendStreamJsonAsync(new JObject
                        {
                            ["type"] = "user",
                            ["message"] = new JObject
                            {
                                ["role"] = "user",
                                ["content"] = new JArray
                                {
                                    new JObject
                                    {
                                        ["type"] = "tool_result",
                                        ["tool_use_id"] = id,
                                        ["content"] = "Tool '" + name + "' is not available. Use Rhino tools instead (get_scene_info, add_box, add_sphere, revolve, boolean_union, execute_python, etc.).",
                                        ["is_error"] = true,
                                    },
                                },
                            },
                        }).ConfigureAwait(false);
                        continue;
                    }

                    (bool ok, string result) execResult;
                    try
                    {
                        execResult = await ToolExecutor(name, input).ConfigureAwait(false);
                    }
                    catch (System.Exception ex)
                    {
                        execResult = (false, ex.Message);
                    }

                    await SendStreamJsonAsync(new JObject
                    {
                        ["type"] = "user",
                        ["message"] = new JObject
                        {
                            ["role"] = "user",
                            ["content"] = new JArray
                            {
                                new JObject
                                {
                                    ["type"] = "tool_result",
                                    ["tool_use_id"] = id,
                                    ["content"] = execResult.result ?? "",
                                    ["is_error"] = !execResult.ok,
                                },
                            },
                        },
                    }).ConfigureAwait(false);
                }
            }
            if (messageId != null)
            {
                _streamedText.Remove(messageId);
            }
        }

        private static bool IsClaudeInternalTool(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name == "ToolSearch" ||
                   name == "CronCreate" ||
                   name == "TaskCreate" ||
                   name == "CronDelete" ||
                   name == "DesignSync" ||
                   name == "TaskOutput" ||
                   name == "TaskUpdate" ||
                   name == "Read" ||
                   name == "Edit" ||
                   name == "Grep" ||
                   name == "Glob" ||
                   name == "Bash" ||
                   name == "Write" ||
                   name == "Agent" ||
                   name == "Skill" ||
                   name == "WebSearch" ||
                   name == "WebFetch" ||
                   name == "Artifact" ||
                   name == "CronList" ||
                   name == "TaskList" ||
                   name == "TaskStop" ||
                   name == "AskUserQuestion" ||
                   name == "NotebookEdit" ||
                   name == "ExitPlanMode" ||
                   name == "ExitWorktree" ||
                   name == "EnterPlanMode" ||
                   name == "EnterWorktree" ||
                   name == "RemoteTrigger" ||
                   name == "Monitor" ||
                   name == "TaskGet" ||
                   name == "PushNotification" ||
                   name == "ListMcpResourcesTool" ||
                   name == "ReadMcpResourceDirTool" ||
                   name == "ReadMcpResourceTool" ||
                   name == "SendMessage";
        }

        private async System.Threading.Tasks.Task SendStreamJsonAsync(JObject obj)
        {
            var line = JsonHelper.ToJson(obj, Newtonsoft.Json.Formatting.None);
            lock (_stdinLock)
            {
                if (_stdin == null)
                {
                    return;
                }
                _stdin.WriteLine(line);
                _stdin.Flush();
            }
            await System.Threading.Tasks.Task.CompletedTask;
        }

        private async System.Threading.Tasks.Task PumpStderrAsync(System.IO.StreamReader stderr, System.Threading.CancellationToken ct)
        {
            try
            {
                string line;
                while (!ct.IsCancellationRequested && (line = await stderr.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        OnError?.Invoke("Agent CLI: " + line);
                    }
                }
            }
            catch { }
        }

        private void SafeKill()
        {
            try
            {
                if (_process != null && !_process.HasExited)
                {
                    if (string.Equals(_process.StartInfo.FileName, "cmd.exe", System.StringComparison.OrdinalIgnoreCase))
                        CodexClient.KillTree(_process.Id);
                    _process.Kill();
                }
            }
            catch { }
        }

        public void Dispose()
        {
            SafeKill();
            try { _stdin?.Dispose(); } catch { }
            try { _process?.Dispose(); } catch { }
            try
            {
                if (_tempMcpConfigPath != null && System.IO.File.Exists(_tempMcpConfigPath))
                    System.IO.File.Delete(_tempMcpConfigPath);
            }
            catch { }
        }
    }
}
