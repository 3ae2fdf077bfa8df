using System.IO;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>The plug-in's four commands, typed into Rhino.exe.</summary>
    public class RhinoCommandTests
    {
        [Fact]
        public void ElnerioLearnAddsListsAndClearsLessons()
        {
            using var rhino = new RhinoSession();
            rhino.WaitFor("[Rhino Elnerio] Panels registered. Type 'Elnerio' to open.");
            rhino.Type("ElnerioLearn", "Add", "Always extend cutters 1mm past target", "Correction",
                "ElnerioLearn", "List", "ElnerioLearn", "ClearAll", "ElnerioLearn", "List");
            var output = rhino.Exit();

            int saved = rhino.WaitFor("[Rhino Elnerio] Lesson saved!");
            int listed = rhino.WaitFor("CORRECTION: Always extend cutters 1mm past target", saved);
            int cleared = rhino.WaitFor("[Rhino Elnerio] All lessons cleared.", listed);
            rhino.WaitFor("No lessons yet", cleared);
            Assert.Contains("[Rhino Elnerio] Stopped.", output);
        }

        [Fact]
        public void ElnerioMcpEnableStartsTheServerAndDisableStopsIt()
        {
            using var rhino = new RhinoSession();
            rhino.WaitFor("Panels registered");
            rhino.Type("ElnerioMcp", "Enable");
            rhino.WaitFor("MCP server enabled on port ");

            var replies = rhino.AskMcp(@"{""command"":""add_box"",""params"":{""corner"":[0,0,0],""x"":1,""y"":1,""z"":1}}");
            Assert.True((bool)replies[0]["success"]);
            Assert.True((bool)replies[1]["success"], replies[1].ToString());

            rhino.Type("ElnerioMcp", "Disable");
            rhino.WaitFor("MCP server disabled.");
            rhino.Exit();
            Assert.False(File.Exists(Path.Combine(rhino.AppDataDir, "active_port")));
        }

        [Fact]
        public void ElnerioOpensTheChatPanelWithItsNativeUi()
        {
            using var rhino = new RhinoSession();
            rhino.WaitFor("Panels registered");
            rhino.Type("Elnerio");
            rhino.WaitFor("Loading compatibility UI."); // the panel's startup watchdog switches to the native UI
            rhino.Type("show");
            int shown = rhino.WaitFor("Panel \"Rhino Elnerio Chat\"");
            rhino.WaitFor("DropDown [*0:Desktop App | 1:BYOK | 2:Local CLI]", shown);
            rhino.WaitFor("Button \"Start MCP\"", shown);
            rhino.Exit();
        }

        [Fact]
        public void ElnerioAdminOpensTheAdminPanel()
        {
            using var rhino = new RhinoSession();
            rhino.WaitFor("Panels registered");
            rhino.Type("ElnerioAdmin", "show");
            int shown = rhino.WaitFor("Panel \"Rhino Elnerio Admin\"");
            rhino.WaitFor("Enable MCP", shown);
            rhino.Exit();
        }
    }
}
