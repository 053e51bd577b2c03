using System;
using System.IO;
using Rhino;
using Rhino.UI;

// The host's document, panels and console are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroNia.Tests
{
    /// <summary>Rhino's part, and what <c>OnLoad</c> does once the licence check has passed: the tests begin there.</summary>
    static class Host
    {
        public static readonly CyroNiaPlugin PlugIn;

        static Host()
        {
            // The user's application data (the prediction log) goes to a folder of the test run's own.
            string appData = Directory.CreateTempSubdirectory("cyronia-appdata").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            new Eto.Forms.Application();
            RhinoDoc.Create(null);
            PlugIn = new CyroNiaPlugin();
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
            Console.SetOut(w);
            try { act(); }
            finally { Console.SetOut(old); }
            return w.ToString();
        }
    }
}
