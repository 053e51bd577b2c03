// Stand-in for RhinoCommon (Rhino.UI): dockable panels, Rhino's main Eto window and semi-modal dialogs.
using Eto.Forms;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> Registered = new Dictionary<Guid, Type>();
        private static readonly Dictionary<Guid, object> Made = new Dictionary<Guid, object>();
        private static readonly HashSet<Guid> Shown = new HashSet<Guid>();

        /// <summary>The panel is known by its type's [Guid]; it is made the first time it is opened.</summary>
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon) =>
            Registered[panelType.GUID] = panelType;

        public static void OpenPanel(Guid panelId)
        {
            if (!Registered.TryGetValue(panelId, out Type t)) return;
            if (!Made.ContainsKey(panelId)) Made[panelId] = Activator.CreateInstance(t);
            Shown.Add(panelId);
        }

        public static void ClosePanel(Guid panelId) => Shown.Remove(panelId);

        public static bool IsPanelVisible(Guid panelId) => Shown.Contains(panelId);

        /// <summary>The panel's instance, once it has been opened; otherwise null.</summary>
        public static object GetPanel(Guid panelId) => Made.GetValueOrDefault(panelId);
    }

    public static class RhinoEtoApp
    {
        private sealed class RhinoMainWindow : Window { }

        public static Window MainWindow { get; } = new RhinoMainWindow { Title = "Rhinoceros" };
    }

    public static class EtoExtensions
    {
        public static T ShowSemiModal<T>(this Dialog<T> dialog, RhinoDoc document, Window parent) => dialog.ShowModal(parent);
    }
}
