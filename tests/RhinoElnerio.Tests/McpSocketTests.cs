/*
 * Exercises the tool pipeline end to end. A real SocketServer listens on a loopback port, and a
 * TcpClient on a worker thread talks to it while the test thread pumps Rhino's UI loop;
 * CommandHandler and Tools are also called directly. Messages travel as a 4-byte big-endian length
 * followed by UTF-8 JSON. Send, Receive and ReadExactly implement that framing, and Ask pairs one
 * request with one reply, so calls on a stream must alternate. The tests share the active document
 * with the other classes in the Rhino collection, which xUnit does not run in parallel with each
 * other.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;

namespace RhinoElnerio.Tests
{
    [Collection("Rhino")]
    public class McpSocketTests
    {
        /// <summary>Runs client work on a worker while this thread turns the UI loop, as Rhino's UI thread does.</summary>
        internal static T Pump<T>(Func<Task<T>> work)
        {
            // Task.Run keeps the socket client off this thread, so this thread can keep calling
            // PumpOnce every 5 ms while the client waits for answers.
            var task = Task.Run(work);
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!task.IsCompleted && DateTime.UtcNow < until)
            {
                RhinoApp.PumpOnce();
                System.Threading.Thread.Sleep(5);
            }
            // Once 60 seconds pass, pumping stops and GetResult simply blocks on the task.
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException.
            return task.GetAwaiter().GetResult();
        }

        internal static async Task Send(NetworkStream stream, JObject message)
        {
            // The prefix counts bytes, not characters. HostToNetworkOrder swaps the int on a
            // little-endian host so that GetBytes emits network order: a 300-byte body goes out as
            // 00 00 01 2C.
            var body = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            var len = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length));
            await stream.WriteAsync(len, 0, 4);
            await stream.WriteAsync(body, 0, body.Length);
        }

        internal static async Task<JObject> Receive(NetworkStream stream)
        {
            // A null here means the peer closed before a full header arrived; the refused-auth
            // check uses this to see the connection dropped.
            var len = await ReadExactly(stream, 4);
            if (len == null) return null;
            // The header is turned back into host order before it sizes the body read.
            var body = await ReadExactly(stream, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(len, 0)));
            return JObject.Parse(Encoding.UTF8.GetString(body));
        }

        private static async Task<byte[]> ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            // ReadAsync may return fewer bytes than asked, so the loop keeps filling the remaining
            // slice until count bytes have arrived.
            for (int read = 0; read < count;)
            {
                int n = await stream.ReadAsync(buffer, read, count - read);
                // A zero-byte read means end of stream; whatever was partly read is dropped.
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Relies on the server answering each message with exactly one framed reply, in order.
        /// </summary>
        internal static async Task<JObject> Ask(NetworkStream stream, JObject message)
        {
            await Send(stream, message);
            return await Receive(stream);
        }

        internal static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, which is read back and then released
            // for the server to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static int CountPoints() => RhinoDoc.ActiveDoc.Objects.Count(o => o.Geometry is Rhino.Geometry.Point);

        [Fact]
        public void ClientAuthenticatesAndRunsToolsOverTheSocket()
        {
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            // Baseline taken before any socket traffic; the test later expects exactly one more
            // point than this.
            int points = CountPoints();
            var server = new SocketServer(FreePort());
            server.Start();
            try
            {
                var dir = TestEnvironment.AppDataDir;
                // The running server publishes its port and an auth token as files in the app-data
                // folder, and the client takes both from there.
                Assert.Equal(server.Port.ToString(), File.ReadAllText(Path.Combine(dir, "active_port")).Trim());
                var token = File.ReadAllText(Path.Combine(dir, "socket_token")).Trim();

                var answers = Pump(async () =>
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback, server.Port);
                    var s = client.GetStream();
                    // Authentication is a message of its own carrying only the token; the commands
                    // that follow reuse the same connection.
                    var auth = await Ask(s, new JObject { ["auth"] = token });
                    var caps = await Ask(s, new JObject { ["command"] = "get_bridge_capabilities" });
                    var box = await Ask(s, JObject.Parse(@"{""command"":""add_box"",""params"":{""corner"":[0,0,0],""x"":2,""y"":3,""z"":4}}"));
                    var scene = await Ask(s, JObject.Parse(@"{""command"":""get_scene_info"",""params"":{}}"));
                    // A fixed request_id and client_session_id plus the target reported by
                    // get_scene_info make this an identifiable request, so sending the identical
                    // object twice tests replay.
                    var request = new JObject
                    {
                        ["command"] = "add_point", ["params"] = JObject.Parse(@"{""location"":[1,2,3]}"),
                        ["request_id"] = "6f9619ff-8b86-4011-b42d-00c04fc964ff", ["client_session_id"] = "0f8fad5b-d9cb-469f-a165-70867728950e",
                        ["target"] = (JObject)scene["observed_target"],
                    };
                    var point = await Ask(s, request);
                    var replay = await Ask(s, request);
                    var unknown = await Ask(s, JObject.Parse(@"{""command"":""no_such_tool"",""params"":{}}"));
                    var wrongType = await Ask(s, JObject.Parse(@"{""command"":""list_available_gh_components"",""params"":{""limit"":""many""}}"));
                    // A copy of the advertised target with a fresh random instance_id names a
                    // listener other than this server.
                    var oldTarget = (JObject)caps["capabilities"]["target"].DeepClone();
                    oldTarget["instance_id"] = Guid.NewGuid().ToString("N");
                    var staleTarget = await Ask(s, new JObject { ["command"] = "add_point", ["params"] = JObject.Parse(@"{""location"":[0,0,0]}"), ["target"] = oldTarget });
                    return new[] { auth, caps, box, scene, point, replay, unknown, wrongType, staleTarget };
                });

                // Only the first eight replies are named; the stale-target reply is read as
                // answers[8].
                var (auth, caps, box, scene, point, replay, unknown, wrongType) =
                    (answers[0], answers[1], answers[2], answers[3], answers[4], answers[5], answers[6], answers[7]);
                Assert.True((bool)auth["success"]);
                Assert.Equal(server.InstanceId, (string)caps["capabilities"]["target"]["instance_id"]);
                Assert.True((bool)box["success"], box.ToString());
                var boxId = (string)box["result"]["id"];
                Assert.Equal("Brep", RhinoDoc.ActiveDoc.Objects.FindId(Guid.Parse(boxId)).Geometry.GetType().Name);
                Assert.Contains(boxId, scene["result"].ToString());

                Assert.True((bool)point["success"], point.ToString());
                Assert.Equal("6f9619ff-8b86-4011-b42d-00c04fc964ff", (string)point["request_id"]);
                // The replay must come back textually identical to the first answer.
                Assert.Equal(point.ToString(), replay.ToString());
                // This runs after all nine requests, so it also shows that the replay and the
                // stale-target call added nothing: one point in total.
                Assert.Equal(points + 1, CountPoints());

                Assert.False((bool)unknown["success"]);
                Assert.Contains("Unknown command", (string)unknown["message"]);
                // Argument checking reports an error_code and the dotted path of the bad argument,
                // here the string "many" given for limit.
                Assert.Equal("INVALID_PARAMS", (string)wrongType["error_code"]);
                Assert.Equal("params.limit", (string)wrongType["argument_path"]);

                // A target reported by an earlier listener is refused, and nothing is added.
                Assert.Equal("LISTENER_CHANGED", (string)answers[8]["code"]);

                var refused = Pump(async () =>
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback, server.Port);
                    var s = client.GetStream();
                    var reply = await Ask(s, new JObject { ["auth"] = "not-the-token" });
                    // After a failed auth the server sends one reply and then closes, so the
                    // second Receive hits end of stream and returns null.
                    return new[] { reply, await Receive(s) };
                });
                Assert.Equal("auth_failed", (string)refused[0]["error"]);
                Assert.Null(refused[1]);
            }
            finally
            {
                // This runs even when an assertion fails, so the listener never outlives the test;
                // stopping also removes the active_port file.
                server.Stop();
            }
            Assert.False(File.Exists(Path.Combine(TestEnvironment.AppDataDir, "active_port")));
        }

        [Fact]
        public void EveryAdvertisedToolReachesAHandler()
        {
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            // recall_memo is answered by the chat orchestrator from its own session's memos.
            var names = AI.ToolDefinitions.GetAll().Select(t => (string)t["name"]).Where(n => n != "recall_memo").ToList();
            // The floor keeps an empty or truncated list from passing the check below vacuously.
            Assert.True(names.Count > 190);
            var unreached = names.Where(name =>
            {
                // A read-only scope stops every writing tool right after the handler lookup.
                var reply = CommandHandler.Handle(new JObject { ["command"] = name, ["params"] = new JObject() }.ToString(), "test", readOnly: true);
                // Only an "Unknown command" reply counts as unreached; errors caused by the empty
                // params or by the read-only refusal still show that a handler was found.
                return reply.Contains("Unknown command");
            }).ToList();
            Assert.Empty(unreached);
        }

        [Fact]
        public void ToolsTakeTheArgumentNamesTheyAdvertise()
        {
            var tools = AI.ToolDefinitions.GetAll().ToDictionary(t => (string)t["name"]);
            var a = Tools.Id(Tools.Call("add_point", @"{""location"":[0,0,0]}"));
            var b = Tools.Id(Tools.Call("add_point", @"{""location"":[3,4,0]}"));
            // The argument names come from the schema's required list, so whatever the tool
            // advertises is what gets sent. Points (0,0,0) and (3,4,0) are 5 apart.
            var names = tools["distance_between"]["input_schema"]["required"].Select(n => (string)n).ToArray();
            var distance = Tools.Call("distance_between", $@"{{""{names[0]}"":""{a}"",""{names[1]}"":""{b}""}}");
            Assert.True((bool)distance["success"], distance.ToString());
            Assert.Equal(5, (double)distance["result"]["distance"], 6);

            // execute_plan's own example: a box with a cylinder cut out of it.
            var description = (string)tools["execute_plan"]["description"];
            // Everything after the first "Example: " in the description must parse as one JSON
            // object, which is then run as the plan.
            var example = JObject.Parse(description.Substring(description.IndexOf("Example: ") + "Example: ".Length));
            var plan = Tools.Call("execute_plan", new JObject { ["plan"] = example }.ToString());
            Assert.True((bool)plan["success"], plan.ToString());
            // The example's three steps must each report success.
            Assert.Equal(3, plan["result"]["steps"].Count(s => (bool)s["success"]));
        }
    }
}
