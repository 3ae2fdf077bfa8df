/*
 * Implements the ElnerioMcp command. It loads the saved config, reads the port the plugin has
 * bound, and prints one of three status lines. It then offers Enable or Disable on the command
 * line. A choice saves the flag and starts or stops the server through the plugin. Any result
 * other than picking an option returns Cancel and changes nothing.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoElnerio.UI;

/// <summary>
/// `ElnerioMcp` reports the state of the local MCP server and offers, via a
/// command-line prompt, to enable or disable it.
/// </summary>
[CommandStyle(Style.Hidden)]
public class McpSetupCommand : Command
{
    public override string EnglishName => "ElnerioMcp";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var config = AI.AIConfig.Load();
        var active = RhinoElnerioPlugin.Instance.ActiveMcpPort;

        // The saved flag and the bound port are checked together: enabled with no ActiveMcpPort is
        // reported as not bound.
        if (config.EnableMcpServer && active.HasValue)
            RhinoApp.WriteLine($"[Rhino Elnerio] MCP server: ENABLED on port {active.Value}");
        else if (config.EnableMcpServer)
            RhinoApp.WriteLine("[Rhino Elnerio] MCP server: ENABLED (not bound)");
        else
            RhinoApp.WriteLine("[Rhino Elnerio] MCP server: DISABLED");

        var go = new GetOption();
        go.SetCommandPrompt("MCP Server");
        int iEnable = go.AddOption("Enable");
        int iDisable = go.AddOption("Disable");
        var res = go.Get();

        // Escape, Enter or any other non-option input ends the command here.
        if (res != GetResult.Option)
            return Result.Cancel;

        int selected = go.OptionIndex();

        if (selected == iEnable)
        {
            config.EnableMcpServer = true;
            config.Save();
            RhinoElnerioPlugin.Instance.StartMcpServer();
            // The port is read after starting, and null means no port was bound; the enabled flag
            // is already saved either way.
            var boundPort = RhinoElnerioPlugin.Instance.ActiveMcpPort;
            RhinoApp.WriteLine(boundPort.HasValue
                ? $"[Rhino Elnerio] MCP server enabled on port {boundPort.Value}."
                : "[Rhino Elnerio] MCP server enabled, but no fallback port could be bound.");
        }
        else if (selected == iDisable)
        {
            config.EnableMcpServer = false;
            config.Save();
            RhinoElnerioPlugin.Instance.StopMcpServer();
            RhinoApp.WriteLine("[Rhino Elnerio] MCP server disabled.");
        }

        return Result.Success;
    }
}
