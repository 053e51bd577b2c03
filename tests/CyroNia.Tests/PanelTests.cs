/*
 * Drives the plugin's scantling panel the way a user does, through its real buttons, menus and
 * dialogs, against a fresh Rhino document and a boat project written to a temporary JSON file or a
 * project database. Each test then checks the grid rows, the console output, the user strings on
 * model objects and the project file on disk. The constructor gives every test a new active
 * document, a registered panel and reset thickness settings, and Dispose undoes the shared state.
 * A dialog is answered by the static OnDialog hook, which must be set before the button that
 * raises it, while file and menu picks go through Host. Expected pressures and thicknesses come
 * from P and T, a hand calculation of the ISO 12215-5 formulas for the one bottom plate the
 * helpers build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Eto.Forms;
using EvvoVo.Core.Domain;
using EvvoVo.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CyroNia.Tests
{
    /// <summary>The panel's project, element, More ▾ and Tools ▾ jobs, played as the user plays them.</summary>
    public class PanelTests : IDisposable
    {
        // What the user does in a dialog as it comes up; null when no test waits for one.
        static Action<Dialog> OnDialog;

        /// <summary>
        /// The style hooks every Eto Dialog, so whatever OnDialog holds when a dialog is shown runs
        /// against that dialog. Each handler in these tests ends by pressing one of the dialog's
        /// buttons.
        /// </summary>
        static PanelTests() => Eto.Style.Add<Dialog>(null, d => d.Shown += (s, e) => OnDialog?.Invoke(d));

        /// <summary>
        /// The user-string key that links a model object to an element by its name. Tests read it
        /// back to find which element the panel linked or created.
        /// </summary>
        const string Tag = "scantling_element";
        /// <summary>
        /// Each test instance gets its own temporary folder, and Dispose deletes it recursively.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("cytb-").FullName;
        readonly RhinoDoc _doc;
        /// <summary>
        /// The path of the project file written by Open. OnDisk reads it, so tests that open a
        /// database never call OnDisk.
        /// </summary>
        string _json;
        /// <summary>
        /// Replaced on every open, so Rows, Press and Menu always act on the panel that was opened
        /// last.
        /// </summary>
        ScantlingPanel _panel;

        public PanelTests()
        {
            // A new active document, so objects added by an earlier test are not seen by this one.
            _doc = Host.NewDoc();
            Host.RegisterPanel();
            // These settings are static and outlive a test. They are reset here so that a test
            // which turns automatic standard thickness on, or changes the stock list, cannot
            // change the next test's results.
            ScantlingSettings.AutoStandardThickness = false;
            ScantlingSettings.Thicknesses = ScantlingSettings.DefaultList;
        }

        public void Dispose()
        {
            // Cleared so that a dialog raised later does not replay this test's answers.
            OnDialog = null;
            ScantlingSettings.AutoStandardThickness = false;
            Directory.Delete(_dir, true);
        }

        // ---- the boat: ISO 12215-5 sailing yacht, L 10 m, T 0.5 m, D 1.5 m, 5 t ----

        static JsonObject Boat(string name, params JsonObject[] els) => new()
        {
            ["ruleset"] = "ISO 12215-5", ["ship_type"] = "sail", ["iso_design_category"] = "A", ["use_frame_spacing"] = false,
            ["vessel"] = new JsonObject { ["name"] = name, ["L"] = 10, ["B_WL"] = 3, ["T"] = 0.5, ["D"] = 1.5, ["displacement_t"] = 5 },
            ["elements"] = new JsonArray(els),
        };

        /// <summary>A bottom panel 0.5 × 1.0 m at x/L 0.7, z0 0.2 m: what <see cref="AddPlate"/>(6000, 7000, 200) measures.</summary>
        static JsonObject Plate(string name, double t = 0)
        {
            // These are the values the Define / Edit test expects to be measured from
            // AddPlate(6000, 7000, 200): 1000 mm long gives span 1.0 m, 500 mm wide gives spacing
            // 0.5 m, and 200 mm up gives z0 0.2 m.
            var el = new JsonObject { ["name"] = name, ["kind"] = "plate", ["area"] = "bottom", ["xL"] = 0.7, ["z0"] = 0.2, ["spacing"] = 0.5, ["span"] = 1.0 };
            // actual_t is written only when t is positive. Plate(name) therefore has no thickness,
            // which the grid shows as util "n/a" and status "-".
            if (t > 0) el["actual_t"] = t;
            return el;
        }

        // That panel by hand: ISO 12215-5 8.2.1 sailing bottom pressure, m = 5000 kg, k_AR at s 0.5 × l 1.0 m;
        // 10.3.2 (36) t = b·√(P·k2/(1000·σd)), k2 at l/b = 2 (Table 3), σd = 112.5 N/mm² (welded 5083);
        // the engine gives t to 0.01 mm.
        static readonly double M33 = Math.Pow(5000, 0.33);
        /// <summary>
        /// Worked through: M33 ≈ 16.62, the first term is ≈ 30.6 and the minimum term is ≈ 19.8, so
        /// P ≈ 30.6 kN/m².
        /// </summary>
        static readonly double P = Math.Max((2 * M33 + 18) * (1.5 - 0.0003 * 500) * 0.1 * Math.Pow(5000, 0.15) / Math.Pow(0.5, 0.3),
                                            0.35 * M33 + 1.4 * 10);
        /// <summary>
        /// With b = 500 mm, the k2 fraction is 2.35 / 4.725 ≈ 0.497, which gives T =
        /// 500·√(30.6·0.497/112500) ≈ 5.81 mm.
        /// </summary>
        static readonly double T = 500 * Math.Sqrt(P * (0.271 * 4 + 0.91 * 2 - 0.554) / (4 - 0.313 * 2 + 1.351) / (1000 * 112.5));

        /// <summary>
        /// Formatted with the invariant culture, so the expected strings use '.' as the decimal
        /// point whatever the machine's culture is.
        /// </summary>
        static string F(double v, string fmt) => v.ToString(fmt, CultureInfo.InvariantCulture);

        // ---- playing the user ----

        static string Sel(DropDown d) => d.Items[d.SelectedIndex].Text;

        /// <summary>
        /// Sets the menu pick in Host and then presses the button, so the pick is already waiting
        /// when the context menu opens.
        /// </summary>
        void Menu(string button, string item) => Host.Menu(_panel, button, item);

        /// <summary>
        /// Host answers the Database… file dialog with this path. Any dialog that comes after it,
        /// such as the project list of a database, goes to OnDialog.
        /// </summary>
        void OpenFile(string path) => _panel = Host.Open(path);

        void Open(JsonObject boat)
        {
            // The file is always boat.json in the test's own folder, so a second Open in the same
            // test overwrites it.
            _json = Path.Combine(_dir, "boat.json");
            File.WriteAllText(_json, boat.ToJsonString());
            OpenFile(_json);
        }

        /// <summary>
        /// Reads only what is already on disk. Saved presses Save first, so values held only by the
        /// panel show up there.
        /// </summary>
        JsonNode OnDisk() => JsonNode.Parse(File.ReadAllText(_json));

        /// <summary>
        /// Presses Save project and then reads the file back.
        /// </summary>
        JsonNode Saved() { Host.Press(_panel, "Save project"); return OnDisk(); }

        /// <summary>
        /// Single throws when the name is missing or duplicated, so each lookup also checks that
        /// the element exists exactly once.
        /// </summary>
        static JsonNode El(JsonNode proj, string name) => proj["elements"].AsArray().Single(e => (string)e["name"] == name);

        /// <summary>
        /// Read afresh from the first grid's DataStore on every access, so it always reflects the
        /// grid's current rows.
        /// </summary>
        List<Row> Rows => _panel.Children.OfType<GridView>().First().DataStore.Cast<Row>().ToList();

        /// <summary>A flat horizontal plate, 500 mm wide, from x0 to x1 at height z (model in mm).</summary>
        static Brep PlateBrep(double x0, double x1, double z) => Brep.CreatePlanarBreps(new[] { new PolylineCurve(new[]
            { new Point3d(x0, -250, z), new Point3d(x1, -250, z), new Point3d(x1, 250, z), new Point3d(x0, 250, z), new Point3d(x0, -250, z) }) }, 0.001)[0];

        /// <summary>
        /// AddBrep returns only an id. Find supplies the object, so that the link user string can
        /// be set directly, as if the object had been linked earlier.
        /// </summary>
        RhinoObject AddPlate(double x0, double x1, double z, string linkedTo = null)
        {
            RhinoObject ro = _doc.Objects.Find(_doc.Objects.AddBrep(PlateBrep(x0, x1, z)));
            if (linkedTo != null) ro.Attributes.SetUserString(Tag, linkedTo);
            return ro;
        }

        /// <summary>
        /// Unselects everything first, so this object is the only selection the panel sees.
        /// </summary>
        RhinoObject Select(RhinoObject ro)
        {
            _doc.Objects.UnselectAll();
            _doc.Objects.Select(ro.Id);
            return ro;
        }

        // ---- project ----

        [Fact]
        public void Database_PickedProjectFillsTheGrid_DropDownSwitchesProject()
        {
            string path = Path.Combine(_dir, "projects.db");
            using (var db = new Database(path))
            {
                // Zephyr is inserted first, but the drop-down lists Albatross first, so Zephyr
                // ends up at index 1.
                db.Insert(ProjectJson.FromJson(Boat("Zephyr", Plate("Bottom"), Plate("Side")).ToJsonString()));
                db.Insert(ProjectJson.FromJson(Boat("Albatross", Plate("Deck")).ToJsonString()));
            }
            OnDialog = d =>
            {
                var list = d.Children.OfType<ListBox>().Single();
                // The handler picks the list entry that starts with Zephyr and opens it.
                list.SelectedIndex = list.Items.ToList().FindIndex(i => i.Text.StartsWith("Zephyr"));
                Host.Press(d, "Open");
            };
            OpenFile(path);

            Assert.Equal(new[] { "Bottom", "Side" }, Rows.Select(r => r.Name));
            var drop = _panel.Children.OfType<DropDown>().First();
            Assert.Equal(new[] { "Albatross   [ISO 12215-5]", "Zephyr   [ISO 12215-5]" }, drop.Items.Select(i => i.Text));
            Assert.Equal(1, drop.SelectedIndex);

            // Switching the drop-down loads the other project into the grid.
            drop.SelectedIndex = 0;
            Assert.Equal(new[] { "Deck" }, Rows.Select(r => r.Name));
        }

        [Fact]
        public void SaveProject_AsksBeforeOverwritingANewerSaveFromTheDesktop()
        {
            string path = Path.Combine(_dir, "projects.db");
            long id;
            // The id is kept so that a second connection can load and update the same project row.
            using (var db = new Database(path)) id = db.Insert(ProjectJson.FromJson(Boat("Zephyr", Plate("Bottom")).ToJsonString()));
            OnDialog = d => Host.Press(d, "Open");
            OpenFile(path);
            // A second connection to the same file plays the desktop program that shares the
            // database.
            using var desk = new Database(path);
            // The first save right after opening must not warn, because nothing has changed the
            // row since it was loaded.
            Assert.DoesNotContain("changed elsewhere", Host.Printed(() => Host.Press(_panel, "Save project")));

            // The desktop program, which loaded the project meanwhile, saves L = 13 m.
            Project theirs = desk.Load(id);
            theirs.Vessel.L = 13;
            // The update passes the stamp just loaded, so it is not stale. After it, the panel's
            // own load stamp is older than the row.
            desk.Update(id, theirs, desk.LoadStamp(id), out bool stale);
            Assert.False(stale);

            // The panel's next save now meets the newer row. The warning is read from the console
            // output, and the panel's L = 10 is then expected back in the database.
            string said = Host.Printed(() => Host.Press(_panel, "Save project"));
            Assert.Contains("[Warning] Project changed elsewhere: This project has been changed in the database", said);
            Assert.Equal(10, desk.Load(id).Vessel.L);        // answered Yes: the panel's copy overwrote it
            // After overwriting, the panel's stamp matches the row again, so a third save gives no
            // warning.
            Assert.DoesNotContain("changed elsewhere", Host.Printed(() => Host.Press(_panel, "Save project")));
        }

        [Fact]
        public void CalculateAll_FillsRowsFromTheEngine_AndWritesReqT()
        {
            // Bottom has a 6 mm actual thickness, while Blank has none.
            Open(Boat("Zephyr", Plate("Bottom", 6), Plate("Blank")));
            Host.Press(_panel, "Calculate all");

            Row bottom = Rows[0], blank = Rows[1];
            // Worked example: the required thickness 5.81 mm against the actual 6 mm gives 96.9,
            // shown as "97%", with status OK.
            Assert.Equal((F(P, "0.0"), F(Math.Round(T, 2), "0.###") + " mm", F(T / 6 * 100, "0") + "%", "OK"),
                         (bottom.Pressure, bottom.Required, bottom.Util, bottom.Status));
            // Blank has the same pressure and required thickness but no actual thickness, so there
            // is no utilisation and no verdict.
            Assert.Equal((F(P, "0.0"), F(Math.Round(T, 2), "0.###") + " mm", "n/a", "-"), (blank.Pressure, blank.Required, blank.Util, blank.Status));
            // req_t is written to the element even when it has no actual thickness.
            Assert.Equal(Math.Round(T, 2), (double)El(Saved(), "Blank")["req_t"]);
        }

        // ---- the selected object ----

        [Fact]
        public void DefineEdit_MeasuresPlateAndStiffener_ChecksLive_LinksAndSaves()
        {
            Open(Boat("Zephyr"));
            // Records the values each dialog was pre-filled with from the measured geometry,
            // before OK saves them.
            var seen = new List<(string kind, string area, double xL, double z0, double s, double l)>();
            var results = new List<string>();
            OnDialog = d =>
            {
                // Plates and stiffeners label their spacing and length fields differently, so the
                // labels are chosen by the kind shown.
                bool plate = Sel(Host.After<DropDown>(d, "Kind:")) == "plate";
                seen.Add((Sel(Host.After<DropDown>(d, "Kind:")), Sel(Host.After<DropDown>(d, "Area:")), Host.After<CalcBox>(d, "x / L:").Value,
                          Host.After<CalcBox>(d, "z0 [m] (above baseline):").Value, Host.After<CalcBox>(d, plate ? "Short side b [m]:" : "Spacing s [m]:").Value,
                          Host.After<CalcBox>(d, plate ? "Long side l [m]:" : "Unsupported length l [m]:").Value));
                results.Add(Host.After<Label>(d, "Result:").Text);
                Host.Press(d, "OK (save)");
            };
            // A 1000 × 500 mm plate and then a 1500 mm line at z 300. Each Define / Edit press
            // raises one dialog.
            RhinoObject plate = Select(AddPlate(6000, 7000, 200));
            Host.Press(_panel, "Define / Edit…");
            RhinoObject stiff = Select(_doc.Objects.Find(_doc.Objects.AddCurve(new LineCurve(new Point3d(5500, 500, 300), new Point3d(7000, 500, 300)))));
            Host.Press(_panel, "Define / Edit…");

            Assert.Equal(("plate", "bottom", 0.7, 0.2, 0.5, 1.0), seen[0]);
            Assert.StartsWith($"p = {F(P, "0.0")} kN/m²   req {F(Math.Round(T, 2), "0.###")} mm", results[0]);
            // The stiffener's z0 of 0.3 m and length of 1.5 m come from the line's height and its
            // length in millimetres.
            Assert.Equal(("stiffener", "bottom", 0.7, 0.3, 0.5, 1.5), seen[1]);
            JsonNode saved = OnDisk();
            // Each element's name is read from the link user string that the panel wrote onto the
            // object.
            JsonNode p = El(saved, plate.Attributes.GetUserString(Tag)), s = El(saved, stiff.Attributes.GetUserString(Tag));
            Assert.Equal(("plate", 0.5, 1.0, 0.7), ((string)p["kind"], (double)p["spacing"], (double)p["span"], (double)p["xL"]));
            Assert.Equal(("stiffener", 1.5), ((string)s["kind"], (double)s["span"]));
            // The measured span is also stored on the object itself, as text.
            Assert.Equal("1.5", stiff.Attributes.GetUserString("nscant_span"));

            // a new stiffener and a new 2 mm plate at once, the kind left as the first one's: the plate is
            // previewed as a plate, so the live verdict is the one its saved element gives
            RhinoObject stiff2 = _doc.Objects.Find(_doc.Objects.AddCurve(new LineCurve(new Point3d(2500, 500, 300), new Point3d(4000, 500, 300))));
            // A 1000 × 400 mm rectangle at z 200, extruded 2 mm with caps, makes the 2 mm thin
            // plate.
            RhinoObject slab = _doc.Objects.Find(_doc.Objects.AddBrep(Extrusion.Create(new PolylineCurve(new[]
                { new Point3d(2000, -200, 200), new Point3d(3000, -200, 200), new Point3d(3000, 200, 200), new Point3d(2000, 200, 200), new Point3d(2000, -200, 200) }), 2, true).ToBrep()));
            _doc.Objects.UnselectAll();
            _doc.Objects.Select(stiff2.Id);
            _doc.Objects.Select(slab.Id);
            // Cleared so that Single sees only the result of this press.
            results.Clear();
            Host.Press(_panel, "Define / Edit…");
            JsonNode proj = OnDisk();
            // The engine's own verdict for the saved slab element gives the text that the dialog's
            // live result must match.
            var (text, failed) = ScantlingPanel.EngineCheckOne(proj, El(proj, slab.Attributes.GetUserString(Tag)).AsObject());
            Assert.True(failed);
            // The part of the text after its last "   (" is cut from the expectation, so only the
            // verdict before it is compared.
            Assert.StartsWith("1 of 2 element(s) exceed  —  first: " + text[..text.LastIndexOf("   (")], results.Single());   // the name is given on save
        }

        [Fact]
        public void LinkAndUnlink_AnotherObject()
        {
            Open(Boat("Zephyr", Plate("Bottom")));
            // The plate is 1200 mm long, so its span is measured as 1.2 m.
            RhinoObject ro = Select(AddPlate(5800, 7000, 200));      // 1.2 m long where 1.0 m is stored
            var lines = new List<string>();
            OnDialog = d => { lines.AddRange(d.Children.OfType<CheckBox>().Select(c => c.Text)); Host.Press(d, "OK"); };
            // The second drop-down on the panel is the element list.
            _panel.Children.OfType<DropDown>().ElementAt(1).SelectedIndex = 0;      // the element drop-down: "Bottom"
            Host.Press(_panel, "Link");

            // The dialog shows one checkbox for each value that differs from the stored element.
            // Only the span differs here.
            Assert.Equal(new[] { "Long side l: 1 → 1.2 m" }, lines);
            Assert.Equal("Bottom", ro.Attributes.GetUserString(Tag));
            Assert.Equal(("✓", "1.2"), (Rows[0].Linked, Rows[0].Span));
            Assert.Equal(1.2, (double)El(OnDisk(), "Bottom")["span"]);

            // Unlinking removes the link user string and clears the grid's Linked mark.
            Host.Press(_panel, "Unlink");
            Assert.Null(ro.Attributes.GetUserString(Tag));
            Assert.Equal("", Rows[0].Linked);
        }

        // ---- More ▾ ----

        [Fact]
        public void More_RecheckFromModel_AppliesOnlyTheTickedChange()
        {
            Open(Boat("Zephyr", Plate("Bottom")));
            // The old object is linked. The new brep takes its attributes and therefore its link,
            // and the old object is then deleted.
            RhinoObject old = AddPlate(6000, 7000, 200, "Bottom");
            // The part is remodelled 1.5 m long and 0.1 m higher; the new object keeps the old one's attributes.
            var ro = _doc.Objects.Find(_doc.Objects.AddBrep(PlateBrep(5500, 7000, 300), old.Attributes));
            _doc.Objects.Delete(old.Id, true);
            Select(ro);
            var lines = new List<string>();
            OnDialog = d =>
            {
                var boxes = d.Children.OfType<CheckBox>().ToList();
                lines.AddRange(boxes.Select(c => c.Text));
                // Unticking z0 keeps the stored 0.2 m, while the span change is still applied.
                boxes.First(c => c.Text.StartsWith("z0")).Checked = false;
                Host.Press(d, "OK");
            };
            Menu("More ▾", "Re-check from model");

            // z0 changes from 200 to 300 mm and the length from 1000 to 1500 mm.
            Assert.Equal(new[] { "z0: 0.2 → 0.3 m", "Long side l: 1 → 1.5 m" }, lines);
            JsonNode el = El(OnDisk(), "Bottom");
            Assert.Equal((1.5, 0.2), ((double)el["span"], (double)el["z0"]));
        }

        [Fact]
        public void More_ClearObjectData_RemovesValuesAndLink_KeepsTheElement()
        {
            Open(Boat("Zephyr", Plate("Bottom")));
            RhinoObject ro = Select(AddPlate(6000, 7000, 200, "Bottom"));
            // Stored values are set by hand, as the panel would have written them.
            ro.Attributes.SetUserString("nscant_kind", "plate");
            ro.Attributes.SetUserString("nscant_span", "1");

            // The confirmation text is read from the console output.
            string said = Host.Printed(() => Menu("More ▾", "Clear object data"));
            Assert.Contains("Clear stored values on 1 object(s) AND unlink 1 from their element(s)?", said);
            Assert.Equal(new string[] { null, null, null },
                new[] { Tag, "nscant_kind", "nscant_span" }.Select(ro.Attributes.GetUserString));
            // The element itself stays in the grid.
            Assert.Equal(new[] { "Bottom" }, Rows.Select(r => r.Name));
        }

        [Fact]
        public void More_ApplyStandardThickness_AfterCalculate_NextStockSizeUp()
        {
            // req_t = T = 5.81 mm; the stock list 3, 4, 5, 6, 8 … gives 6 mm.
            Open(Boat("Zephyr", Plate("Bottom", 20), Plate("Blank")));
            // Turned on before Calculate. Dispose turns it off again.
            ScantlingSettings.AutoStandardThickness = true;          // Calculate fills blank thicknesses only
            Host.Press(_panel, "Calculate all");
            JsonNode saved = OnDisk();
            // Bottom keeps its 20 mm, while Blank gets 6 mm, the next stock size up from 5.81 mm.
            Assert.Equal((20.0, 6.0), ((double)El(saved, "Bottom")["actual_t"], (double)El(saved, "Blank")["actual_t"]));

            Menu("More ▾", "Apply standard thickness");                 // the menu overwrites
            // The menu replaces even the 20 mm with the stock size of 6 mm.
            Assert.Equal(6.0, (double)El(OnDisk(), "Bottom")["actual_t"]);
        }

        [Fact]
        public void More_Delete_RemovesTheElementAndUnlinksItsObject()
        {
            Open(Boat("Zephyr", Plate("Bottom"), Plate("Side")));
            RhinoObject ro = AddPlate(6000, 7000, 200, "Side");
            ro.Attributes.SetUserString("nscant_kind", "plate");
            // Row 1 is Side, because the rows follow the order of the elements in the file.
            _panel.Children.OfType<GridView>().First().SelectedRow = 1;     // the user clicks the Side row
            Menu("More ▾", "Delete element");

            Assert.Equal(new[] { "Bottom" }, OnDisk()["elements"].AsArray().Select(e => (string)e["name"]));
            Assert.Equal(new[] { "Bottom" }, Rows.Select(r => r.Name));
            // Both the link and the stored kind are removed from the object.
            Assert.Equal((null, null), (ro.Attributes.GetUserString(Tag), ro.Attributes.GetUserString("nscant_kind")));
        }

        // ---- Tools ▾ ----

        [Fact]
        public void Tools_PullGeometry_ReadsEveryLinkedObject()
        {
            Open(Boat("Zephyr", Plate("Bottom")));
            // The linked plate is 1500 mm long, while the element stores a span of 1.0 m.
            AddPlate(5500, 7000, 200, "Bottom");
            Assert.Contains("Pulled geometry for 1 linked element(s).", Host.Printed(() => Menu("Tools ▾", "Pull geometry (all)")));
            // The pulled span shows in the grid, and Saved then shows that it reaches the file.
            Assert.Equal("1.5", Rows[0].Span);
            Assert.Equal(1.5, (double)El(Saved(), "Bottom")["span"]);
        }

        [Fact]
        public void Tools_PressureDot_AtATypedPoint()
        {
            Open(Boat("Zephyr"));
            // The point, followed by an empty entry, is queued before the menu item that prompts
            // for it.
            RhinoApp.SendKeystrokes("7000,0,200", true);        // x/L 0.7, 0.2 m up: bottom
            RhinoApp.SendKeystrokes("", true);
            Menu("Tools ▾", "Pressure → dot");

            // Exactly one text dot must exist in the document.
            TextDot dot = _doc.Objects.Select(o => o.Geometry).OfType<TextDot>().Single();
            Assert.Equal($"p = {F(P, "0.0")} kN/m² (bottom)", dot.Text);
            // The dot sits at the typed point itself.
            Assert.Equal(new Point3d(7000, 0, 200), dot.Point);
        }

        [Fact]
        public void Tools_VesselAxis_SetsOriginAndBaseline()
        {
            Open(Boat("Zephyr"));
            // A line from x 1000 to 11000 mm at z 700 mm.
            Select(_doc.Objects.Find(_doc.Objects.AddCurve(new LineCurve(new Point3d(1000, 0, 700), new Point3d(11000, 0, 700)))));
            Menu("Tools ▾", "Vessel axis");

            JsonNode v = OnDisk()["vessel"];
            // the line lies on the waterline, 0.7 m up the model; the baseline is T = 0.5 m below it
            Assert.Equal((1.0, 0.2), ((double)v["origin_x_m"], (double)v["baseline_z_m"]));
        }

        [Fact]
        public void Tools_MultihullProfiles_SampledFromACurve()
        {
            JsonObject boat = Boat("Cat");
            // Marks the vessel as a catamaran before the project is opened.
            boat["vessel"]["hull_type"] = "catamaran";
            Open(boat);
            // a straight sheer from x 0, z 0.8 m to x 10 m, z 1.3 m
            Select(_doc.Objects.Find(_doc.Objects.AddCurve(new LineCurve(new Point3d(0, 0, 800), new Point3d(10000, 0, 1300)))));
            // All three items sample the same selected curve, each into its own profile.
            foreach (string item in new[] { "Wet deck profile…", "Keel / canoe body profile…", "Deck at side profile…" })
                Menu("Tools ▾", item);

            foreach (string key in new[] { "wetdeck", "keel", "deck_at_side" })
            {
                var pts = OnDisk()["profiles_2d"][key]["points"].AsArray().Select(p => ((double)p["x"], (double)p["z"])).ToList();
                // The end points (0, 800) and (10000, 1300) mm come back in metres.
                Assert.Equal(((0.0, 0.8), (10.0, 1.3)), (pts[0], pts[^1]));
                // Every sample lies on the line, whose slope is (1.3 − 0.8) / 10 = 0.05, to four
                // decimal places.
                Assert.All(pts, p => Assert.Equal(0.8 + 0.05 * p.Item1, p.Item2, 4));
            }
        }

        [Fact]
        public void Tools_RefreshFromModel_ReadsTheSelectedObject()
        {
            Open(Boat("Zephyr", Plate("Bottom")));
            Select(AddPlate(6000, 7000, 200, "Bottom"));
            Menu("Tools ▾", "Refresh from model");
            // The status label reports the link, the element's kind and area, and the measured
            // position.
            Assert.Contains("Linked to 'Bottom'  [plate / bottom]   x/L 0.7, z0 0.2  (press Calculate)",
                            _panel.Children.OfType<Label>().Select(l => l.Text));
        }
    }
}
