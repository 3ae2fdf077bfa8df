using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.Tests
{
    /// <summary>Runs the built Rhino.exe with the plug-in, as a user does, typing lines into its command line.</summary>
    internal sealed class RhinoSession : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        internal string ConfigDir { get; }
        internal string AppDataDir => Path.Combine(ConfigDir, "RhinoElnerio");

        /// <param name="configJson">The user's config.json, written before Rhino starts.</param>
        internal RhinoSession(string configJson = null)
        {
            var repo = StandInServer.RepoRoot;
            ConfigDir = Path.Combine(TestEnvironment.Root, "rhino-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            if (configJson != null)
            {
                Directory.CreateDirectory(AppDataDir);
                File.WriteAllText(Path.Combine(AppDataDir, "config.json"), configJson);
            }
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(repo, "stubs", "Rhino", "bin", "Debug", "net48", "Rhino.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigDir;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(ConfigDir, "data");
            start.EnvironmentVariables["HOME"] = Path.Combine(ConfigDir, "home");
            start.EnvironmentVariables["CODEX_HOME"] = Path.Combine(ConfigDir, "codex");
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        internal string Output { get { lock (_output) return _output.ToString(); } }

        internal RhinoSession Type(params string[] lines)
        {
            foreach (var line in lines) _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
            return this;
        }

        /// <summary>Waits until the output holds the text (after the given start), and returns where it ends.</summary>
        internal int WaitFor(string text, int from = 0, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                int at = Output.IndexOf(text, from, StringComparison.Ordinal);
                if (at >= 0) return at + text.Length;
                if (_process.HasExited && Output.IndexOf(text, from, StringComparison.Ordinal) < 0) break;
                Thread.Sleep(50);
            }
            throw new TimeoutException($"Rhino never printed '{text}'. Output:\n{Output}");
        }

        /// <summary>Connects to the MCP server Rhino started, authenticates with its token and sends each command in turn.</summary>
        internal JObject[] AskMcp(params string[] commands)
        {
            int port = int.Parse(File.ReadAllText(Path.Combine(AppDataDir, "active_port")).Trim());
            var token = File.ReadAllText(Path.Combine(AppDataDir, "socket_token")).Trim();
            return Task.Run(async () =>
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                var s = client.GetStream();
                var replies = new List<JObject> { await McpSocketTests.Ask(s, new JObject { ["auth"] = token }) };
                foreach (var command in commands) replies.Add(await McpSocketTests.Ask(s, JObject.Parse(command)));
                return replies.ToArray();
            }).GetAwaiter().GetResult();
        }

        /// <summary>Types exit and returns the whole output.</summary>
        internal string Exit()
        {
            Type("exit");
            _process.StandardInput.Close();
            if (!_process.WaitForExit(60000)) _process.Kill();
            _process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!_process.HasExited) { try { _process.Kill(); } catch { } }
            _process.Dispose();
        }
    }
}
