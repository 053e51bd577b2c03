using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.UI;

// The host's document, panels and console are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroNia.Tests
{
    /// <summary>Rhino's part, and what <c>OnLoad</c> does once the licence check has passed: the tests begin there.</summary>
    static class Host
    {
        /// <summary>
        /// One plug-in instance serves every test.
        /// </summary>
        public static readonly CyroNiaPlugin PlugIn;

        // What the user answers as a file dialog or a menu comes up; null when no test waits for one.
        static string _filePick, _menuPick;

        static Host()
        {
            // The user's application data (the prediction log) goes to a folder of the test run's own.
            string appData = Directory.CreateTempSubdirectory("cyronia-appdata").FullName;
            // Set before any Eto, Rhino or plug-in object is made, so nothing reads the user's own
            // folder first.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            // Eto controls need an Application before the first one is made.
            new Eto.Forms.Application();
            RhinoDoc.Create(null);
            PlugIn = new CyroNiaPlugin();
            // Every open-file dialog is given the armed path. It gets null when no test armed one.
            Eto.Style.Add<OpenFileDialog>(null, d => d.FileName = _filePick);
            Eto.Style.Add<ContextMenu>(null, m => m.Opening += (s, e) =>
            {
                // The pick is consumed before the click, so a menu the clicked item opens is not
                // answered with the same pick.
                string pick = _menuPick;
                _menuPick = null;
                // Matched by the start of the text so trailing marks like "…" need not be given.
                // First throws when nothing matches.
                if (pick != null) m.Items.OfType<ButtonMenuItem>().First(i => i.Text.StartsWith(pick)).PerformClick();
            });
        }

        /// <summary>
        /// Exact text match. First throws when the container has no such button.
        /// </summary>
        public static void Press(Container c, string text) => c.Children.OfType<Button>().First(b => b.Text == text).PerformClick();

        /// <summary>The first control of type T after the label with this text.</summary>
        public static T After<T>(Container c, string label) where T : Control =>
            c.Children.SkipWhile(x => !(x is Label l && l.Text == label)).Skip(1).OfType<T>().First();

        /// <summary>A new panel, its Database… answered with this file (a project database, or a project .json).</summary>
        public static ScantlingPanel Open(string path)
        {
            var panel = new ScantlingPanel();
            // Armed only around the press, so later file dialogs are not answered with this path.
            _filePick = path;
            try { Press(panel, "Database…"); }
            finally { _filePick = null; }
            return panel;
        }

        /// <summary>Opens the button's menu and picks the item whose text starts so.</summary>
        public static void Menu(Container c, string button, string item)
        {
            // Armed before the press. The Opening hook clears it when the menu opens.
            _menuPick = item;
            Press(c, button);
        }

        /// <summary>A new, empty model, made the active document.</summary>
        public static RhinoDoc NewDoc() => RhinoDoc.Create(null);

        /// <summary>OnLoad's step after the licence: register the dockable panel.</summary>
        public static void RegisterPanel() => Panels.RegisterPanel(PlugIn, typeof(ScantlingPanel), "EvvoVo", null);

        /// <summary>Runs <paramref name="act"/> and returns what it printed to the command line.</summary>
        public static string Printed(Action act)
        {
            var old = Console.Out;
            var w = new StringWriter();
            // Only what is written to Console.Out while act runs is captured.
            Console.SetOut(w);
            try { act(); }
            finally { Console.SetOut(old); }
            return w.ToString();
        }
    }
}
