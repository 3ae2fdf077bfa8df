/*
 * Checks the two MCP client config writers on in-memory text. Each TryApply merges a rhino server
 * entry into an existing config and returns true with the new text, or false with a refusal
 * message.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using RhinoElnerio.AI;
using Xunit;

namespace RhinoElnerio.Tests
{
    public class ClientConfigWriterTests
    {
        [Fact]
        public void ClaudeDesktopWriterAddsTheRhinoServerAndKeepsTheOthers()
        {
            var existing = @"{""mcpServers"":{""files"":{""command"":""npx"",""args"":[""fs""]}},""theme"":""dark""}";

            // Backslash paths come out with forward slashes, and other servers and top-level keys
            // are kept.
            Assert.True(ClaudeDesktopConfigWriter.TryApply(existing, @"C:\py\python.exe", @"C:\res", out var updated, out var refusal));
            Assert.Null(refusal);
            var root = JObject.Parse(updated);
            Assert.Equal("npx", (string)root["mcpServers"]["files"]["command"]);
            Assert.Equal("dark", (string)root["theme"]);
            Assert.Equal("C:/py/python.exe", (string)root["mcpServers"]["rhino"]["command"]);
            Assert.Equal("C:/res", (string)root["mcpServers"]["rhino"]["env"]["RHINO_ELNERIO_RESOURCES_DIR"]);
        }

        [Fact]
        public void ClaudeDesktopWriterLeavesAFileItCannotReadUntouched()
        {
            // Text that is not JSON is refused, with no output and a message saying so.
            Assert.False(ClaudeDesktopConfigWriter.TryApply("{not json", "python", null, out var updated, out var refusal));
            Assert.Null(updated);
            Assert.Contains("not valid JSON", refusal);
            // An mcpServers value that is an array and not an object is refused too.
            Assert.False(ClaudeDesktopConfigWriter.TryApply(@"{""mcpServers"":[]}", "python", null, out _, out refusal));
            Assert.Contains("not a JSON object", refusal);
        }

        [Fact]
        public void CodexWriterWritesTheRhinoTableAndKeepsOtherTables()
        {
            // The existing TOML already has an old rhino table that must be replaced.
            var existing = "model = \"gpt-5\"\n\n[mcp_servers.other]\ncommand = \"other\"\n\n[mcp_servers.rhino]\ncommand = \"old\"\n";

            Assert.True(CodexConfigWriter.TryApply(existing, "/usr/bin/python3", "/opt/res", out var updated, out var refusal), refusal);
            Assert.Contains("model = \"gpt-5\"", updated);
            Assert.Contains("[mcp_servers.other]\ncommand = \"other\"", updated);
            // The command is written as a single-quoted TOML literal string.
            Assert.Contains("[mcp_servers.rhino]\ncommand = '/usr/bin/python3'", updated);
            Assert.DoesNotContain("\"old\"", updated);
            // Exactly one rhino table remains, so the old one was replaced and not duplicated.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(updated, @"\[mcp_servers\.rhino\]").Cast<object>());

            // ReadEntry parses the written table back and yields the same command.
            var entry = CodexConfigWriter.ReadEntry(updated);
            Assert.Equal("/usr/bin/python3", entry.Command);
        }
    }
}
