/*
 * Drives SocketServer over a loopback TCP connection to check the request envelope, the
 * request-status ledger, auth lockout and frame-size limits. WithServer puts the test on Rhino's
 * UI thread with a document, starts a server on a free port, reads the token it writes to
 * socket_token, runs the given client through Pump, and stops the server in finally even if the
 * client throws. Ask, Receive, FreePort and Pump come from McpSocketTests through the static
 * using. Each test sends an auth message before any command, and the replies are collected inside
 * the client and asserted outside it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;
using static RhinoElnerio.Tests.McpSocketTests;

namespace RhinoElnerio.Tests
{
    /// <summary>The socket server's envelope, ledger status, lockout and framing rules.</summary>
    [Collection("Rhino")]
    public class McpSocketEnvelopeTests
    {
        /// <summary>
        /// Returns whatever the client returns, so assertions run after the server has stopped.
        /// </summary>
        private static T WithServer<T>(Func<SocketServer, string, Task<T>> client)
        {
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            var server = new SocketServer(FreePort());
            server.Start();
            try
            {
                var token = File.ReadAllText(Path.Combine(TestEnvironment.AppDataDir, "socket_token")).Trim();
                return Pump(() => client(server, token));
            }
            finally { server.Stop(); }
        }

        /// <summary>
        /// Connects on loopback to the server's own port and returns the stream used for framed
        /// messages.
        /// </summary>
        private static async Task<NetworkStream> Connect(SocketServer server, TcpClient client)
        {
            await client.ConnectAsync(IPAddress.Loopback, server.Port);
            return client.GetStream();
        }

        /// <summary>
        /// An add_point command at (x, 0, 0); request_id and client_session_id are added only when
        /// given, so tests can send none, one or both.
        /// </summary>
        private static JObject Point(double x, string requestId = null, string sessionId = null)
        {
            var m = new JObject { ["command"] = "add_point", ["params"] = new JObject { ["location"] = new JArray(x, 0, 0) } };
            if (requestId != null) m["request_id"] = requestId;
            if (sessionId != null) m["client_session_id"] = sessionId;
            return m;
        }

        [Fact]
        public void RequestIdsMustBeUuidPairsAndTheLedgerAnswersStatusAndConflicts()
        {
            // Both ids are fresh UUIDs, so no earlier ledger entry can match them.
            string session = Guid.NewGuid().ToString(), request = Guid.NewGuid().ToString();
            var r = WithServer(async (server, token) =>
            {
                using var client = new TcpClient();
                var s = await Connect(server, client);
                await Ask(s, new JObject { ["auth"] = token });
                // "req-1" is not a UUID, so the envelope is rejected.
                var notUuid = await Ask(s, Point(1, "req-1", session));
                // A request id without a session id is also rejected: the two must come together.
                var onlyOne = await Ask(s, Point(1, request));
                var first = await Ask(s, Point(1, request, session));
                // The same pair reused with different params (x = 2) is a conflict, not a replay.
                var conflict = await Ask(s, Point(2, request, session));
                JObject Status(string instance, string req) => new JObject
                {
                    ["command"] = "get_request_status",
                    ["params"] = new JObject { ["server_instance_id"] = instance, ["client_session_id"] = session, ["request_id"] = req },
                };
                // Asking for the first request's status returns the first reply's result, the same
                // point id.
                var status = await Ask(s, Status(server.InstanceId, request));
                var unknown = await Ask(s, Status(server.InstanceId, Guid.NewGuid().ToString()));
                // A status asked of another server instance id is unknown: the ledger answers only
                // for its own instance.
                var otherListener = await Ask(s, Status("someone-else", request));
                return new { notUuid, onlyOne, first, conflict, status, unknown, otherListener };
            });

            Assert.Equal("INVALID_ENVELOPE", (string)r.notUuid["code"]);
            Assert.Equal("INVALID_ENVELOPE", (string)r.onlyOne["code"]);
            Assert.True((bool)r.first["success"], r.first.ToString());
            Assert.Equal("REQUEST_ID_CONFLICT", (string)r.conflict["code"]);
            Assert.Equal((string)r.first["result"]["id"], (string)r.status["result"]["id"]);
            Assert.Equal("REQUEST_UNKNOWN", (string)r.unknown["code"]);
            Assert.Equal("REQUEST_UNKNOWN", (string)r.otherListener["code"]);
        }

        [Fact]
        public void FiveBadTokensLockOutEvenTheRightToken()
        {
            var replies = WithServer(async (server, token) =>
            {
                // Six separate connections: the first five send wrong tokens, the sixth tries the
                // real one.
                var answers = new JObject[6];
                for (int i = 0; i < 6; i++)
                {
                    using var client = new TcpClient();
                    var s = await Connect(server, client);
                    // The sixth connection first reads anything the server sends on its own, and
                    // sends the right token only if Receive gives null; either way its reply must
                    // be auth_locked.
                    if (i < 5) answers[i] = await Ask(s, new JObject { ["auth"] = "wrong-" + i });
                    else answers[i] = await Receive(s) ?? await Ask(s, new JObject { ["auth"] = token });
                }
                return answers;
            });
            for (int i = 0; i < 5; i++) Assert.Equal("auth_failed", (string)replies[i]["error"]);
            Assert.Equal("auth_locked", (string)replies[5]["error"]);
        }

        [Fact]
        public void AnOversizeFrameClosesTheConnectionWithoutAReply()
        {
            var reply = WithServer(async (server, token) =>
            {
                using var client = new TcpClient();
                var s = await Connect(server, client);
                await Ask(s, new JObject { ["auth"] = token });
                // The 4-byte length prefix in network byte order announces an 11 MiB frame, which
                // the server refuses.
                var length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(11 * 1024 * 1024));
                await s.WriteAsync(length, 0, 4);
                return await Receive(s);
            });
            // The server closes the connection without replying, so Receive returns null.
            Assert.Null(reply);
        }
    }
}
