/*
 * Registers a Rhino command that toggles the docked scantling panel identified by
 * ScantlingPanel.PanelId.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace CyroNia
{
    /// <summary>Entry point — opens or closes the docked scantling panel.</summary>
    public class ScantlingPanelCommand : Command
    {
        public override string EnglishName => "nsctScantlingPanel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var id = ScantlingPanel.PanelId;
            // The panel's current visibility decides the action, so each run flips it: a visible
            // panel closes and a hidden one opens.
            if (Panels.IsPanelVisible(id))
                Panels.ClosePanel(id);
            else
                Panels.OpenPanel(id);
            return Result.Success;
        }
    }
}
