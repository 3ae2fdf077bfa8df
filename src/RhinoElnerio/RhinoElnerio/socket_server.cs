/*
 * Runs a loopback-only TCP listener that takes length-prefixed JSON requests, authenticates each
 * connection with a random per-launch token, and runs commands on Rhino's UI thread. Start
 * publishes the token, the port and an instance file into the application-data state directory.
 * AcceptLoop then hands each client to HandleClient, which performs one auth handshake and
 * afterwards reads, processes and answers messages one at a time. ProcessRequest answers status
 * and capability queries itself and deduplicates requests carrying UUID session and request ids
 * through a RequestLedger. Everything else goes to DispatchOnUiThread with a timeout chosen by
 * GetCommandTimeout. Stop cancels, closes clients and removes only the state files it still owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio
{
    public class SocketServer
    {
        private readonly int _port;
        private TcpListener _listener;
        private CancellationTokenSource _cts;
        private string _sessionToken;        // per-launch auth token (random, never void)
        private string _instanceId;
        private volatile bool _running;
        /// <summary>
        /// A single counter shared by all connections, not kept per client, and updated with
        /// Interlocked.
        /// </summary>
        private int _consecutiveAuthFailures;
        private const int MaxAuthFailures = 5;
        /// <summary>
        /// Rejection applies only while the failure count is at least MaxAuthFailures and the
        /// current time is before this value.
        /// </summary>
        private DateTime _lockoutUntilUtc = DateTime.MinValue;
        private const int LockoutMs = 30000;
        private const int DefaultTimeoutMs = 30000;
        /// <summary>
        /// Used for commands in HeavyCommands, which is matched case-insensitively after
        /// GetCommandTimeout strips the tool prefixes.
        /// </summary>
        private const int HeavyTimeoutMs = 120000;
        private static readonly HashSet<string> HeavyCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "boolean_union", "boolean_difference", "boolean_intersection",
            "mesh_boolean_union", "mesh_boolean_difference", "mesh_boolean_intersection",
            "shell", "fillet_edges", "chamfer_edges",
            "open_grasshopper_definition", "run_grasshopper_definition",
            "create_grasshopper_definition_from_json", "bake_grasshopper_objects",
            "list_available_gh_components", "add_gh_components",
            "connect_gh_components", "disconnect_gh_components",
            "remove_gh_components", "get_gh_definition_state",
            "execute_python", "execute_csharp", "run_command",
            "mesh_subdivide", "mesh_smooth", "mesh_reduce", "mesh_repair",
            "export_file", "import_file",
            "add_loft", "sweep1", "sweep2", "revolve", "add_patch", "add_network_surface"
        };

        // Connected clients for shutdown cleanup
        private readonly System.Collections.Generic.List<TcpClient> _activeClients = new System.Collections.Generic.List<TcpClient>();
        private readonly object _clientsLock = new object();
        /// <summary>
        /// _targetSnapshot caches the last observed target as JSON, so ProcessRequest can answer
        /// capability queries without going to the UI thread. The ledger is replaced on every
        /// Start, so request ids from an earlier listener are forgotten.
        /// </summary>
        private string _targetSnapshot = "{}"; private RequestLedger _requests = new RequestLedger();

        public string InstanceId => _instanceId;

        public SocketServer(int port)
        {
            _port = port;
        }

        public int Port => _port;
        public string SessionToken => _sessionToken;  // exposed for state file

        public void Start()
        {
            _cts = new CancellationTokenSource();
            // Bound to loopback, so only processes on this machine can connect.
            _listener = new TcpListener(IPAddress.Loopback, _port);
            // Some platforms reject ExclusiveAddressUse; that failure is ignored and the listener
            // still starts.
            try { _listener.Server.ExclusiveAddressUse = true; } catch { }
            _listener.Start();
            // A new id on each Start. get_request_status refuses queries that name any other id.
            _instanceId = Guid.NewGuid().ToString();
            _requests = new RequestLedger();
            _running = true;
            DocumentRevision.Start();
            RefreshTargetSnapshot();
            AI.McpActivity.Reset(_instanceId);

            // Generate an unpredictable (random) auth token — no hardcoded fallback
            _sessionToken = GenerateAndWriteToken();

            // Write active port + per-instance state atomically.
            WriteActivePort(_port);
            WriteInstanceFile(_port, _sessionToken);

            // The accept loop runs in the background, so Start returns as soon as the files are
            // written.
            Task.Run(() => AcceptLoop(_cts.Token));
        }

        public void Stop()
        {
            // Repeated calls do nothing after the first.
            if (!_running) return;
            _running = false;
            _cts?.Cancel();
            // Closing the clients makes pending reads in HandleClient fail, which ends their
            // command loops.
            lock (_clientsLock)
            {
                foreach (var c in _activeClients)
                {
                    try { c.Close(); } catch { }
                }
                _activeClients.Clear();
            }
            // Flush any buffered learner writes before the token is revoked, so a clean
            // shutdown/restart never loses data.
            AI.McpSessionLearner.Flush();
            // Remove state files only while they still belong to this listener. A recovery
            // peer that already replaced them must keep its generation and token.
            ListenerStateFiles.RemoveOwned(GetStateDir(), _port, _sessionToken);
            // Stopping the listener last makes the pending accept throw; the loop then sees
            // cancellation and exits.
            _listener?.Stop();
        }

        // ==================================================================
        // CRYPTOGRAPHIC TOKEN GENERATION
        // ==================================================================

        private static string GenerateAndWriteToken()
        {
            byte[] tokenBytes = new byte[32]; // 256-bit
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(tokenBytes);
            }
            // 32 random bytes encode to a 44-character Base64 string. Unlike the port and instance
            // files, a failure writing this file is not caught and propagates out of Start.
            string token = Convert.ToBase64String(tokenBytes);

            // Write atomically to the state directory.
            AtomicWriteStateFile(Path.Combine(GetStateDir(), "socket_token"), token);

            return token;
        }

        // ==================================================================
        // ACTIVE PORT — written on start, read by the MCP client
        // ==================================================================

        private static void WriteActivePort(int port)
        {
            try
            {
                // Kept separate from the token file, so a client can find the port before reading
                // any per-instance data.
                AtomicWriteStateFile(Path.Combine(GetStateDir(), "active_port"), port.ToString());
            }
            catch (Exception) { } // Best effort
        }

        private static string GetStateDir()
        {
            string stateDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio");
            // CreateDirectory does nothing when the folder exists, so it can be called before
            // every state write.
            Directory.CreateDirectory(stateDir);
            return stateDir;
        }

        private static void WriteInstanceFile(int port, string token)
        {
            try
            {
                string dir = Path.Combine(GetStateDir(), "instances");
                Directory.CreateDirectory(dir);
                // One file per port, so instances on different ports coexist, and a restart on the
                // same port overwrites its own file.
                string path = Path.Combine(dir, $"instance_{port}.json");
                int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                string activeDoc = "";
                // Any exception here leaves the path empty, which is published as "Untitled".
                try { activeDoc = Rhino.RhinoDoc.ActiveDoc?.Path ?? ""; } catch { }
                // Only the file name is published; for example, a path ending in \models\part.3dm
                // becomes part.3dm.
                string displayName = string.IsNullOrEmpty(activeDoc) ? "Untitled" : Path.GetFileName(activeDoc);
                string json = JsonConvert.SerializeObject(new
                {
                    port,
                    token,
                    pid,
                    active_doc = displayName,
                    last_seen = DateTime.UtcNow.ToString("o")
                });
                AtomicWriteStateFile(path, json);
            }
            catch (Exception) { } // Best effort
        }

        // Re-writes the per-instance state file (instances/instance_<port>.json)
        // so it carries a current last_seen timestamp and mtime.
        public static void RefreshInstanceFile(int port, string token)
        {
            WriteInstanceFile(port, token);
        }
        // ==================================================================
        // ATOMIC STATE FILES
        // ==================================================================

        private static void AtomicWriteStateFile(string path, string content)
        {
            string directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Target path must include a directory.", nameof(path));
            Directory.CreateDirectory(directory);
            // The temporary name is unique per call, so concurrent writers do not share a file. It
            // sits in the target's directory, so Replace and Move stay on one volume.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, content);
            // File.Replace needs an existing destination, so the first write uses Move instead.
            if (File.Exists(path))
                File.Replace(temporaryPath, path, null);
            else
                File.Move(temporaryPath, path);
        }

        // ==================================================================
        // ACCEPT LOOP
        // ==================================================================

        private async Task AcceptLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    // Each client runs on its own task, so a slow client does not block new
                    // accepts.
                    _ = Task.Run(() => HandleClient(client, ct), ct);
                }
                catch when (ct.IsCancellationRequested) { break; }
                catch (Exception)
                {
                    // Don't crash the accept loop
                }
            }
        }

        // ==================================================================
        // CLIENT HANDLER
        // ==================================================================

        /// <summary>
        /// Read a length-prefixed message: 4-byte big-endian length + payload.
        /// Returns null if connection closed before reading complete length.
        /// </summary>
        private static async Task<string> ReadMessage(NetworkStream stream, byte[] lenBuf, CancellationToken ct)
        {
            if (!await ReadExact(stream, lenBuf, 4, ct))
                return null;
            // Big-endian decoding: for example, bytes 00 00 01 2C give 300.
            int msgLen = (lenBuf[0] << 24) | (lenBuf[1] << 16) | (lenBuf[2] << 8) | lenBuf[3];
            // A zero length, a negative one (high bit set), or one over 10 MiB (10,485,760 bytes)
            // returns null, which closes the connection instead of allocating.
            if (msgLen <= 0 || msgLen > 10_485_760) // 10MB sanity limit
                return null;
            var body = new byte[msgLen];
            if (!await ReadExact(stream, body, msgLen, ct))
                return null;
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// Write a length-prefixed message: 4-byte big-endian length + payload.
        /// </summary>
        private static async Task WriteMessage(NetworkStream stream, string message, CancellationToken ct)
        {
            var respBytes = Encoding.UTF8.GetBytes(message);
            var lenPrefix = new byte[4];
            // Each shift is truncated to its low byte, so a length of 300 is sent as 00 00 01 2C.
            lenPrefix[0] = (byte)(respBytes.Length >> 24);
            lenPrefix[1] = (byte)(respBytes.Length >> 16);
            lenPrefix[2] = (byte)(respBytes.Length >> 8);
            lenPrefix[3] = (byte)(respBytes.Length & 0xFF);
            await stream.WriteAsync(lenPrefix, 0, 4, ct);
            await stream.WriteAsync(respBytes, 0, respBytes.Length, ct);
            await stream.FlushAsync(ct);
        }

        /// <summary>
        /// Handle auth handshake with rate limiting. Returns true if client authenticated,
        /// false if auth failed or connection should be closed.
        /// </summary>
        private async Task<bool> AuthenticateClient(NetworkStream stream, byte[] lenBuf, CancellationToken ct)
        {
            // Check lockout
            if (_consecutiveAuthFailures >= MaxAuthFailures && DateTime.UtcNow < _lockoutUntilUtc)
            {
                try
                {
                    await WriteMessage(stream, JsonConvert.SerializeObject(new { success = false, error = "auth_locked" }), ct);
                }
                catch { }
                // A locked-out client is refused before its auth message is read.
                return false;
            }

            string authMsg = await ReadMessage(stream, lenBuf, ct);
            if (authMsg == null)
                return false;

            try
            {
                JObject authObj = JObject.Parse(authMsg);
                // Malformed JSON throws JsonException, which is caught below, so it counts as a
                // failed attempt like a wrong token.
                string clientToken = authObj.Value<string>("auth");
                // Comparison time depends only on the token lengths, not on where the first
                // mismatch occurs.
                if (clientToken != null && ConstantTimeEquals(clientToken, _sessionToken))
                {
                    // Only a successful handshake resets the shared failure count.
                    Interlocked.Exchange(ref _consecutiveAuthFailures, 0);
                    await WriteMessage(stream, JsonConvert.SerializeObject(new { success = true, authenticated = 1 }), ct);
                    return true;
                }
            }
            catch (JsonException) { }

            int fails = Interlocked.Increment(ref _consecutiveAuthFailures);
            // For example, five failures lock clients out for 30 s. Once that expires, the count
            // is still 5 or more, so one more failure re-locks immediately until a success resets
            // it.
            if (fails >= MaxAuthFailures)
                _lockoutUntilUtc = DateTime.UtcNow.AddMilliseconds(LockoutMs);

            try
            {
                await WriteMessage(stream, JsonConvert.SerializeObject(new { success = false, error = "auth_failed" }), ct);
            }
            catch { }
            return false;
        }

        private async Task HandleClient(TcpClient client, CancellationToken ct)
        {
            // Registered so that Stop can close it. The finally block removes it even when
            // authentication fails.
            lock (_clientsLock) _activeClients.Add(client);

            try
            {
                // Both the stream and the client are disposed when the handler exits for any
                // reason.
                using (client)
                using (var stream = client.GetStream())
                {
                    // One 4-byte buffer is reused for every length prefix on this connection.
                    var lenBuf = new byte[4];

                    // ── AUTH HANDSHAKE ───────────────────────────────
                    if (!await AuthenticateClient(stream, lenBuf, ct))
                        return;

                    // ── COMMAND LOOP ────────────────────────────────
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            string json = await ReadMessage(stream, lenBuf, ct);
                            if (json == null) break;

                            var timeout = GetCommandTimeout(json);
                            // Requests on one connection are serialized: the next message is not
                            // read until this response has been written.
                            string response = await ProcessRequest(json, timeout);

                            await WriteMessage(stream, response, ct);
                        }
                        catch (Exception)
                        {
                            // Client disconnected or error - exit loop
                            break;
                        }
                    }
                }
            }
            finally
            {
                lock (_clientsLock) _activeClients.Remove(client);
            }
        }

        private static int GetCommandTimeout(string json)
        {
            try
            {
                var obj = JObject.Parse(json);
                // Prefixes are stripped before lookup; for example, "mcp__rhino__shell" becomes
                // "shell" and gets 120 s.
                var cmd = obj["command"]?.ToString()?.Replace("mcp__rhino__", "").Replace("mcp_rhino_", "");
                if (cmd != null && HeavyCommands.Contains(cmd))
                    return HeavyTimeoutMs;
            }
            catch { }
            // Unparseable JSON falls back to the default timeout; ProcessRequest then reports the
            // parse error itself.
            return DefaultTimeoutMs;
        }

        private async Task<string> ProcessRequest(string json, int timeoutMs)
        {
            JObject message;
            // An invalid envelope is rejected before any ledger entry or dispatch.
            try { message = JObject.Parse(json); } catch { return RequestLedger.Failure("INVALID_ENVELOPE", "Expected a JSON object."); }
            string command = (string)message["command"];
            if (command == "get_request_status")
            {
                var p = message["params"] as JObject;
                // Ledger state lives only in memory and is replaced on Start, so a different
                // instance id means any earlier outcome cannot be known.
                if ((string)p?["server_instance_id"] != _instanceId)
                    return RequestLedger.Failure("REQUEST_UNKNOWN", "Listener changed; prior execution is unknown.", "unknown");
                return _requests.Lookup((string)p?["client_session_id"], (string)p?["request_id"]);
            }
            // Answered on the socket thread from the cached snapshot; ExecuteRequest builds the
            // same reply from the live target when it runs on the UI thread.
            if (command == "get_bridge_capabilities")
                return JsonConvert.SerializeObject(new { success=true, capabilities=new { contract_version=1, target=JObject.Parse(_targetSnapshot), optional_target=true, stale_target_policy="reject_on_change", same_id_retry="preflight_only", request_ledger_events_per_session=600, durable_execution_state=false } });
            string session = (string)message["client_session_id"], request = (string)message["request_id"];
            // Dedup applies when either id is present, and both must then parse as GUIDs. For
            // example, sending only request_id leaves session null, so the request fails with
            // INVALID_ENVELOPE.
            if (session != null || request != null)
            {
                Guid g; if (!Guid.TryParse(session, out g) || !Guid.TryParse(request, out g)) return RequestLedger.Failure("INVALID_ENVELOPE", "request_id and client_session_id must be UUIDs.");
                // Reserve is keyed by session and request and given a digest of the whole message.
                // When it refuses, its replay response is returned and nothing is dispatched.
                string replay; if (!_requests.Reserve(session, request, RequestLedger.Digest(message), out replay)) return replay;
            }
            string result = await DispatchOnUiThread(json, timeoutMs);
            // Background scene or selection reads are not recorded as activity. For all other
            // commands, the recorded text is error, or message when error is empty.
            if (!(message["background"]?.Type == JTokenType.Boolean && (bool)message["background"] && (command == "get_scene_info" || command == "get_selected_objects")))
            {
                var parsed = JObject.Parse(result); AI.McpActivity.Record(command ?? "unknown", parsed["success"]?.Value<bool>() ?? false, (string.IsNullOrEmpty(parsed["error"]?.ToString()) ? parsed["message"] : parsed["error"])?.ToString(), _instanceId);
            }
            return result;
        }
        public void RefreshTargetSnapshot() { _targetSnapshot = JsonConvert.SerializeObject(CurrentTarget()); }
        /// <summary>
        /// With no active document, document_id is null and document_generation is 0.
        /// </summary>
        private object CurrentTarget() { var d = Rhino.RhinoDoc.ActiveDoc; return new { instance_id=_instanceId, document_id=d?.RuntimeSerialNumber, document_generation=d == null ? 0L : DocumentRevision.Get(d.RuntimeSerialNumber) }; }
        private string ExecuteRequest(string json)
        {
            var message = JObject.Parse(json);
            var command = (string)message["command"];
            // Catches commands that were queued before Stop but reach the UI thread afterwards.
            if (!_running) return RequestLedger.Failure("LISTENER_STOPPED", "The listener stopped before execution.");
            if (command == "get_bridge_capabilities") return JsonConvert.SerializeObject(new { success=true, capabilities=new { contract_version=1, target=CurrentTarget(), optional_target=true, stale_target_policy="reject_on_change", same_id_retry="preflight_only", request_ledger_events_per_session=600, durable_execution_state=false } });
            var target = message["target"] as JObject;
            // A missing or JSON-null target means no target check; any other non-object is
            // rejected.
            if (message["target"] != null && message["target"].Type != JTokenType.Null && target == null) return RequestLedger.Failure("INVALID_TARGET", "target must be an object.");
            // The callback reports whether a document with the given serial still exists, so a
            // target naming a closed document can be distinguished.
            var invalidTarget = BridgeTarget.Validate(target, _instanceId, Rhino.RhinoDoc.ActiveDoc?.RuntimeSerialNumber, serial => Rhino.RhinoDoc.FromRuntimeSerialNumber(serial) != null);
            if (invalidTarget != null) return invalidTarget;
            using (new BridgeExecution(false, _instanceId, null, null))
                return CommandHandler.Handle(json, "mcp_socket", readOnly: false);
        }

        private async Task<string> DispatchOnUiThread(string json, int timeoutMs = DefaultTimeoutMs)
        {
            // Cancelled in finally, so the timeout delay ends once the command finishes first.
            using var cts = new CancellationTokenSource();
            try
            {
                // The ledger is captured locally, so a Start that replaces _requests while the
                // command is pending does not redirect its updates.
                var message = JObject.Parse(json); string session=(string)message["client_session_id"], request=(string)message["request_id"]; var ledger=_requests;
                // Copies request_id, client_session_id and target back into every response,
                // including failure and timeout responses.
                Func<string,string> envelope=response=>{var o=JObject.Parse(response);if(request!=null){o["request_id"]=request;o["client_session_id"]=session;}if(message["target"]!=null)o["target"]=message["target"].DeepClone();return JsonConvert.SerializeObject(o);};
                // On the UI thread, the ledger moves to running and then to completed or failed.
                // The snapshot is refreshed after the command, so observed_target reflects its
                // effects. On timeout, prevented selects "did not run" versus "may still be
                // running". Only the prevented case marks the ledger cancelled_before_start;
                // otherwise the still-running callback records the final state later.
                return await UiCommandDispatcher.RunAsync(
                    callback => Rhino.RhinoApp.InvokeOnUiThread((Delegate)callback),
                    () => { try { if(request!=null) ledger.Update(session,request,"running"); var result=JObject.Parse(ExecuteRequest(json)); RefreshTargetSnapshot(); result["observed_target"]=JObject.Parse(_targetSnapshot); var o=envelope(JsonConvert.SerializeObject(result)); if(request!=null) ledger.Update(session,request,((bool?)result["success"]).GetValueOrDefault()?"completed":"failed",o); return o; } catch(Exception exception){var o=envelope(RequestLedger.Failure("INTERNAL_ERROR",exception.Message)); if(request!=null)ledger.Update(session,request,"failed",o);return o;} },
                    Task.Delay(timeoutMs, cts.Token),
                    prevented=> { var final=envelope(JsonConvert.SerializeObject(new {success=false,error=prevented?$"Operation timed out after {timeoutMs/1000}s while waiting for Rhino. The command did not run.":$"Operation timed out after {timeoutMs/1000}s. The command may still be running in Rhino. Inspect the scene before retrying.",code="TIMEOUT",outcome=prevented?"cancelled_before_start":"unknown",retry_whole_request=false})); if(prevented && request!=null)ledger.Update(session,request,"cancelled_before_start",final); return final; }).ConfigureAwait(false);
            }
            finally { cts.Cancel(); }
        }

        private static bool ConstantTimeEquals(string a, string b)
        {
            // Null inputs are treated as empty strings.
            byte[] ab = Encoding.UTF8.GetBytes(a ?? string.Empty), bb = Encoding.UTF8.GetBytes(b ?? string.Empty);
            // The length difference is folded into diff, so strings of different lengths never
            // compare equal even when one is a prefix of the other.
            int diff = ab.Length ^ bb.Length;
            for (int i = Math.Min(ab.Length, bb.Length); i-- > 0;)
                diff |= ab[i] ^ bb[i];
            return diff == 0;
        }

        // ReadExact MUST loop until count bytes are actually read — a single
        // stream.ReadAsync can legitimately return fewer bytes than requested
        // (short read) over any real TCP connection.
        private static async Task<bool> ReadExact(NetworkStream stream, byte[] buf, int count, CancellationToken ct)
        {
            int offset = 0;
            while (offset < count)
            {
                int n = await stream.ReadAsync(buf, offset, count - offset, ct);
                if (n == 0)
                    return false; // peer closed the connection before the full message arrived
                offset += n;
            }
            // Each read asks for at most count - offset bytes, so bytes beyond this message stay
            // in the stream for the next read.
            return true;
        }
    }
}
