/*
 * Registers a Rhino command that shows the scantling settings dialog modally over the Rhino main
 * window.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace CyroNia
{
    /// <summary>The dialog entry point — <c>nsctSettings</c>. Opens the settings dialog.</summary>
    public class ScantlingSettingsCommand : Command
    {
        public override string EnglishName => "nsctSettings";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The dialog's OK/Cancel result is ignored, so the command returns success either way.
            new ScantlingSettingsDialog().ShowModal(RhinoEtoApp.MainWindow);
            return Result.Success;
        }
    }
}
