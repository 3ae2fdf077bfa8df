using System;
using System.Diagnostics;
using System.IO;

namespace RhinoElnerio.Tests
{
    /// <summary>Runs one of the Python outside-server stand-ins under stubs/ on a free 127.0.0.1 port.</summary>
    internal sealed class StandInServer : IDisposable
    {
        private readonly Process _process;

        internal int Port { get; }
        internal string BaseUrl => "http://127.0.0.1:" + Port;

        internal static string RepoRoot =>
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));

        /// <param name="script">Path under stubs/, e.g. "AiProvider/ai_provider.py".</param>
        internal StandInServer(string script)
        {
            Port = McpSocketTests.FreePort();
            var start = new ProcessStartInfo("python3", "\"" + Path.Combine(RepoRoot, "stubs", script) + "\" --port " + Port)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            _process = Process.Start(start);
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();
            var line = _process.StandardOutput.ReadLine();
            if (line == null || !line.Contains("listening"))
                throw new InvalidOperationException("Stand-in " + script + " did not start: " + line);
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(); } catch { }
            _process.Dispose();
        }
    }
}
