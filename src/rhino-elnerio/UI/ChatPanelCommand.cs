using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace RhinoElnerio.UI;

/// <summary>
/// Command to show or hide the Elnerio chat panel.
/// Usage: Type "Elnerio" in Rhino command line.
/// </summary>
public class ChatPanelCommand : Command
{
    public override string EnglishName => "Elnerio";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var panelId = ChatPanel.PanelId;
        if (Panels.IsPanelVisible(panelId))
            Panels.ClosePanel(panelId);
        else
            Panels.OpenPanel(panelId);

        return Result.Success;
    }
}
