/*
 * Starts a Python script from the repository's stubs folder as a child process, reads the port it
 * chose from its first line of output, and lets tests poll it over HTTP until it has stored enough
 * rows. The constructor blocks on that first stdout line, while stderr is read asynchronously to
 * count POST requests. Dispose kills the process if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.Tests
{
    /// <summary>Runs one of the Python outside-server stand-ins under stubs/ on a free 127.0.0.1 port.</summary>
    internal sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Incremented from the stderr reader thread with Interlocked and read through Volatile, so
        /// tests can read the count without a lock.
        /// </summary>
        private int _posts;

        /// <summary>How many POST requests the stand-in has logged so far.</summary>
        internal int Posts => System.Threading.Volatile.Read(ref _posts);

        internal int Port { get; }
        internal string BaseUrl => "http://127.0.0.1:" + Port;

        /// <summary>
        /// Five levels up from the test assembly's folder; the constructor builds the stubs path
        /// from it.
        /// </summary>
        internal static string RepoRoot =>
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));

        /// <param name="script">Path under stubs/, e.g. "AiProvider/ai_provider.py".</param>
        internal StandInServer(string script, string arguments = "")
        {
            var start = new ProcessStartInfo("python3", $"\"{Path.Combine(RepoRoot, "stubs", script)}\" --port 0 {arguments}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            _process = Process.Start(start);
            _process.ErrorDataReceived += (s, e) => { if (e.Data?.Contains("\"POST ") == true) System.Threading.Interlocked.Increment(ref _posts); };
            _process.BeginErrorReadLine();
            // Blocks until the script prints its first line. If the process has exited, the null
            // becomes an empty string, so the match below fails and the error message shows what
            // was read.
            var line = _process.StandardOutput.ReadLine() ?? "";
            var port = Regex.Match(line, @"listening on http://127\.0\.0\.1:(\d+)");
            if (!port.Success)
            {
                Dispose();
                throw new InvalidOperationException("Stand-in " + script + " did not start: " + line);
            }
            Port = int.Parse(port.Groups[1].Value);
        }

        /// <summary>The rows the telemetry stand-in keeps for a table, once there are at least that many.</summary>
        internal List<JObject> Rows(string table, int atLeast)
        {
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
            http.DefaultRequestHeaders.Add("apikey", "test");
            var until = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                var rows = JArray.Parse(http.GetStringAsync(BaseUrl + "/rest/v1/" + table).GetAwaiter().GetResult()).Cast<JObject>().ToList();
                // On timeout the rows found so far are returned, which may be fewer than atLeast,
                // so the caller's assertions report the shortfall.
                if (rows.Count >= atLeast || DateTime.UtcNow > until) return rows;
                System.Threading.Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(); } catch { }
            _process.Dispose();
        }
    }
}
