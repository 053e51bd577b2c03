/*
 * Runs the plug-in through its commands and panel. Each test builds a model or a temporary project
 * file, then runs a command with RhinoApp.RunScript or presses a panel button through Host. It
 * then checks the printed text, the saved JSON or the objects added. Dialogs are answered by
 * handlers that the static constructor hooks to each dialog type's Shown event. Each test sets the
 * matching static action before the dialog opens and clears it in finally. One test loads fresh
 * copies of the assemblies to see the licence check refuse and register nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json.Nodes;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace CyroNia.Tests
{
    /// <summary>Loading the plug-in, its three commands, the panel's project settings and the prediction log.</summary>
    public class CommandTests
    {
        // What the user does in each dialog as it comes up; set by the test that expects it.
        static Action<ScantlingSettingsDialog> OnSettings;
        static Action<PanelSettingsDialog> OnPanelSettings;
        static Action<ElementDialog> OnElementDialog;

        static CommandTests()
        {
            // The value is discarded; only the access matters, and it happens once, before any
            // test in this class runs.
            _ = Host.PlugIn;
            // Eto applies a style registered with a null name to every control of that type as it
            // is made, so each such dialog gets this Shown handler. The handler reads the static
            // action when the dialog is shown, so whatever action a test has set by then is the
            // one used.
            Eto.Style.Add<ScantlingSettingsDialog>(null, d => d.Shown += (s, e) => OnSettings?.Invoke(d));
            Eto.Style.Add<PanelSettingsDialog>(null, d => d.Shown += (s, e) => OnPanelSettings?.Invoke(d));
            Eto.Style.Add<ElementDialog>(null, d => d.Shown += (s, e) => OnElementDialog?.Invoke(d));
        }

        /// <summary>
        /// Eto's Children walks nested containers too, so a control deep in a layout is found.
        /// First throws when no control of type T matches pick, failing the test at that point.
        /// </summary>
        static T Find<T>(Container c, Func<T, bool> pick = null) where T : Control =>
            c.Children.OfType<T>().First(pick ?? (_ => true));

        /// <summary>A panel with the project file opened through Database….</summary>
        static ScantlingPanel OpenProject(string json, out string path)
        {
            // A new GUID in the name keeps each test's project file apart. The file is left in the
            // temp folder.
            path = Path.Combine(Path.GetTempPath(), $"cyta-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, json);
            return Host.Open(path);
        }

        /// <summary>
        /// A minimal ISO project with a 10 m vessel and an empty element list; L = 10 reappears in
        /// the prediction log's context below.
        /// </summary>
        const string Iso = """
            { "ruleset": "ISO 12215-5", "ship_type": "motor", "iso_design_category": "B",
              "vessel": { "name": "Test", "L": 10, "B": 3, "B_WL": 3, "T": 0.5, "D": 1.5, "displacement_t": 5 }, "elements": [] }
            """;

        /// <summary>The host's copies of RhinoCommon, Eto and the plug-in, new: no other test has registered anything in them.</summary>
        sealed class FreshHost() : AssemblyLoadContext(isCollectible: true)
        {
            /// <summary>
            /// Each assembly asked for is loaded from the output folder into this context, so
            /// RhinoCommon, Eto and the plug-in get their own static registries. A name with no dll
            /// there returns null, which falls back to the default context.
            /// </summary>
            protected override Assembly Load(AssemblyName name)
            {
                string p = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(p) ? LoadFromAssemblyPath(p) : null;
            }
        }

        [Fact]
        public void Load_RefusesWithoutLicence_AndRegistersNothing()
        {
            var alc = new FreshHost();
            Assembly plugInAsm = alc.LoadFromAssemblyName(new AssemblyName("CyroNia"));
            Assembly rhino = alc.LoadFromAssemblyName(new AssemblyName("RhinoCommon"));
            // Made by reflection from the fresh assembly, so Load runs against the fresh
            // RhinoCommon and not the one Host has already set up.
            object plugIn = Activator.CreateInstance(plugInAsm.GetType("CyroNia.CyroNiaPlugin"));
            // One slot for Load's out parameter; reflection writes the message into args[0] after
            // the call.
            var args = new object[] { null };
            object rc = plugIn.GetType().GetMethod("Load").Invoke(plugIn, args);

            // The return code belongs to the fresh RhinoCommon, so it is compared by name rather
            // than by type.
            Assert.Equal("ErrorShowDialog", rc.ToString());
            Assert.Equal("EvvoVo license validation failed.", args[0]);
            // no panel: opening its id gives none; no command: nsctScantlingPanel is unknown
            Type panels = rhino.GetType("Rhino.UI.Panels");
            // Type.GUID comes from the panel's [Guid], the id it would have been registered under.
            Guid id = plugInAsm.GetType("CyroNia.ScantlingPanel").GUID;
            // OpenPanel returns at once for an id never registered, so GetPanel stays null.
            panels.GetMethod("OpenPanel").Invoke(null, [id]);
            Assert.Null(panels.GetMethod("GetPanel").Invoke(null, [id]));
            var runScript = rhino.GetType("Rhino.RhinoApp").GetMethod("RunScript");
            Assert.Contains("Unknown command: nsctScantlingPanel",
                Host.Printed(() => Assert.False((bool)runScript.Invoke(null, ["nsctScantlingPanel", false]))));
            alc.Unload();
        }

        [Fact]
        public void ScantlingPanelCommand_OpensThenClosesThePanel()
        {
            Host.RegisterPanel();
            // The command is constructed before RunScript looks it up by name.
            new ScantlingPanelCommand();
            Guid id = ScantlingPanel.PanelId;
            // Panels is static and shared by all tests, so the panel is closed first to start
            // hidden.
            Panels.ClosePanel(id);

            // The command toggles: the first run opens the panel and creates its instance, the
            // second run closes it.
            RhinoApp.RunScript("nsctScantlingPanel", false);
            Assert.True(Panels.IsPanelVisible(id));
            Assert.IsType<ScantlingPanel>(Panels.GetPanel(id));

            RhinoApp.RunScript("nsctScantlingPanel", false);
            Assert.False(Panels.IsPanelVisible(id));
        }

        [Fact]
        public void Settings_SavesTheThicknessList_RefusesAnUnreadableOne()
        {
            new ScantlingSettingsCommand();
            // The thickness list is static, so the old one is kept and put back in finally.
            double[] before = ScantlingSettings.Thicknesses;
            try
            {
                // Semicolons, spaces and commas all separate values. So "10; 4 6,5" reads as 10,
                // 4, 6 and 5, not 6.5, and is saved sorted as 4, 5, 6, 10.
                OnSettings = d => { Find<TextBox>(d).Text = "10; 4 6,5"; Host.Press(d, "OK"); };
                string saved = Host.Printed(() => RhinoApp.RunScript("nsctSettings", false));
                Assert.Equal([4.0, 5, 6, 10], ScantlingSettings.Thicknesses);
                Assert.Contains("list 4, 5, 6, 10 mm", saved);

                // One unreadable entry refuses the whole list: a warning is printed and the list
                // saved before stays as it was.
                OnSettings = d => { Find<TextBox>(d).Text = "4, six, 8"; Host.Press(d, "OK"); };
                string refused = Host.Printed(() => RhinoApp.RunScript("nsctSettings", false));
                Assert.Contains("[Warning] Valvivel Scantling: The thickness list is empty or unreadable", refused);
                Assert.Equal([4.0, 5, 6, 10], ScantlingSettings.Thicknesses);
            }
            finally { OnSettings = null; ScantlingSettings.Thicknesses = before; }
        }

        [Fact]
        public void SectionModulus_RectangleAndTee_MatchHandValues()
        {
            new SectionModulusCommand();
            // rectangles (y, z, width, height) in mm, drawn in the transverse plane x = 0
            Check([(-50, 0, 100, 200)]);
            Check([(-10, 0, 20, 180), (-100, 180, 200, 20)]);

            // Each rectangle is drawn and selected, the command measures the selection, and the
            // same values are worked out by hand and compared at one decimal.
            static void Check((double y, double z, double w, double h)[] rects)
            {
                RhinoDoc doc = Host.NewDoc();
                foreach (var (y, z, w, h) in rects)
                    doc.Objects.Select(doc.Objects.AddCurve(new PolylineCurve(new[]
                        { new Point3d(0, y, z), new Point3d(0, y + w, z), new Point3d(0, y + w, z + h), new Point3d(0, y, z + h), new Point3d(0, y, z) })));

                // by hand, in cm: A = Σ b·h, z̄ = Σ A·zc / A, I = Σ (b·h³/12 + A·(zc − z̄)²)
                double A = rects.Sum(r => r.w * r.h) / 100;
                // For the 100 × 200 mm rectangle from z 0: A = 20 000 / 100 = 200 cm². Then z̄ =
                // 20 000 · 100 / 100 / 200 / 10 = 10 cm, and I = 10 · 20³ / 12 ≈ 6666.7 cm⁴ with
                // no offset term.
                double zBar = rects.Sum(r => r.w * r.h * (r.z + r.h / 2)) / 100 / A / 10;
                double I = rects.Sum(r => r.w / 10 * Math.Pow(r.h / 10, 3) / 12 + r.w * r.h / 100 * Math.Pow((r.z + r.h / 2) / 10 - zBar, 2));
                // Lengths are in cm from z = 0; zTop is the highest edge. W_top divides by the
                // distance above the axis and W_bot by the distance below: 6666.7 / 10 ≈ 666.7 cm³
                // each for the rectangle.
                double zTop = rects.Max(r => r.z + r.h) / 10, wTop = I / (zTop - zBar), wBot = I / zBar;

                string printed = Host.Printed(() => RhinoApp.RunScript("nsctSectionModulus", false));
                Assert.Contains($"A = {A:0.0} cm²   I_na = {I:0.0} cm⁴   W_top = {wTop:0.0} cm³   W_bot = {wBot:0.0} cm³   (min {Math.Min(wTop, wBot):0.0} cm³)", printed);

                // Objects after the selected rectangles are those the command added. Single
                // requires exactly one neutral-axis line, one centroid point and one text dot.
                var made = doc.Objects.Skip(rects.Length).Select(o => o.Geometry).ToList();
                BoundingBox na = made.OfType<LineCurve>().Single().GetBoundingBox(true);
                // z̄ is in cm and the model in mm, hence the factor 10. The line lies level at the
                // axis and is as long as the widest rectangle: 100 mm, then the tee's 200 mm
                // flange.
                Assert.Equal(zBar * 10, na.Min.Z, 6);
                Assert.Equal(zBar * 10, na.Max.Z, 6);
                Assert.Equal(rects.Max(r => r.w), na.Max.Y - na.Min.Y, 6);
                Assert.Equal(zBar * 10, made.OfType<Rhino.Geometry.Point>().Single().Location.Z, 6);
                // The dot rounds to whole numbers and shows the smaller of the two moduli.
                Assert.Equal($"W = {Math.Min(wTop, wBot):0} cm³\nI = {I:0} cm⁴\nNA @ centroid", made.OfType<TextDot>().Single().Text);
            }
        }

        [Fact]
        public void PanelSettings_WritesInsightAndFrameSettingsIntoTheProject()
        {
            Host.NewDoc();
            ScantlingPanel panel = OpenProject(Iso, out string path);
            OnPanelSettings = d =>
            {
                // The check box is matched by the start of its text.
                Find<CheckBox>(d, c => c.Text.StartsWith("Use insights")).Checked = false;
                var steppers = d.Children.OfType<NumericStepper>().ToList();   // frame, spacing, z tol, web, aspect
                // Frame spacing 0.55 m, insight z tolerance 0.75 m and girder web 250 mm are set.
                // The stepper at index 1 is left alone, so default_spacing_m stays 0.5.
                steppers[0].Value = 0.55;
                steppers[2].Value = 0.75;
                steppers[3].Value = 250;
                Host.Press(d, "OK");
            };
            // The action is cleared in finally so no later dialog of this type is answered with
            // it.
            try { Host.Press(panel, "⚙"); }
            finally { OnPanelSettings = null; }

            JsonNode saved = JsonNode.Parse(File.ReadAllText(path));
            Assert.False(saved["use_insights"].GetValue<bool>());
            // Frame spacing is not touched by the action, yet is saved as in use.
            Assert.True(saved["use_frame_spacing"].GetValue<bool>());
            Assert.Equal(0.55, saved["frame_spacing_m"].GetValue<double>());
            Assert.Equal(0.75, saved["insight_z_tol_m"].GetValue<double>());
            Assert.Equal(250, saved["insight_girder_web_mm"].GetValue<double>());
            Assert.Equal(0.5, saved["default_spacing_m"].GetValue<double>());
        }

        [Fact]
        public void PredictionLog_RecordsADefine_AndItsLineReadsBack()
        {
            string home = Directory.CreateTempSubdirectory("cyta-").FullName;
            // The old value is put back in finally; if it was null, setting null removes the
            // variable again.
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);   // the user's application data folder, here on Linux
            try
            {
                RhinoDoc doc = Host.NewDoc();
                ScantlingPanel panel = OpenProject(Iso, out _);
                // a flat bottom plate, 1 × 0.5 m at 0.2 m above the baseline (T = 0.5 m), x 3…4 m
                Brep plate = Brep.CreatePlanarBreps([new PolylineCurve(new[]
                    { new Point3d(3000, 0, 200), new Point3d(4000, 0, 200), new Point3d(4000, 500, 200), new Point3d(3000, 500, 200), new Point3d(3000, 0, 200) })], 0.001)[0];
                // The plate is added and selected so the element dialog opens for it.
                doc.Objects.Select(doc.Objects.AddBrep(plate));
                // Confirming the suggestions unchanged is the one decision expected in the log.
                OnElementDialog = d => Host.Press(d, "OK (save)");
                try { Host.Press(panel, "Define / Edit…"); }
                finally { OnElementDialog = null; }

                // The log file lies under the temp folder, so it followed the redirected data
                // folder.
                Assert.StartsWith(home, PredictionLog.FilePath);
                // Single: exactly one line is written for the one decision.
                JsonNode rec = JsonNode.Parse(File.ReadAllLines(PredictionLog.FilePath).Single());
                Assert.Equal("element", (string)rec["decision"]);
                Assert.Equal("plate", (string)rec["suggested"]["kind"]);
                Assert.Equal("bottom", (string)rec["suggested"]["area"]);
                Assert.True((bool)rec["agree"]["kind"] && (bool)rec["agree"]["area"]);
                Assert.Equal(10, (double)rec["context"]["L"]);
                JsonNode f = rec["features"];
                // Features are in metres from the mm model. The plate spans 3000…4000 in x, so dx
                // = 1 and cx = 3.5, and 0…500 in y, so dy = 0.5. It lies flat at z 200, so dz = 0
                // and cz = 0.2, and its area is 1 × 0.5 = 0.5 m².
                Assert.Equal([1.0, 0.5, 0, 3.5, 0.2, 0.4, 0.5], new[] { "dx", "dy", "dz", "cx", "cz", "xL", "area_m2" }.Select(k => (double)f[k]));
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
        }
    }
}
