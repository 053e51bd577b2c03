/*
 * Drives the panel's Glazing and Rigging tabs and its Tools menu as a user would, then checks the
 * project file and the model. Each test writes its own project JSON, opens it in a new model, adds
 * geometry, sets the static action for the dialog it expects and presses buttons. The static
 * constructor hooks every dialog of the five types, so on Shown the current action runs; each test
 * clears its action in finally. Results come from the re-read file, objects on named layers, the
 * user strings that link objects to windows or elements, and the lines of the last drawn view
 * frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Eto.Forms;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CyroNia.Tests
{
    /// <summary>The Glazing and Rigging tabs, the glazing schedule and drawing, and the profile preview.</summary>
    public class GlazingRigTests
    {
        // What the user does in each dialog as it comes up; null when the test is not waiting for one.
        static Action<GlazingDialog> OnGlazing;
        static Action<GlazingTableDialog> OnTable;
        static Action<RigDialog> OnRig;
        static Action<ElementDialog> OnElement;
        static Action<ProfileDialog> OnProfile;
        const string Key = "scantling_element";   // the user string that links an object to its window or element

        static GlazingRigTests()
        {
            // Eto applies a style with no name to every dialog of that type as it is made. The
            // handler reads the static action when the dialog is shown, not when it is hooked.
            Eto.Style.Add<GlazingDialog>(null, d => d.Shown += (s, e) => OnGlazing?.Invoke(d));
            Eto.Style.Add<GlazingTableDialog>(null, d => d.Shown += (s, e) => OnTable?.Invoke(d));
            Eto.Style.Add<RigDialog>(null, d => d.Shown += (s, e) => OnRig?.Invoke(d));
            Eto.Style.Add<ElementDialog>(null, d => d.Shown += (s, e) => OnElement?.Invoke(d));
            Eto.Style.Add<ProfileDialog>(null, d => d.Shown += (s, e) => OnProfile?.Invoke(d));
        }

        // ---- playing the user ----

        static void Enter(CalcBox box, string text) { box.Text = text; box.Commit(); }

        /// <summary>
        /// Each test gets its own file, so a save in one never shows in another.
        /// </summary>
        static string WriteProject(string json)
        {
            string path = Path.Combine(Path.GetTempPath(), "cytc-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            return path;
        }

        /// <summary>A new model, the panel registered and made, and the project file opened through Database….</summary>
        static ScantlingPanel OpenPanel(string path)
        {
            // The model is made before the project is opened, so geometry added afterwards goes
            // into RhinoDoc.ActiveDoc.
            Host.NewDoc();
            Host.RegisterPanel();
            return Host.Open(path);
        }

        static void Tab(ScantlingPanel p, string text)
        {
            var tabs = p.Children.OfType<TabControl>().First();
            // A tab is picked by its caption; First throws if no page has that text.
            tabs.SelectedIndex = tabs.Pages.IndexOf(tabs.Pages.First(t => t.Text == text));
        }

        /// <summary>
        /// Tools items sit in the drop-down behind the "Tools ▾" button.
        /// </summary>
        static void Tools(ScantlingPanel p, string item) => Host.Menu(p, "Tools ▾", item);

        /// <summary>
        /// Read afresh on every call, so it sees the latest save.
        /// </summary>
        static JsonNode Saved(string path) => JsonNode.Parse(File.ReadAllText(path));

        /// <summary>A flat rectangular pane from corner <paramref name="o"/> along u and v (model mm).</summary>
        static Guid Pane(RhinoDoc doc, Point3d o, Vector3d u, Vector3d v) =>
            doc.Objects.AddBrep(Brep.CreatePlanarBreps(new Curve[] { new PolylineCurve(new[] { o, o + u, o + u + v, o + v, o }) }, 0.001)[0]);

        /// <summary>
        /// Null when the object carries no link.
        /// </summary>
        static string Link(RhinoDoc doc, Guid id) => doc.Objects.Find(id).Attributes.GetUserString(Key);

        static void Select(RhinoDoc doc, params Guid[] ids)
        {
            // Clearing first leaves only the listed objects selected, whatever an earlier step
            // selected.
            doc.Objects.UnselectAll();
            foreach (Guid id in ids) doc.Objects.Select(id);
        }

        static IEnumerable<RhinoObject> OnLayer(RhinoDoc doc, string path)
        {
            // -1 is returned when no layer has that full path, and the assert then names the
            // missing layer.
            int i = doc.Layers.FindByFullPath(path, -1);
            Assert.True(i >= 0, "no layer " + path);
            // Matched by layer index only, so objects on sublayers are not included.
            return doc.Objects.Where(o => o.Attributes.LayerIndex == i);
        }

        /// <summary>
        /// A motor boat with B 3.5 m, so its starboard side lies at y = 1750 mm, and an empty
        /// glazing list.
        /// </summary>
        const string Motor = """
            { "ruleset": "ISO 12215", "ship_type": "motor", "iso_design_category": "B",
              "vessel": { "name": "Tender 10", "L": 10, "B": 3.5, "T": 0.6, "D": 1.6, "hull_type": "monohull" },
              "elements": [], "glazing": [] }
            """;

        // ---- job 12 ----

        [Fact]
        public void GlazingTab_DefineOneThenThree_EachWindowSavedOnceUnderItsOwnNameAndLink()
        {
            string path = WriteProject(Motor);
            ScantlingPanel p = OpenPanel(path);
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Each pane spans 700 mm along x and 400 mm up: upright in the side plane y = 1750.
            var u = new Vector3d(700, 0, 0);
            var v = new Vector3d(0, 0, 400);
            // three panes on the starboard side, added forward first so the selection is not aft → forward
            Guid fwd = Pane(doc, new Point3d(6000, 1750, 700), u, v);
            Guid mid = Pane(doc, new Point3d(3000, 1750, 700), u, v);
            // The aft pane is narrower, 500 mm, and higher, so its own size can be told apart in
            // its saved entry.
            Guid aft = Pane(doc, new Point3d(1000, 1750, 1300), new Vector3d(500, 0, 0), v);
            Tab(p, "Glazing");
            try
            {
                // one window: laminated of three plies, held on three sides
                OnGlazing = d =>
                {
                    // Enter commits the typed text, so the box takes the value before OK is
                    // pressed.
                    Enter(Host.After<CalcBox>(d, "Sides held (2/3/4):"), "3");
                    d.Children.OfType<RadioButton>().First(r => r.Text.StartsWith("Laminated")).Checked = true;
                    Enter(Host.After<CalcBox>(d, "Glass plies:"), "3");
                    Host.Press(d, "OK (save)");
                };
                Select(doc, fwd);
                // With only fwd selected the dialog defines one new window.
                Host.Press(p, "Define / Edit…");
                // re-opened and confirmed unchanged, it keeps what was saved
                OnGlazing = d => Host.Press(d, "OK (save)");
                Host.Press(p, "Define / Edit…");
                // a_mm and b_mm come from the pane's sides: 700 along x and 400 up.
                JsonNode one = Saved(path)["glazing"][0];
                Assert.Equal("Window 1", (string)one["name"]);
                Assert.Equal(3, (int)one["held_sides"]);
                Assert.Equal(3, (int)one["plies"]);
                Assert.Equal(700.0, (double)one["a_mm"]);
                Assert.Equal(400.0, (double)one["b_mm"]);

                // three at once: the linked one and two new ones
                Select(doc, fwd, mid, aft);
                Host.Press(p, "Define / Edit…");
            }
            finally { OnGlazing = null; }

            JsonArray glz = Saved(path)["glazing"].AsArray();
            Assert.Equal(3, glz.Count);
            // Three distinct names, and each object's link names exactly one entry, so no window
            // was saved twice.
            Assert.Equal(3, glz.Select(g => (string)g["name"]).Distinct().Count());
            foreach (Guid id in new[] { fwd, mid, aft })
                Assert.Single(glz, g => (string)g["name"] == Link(doc, id));
            // The linked pane keeps its name. Saving three at once left its held_sides at 3, while
            // aft got its own 500 mm a_mm.
            Assert.Equal("Window 1", Link(doc, fwd));
            JsonNode aftG = glz.Single(g => (string)g["name"] == Link(doc, aft));
            Assert.Equal(500.0, (double)aftG["a_mm"]);
            Assert.Equal(3, (int)glz.Single(g => (string)g["name"] == "Window 1")["held_sides"]);

            // Calculate all: each window's row carries the ISO 12216 check of the saved window
            Host.Press(p, "Calculate all");
            var rows = p.Children.OfType<GridView>().Select(g => g.DataStore).OfType<IEnumerable<GlzRow>>().First().ToList();
            // The rows are compared with IsoGlazing.Check run on the project as read back from the
            // file, so the grid must show what was saved.
            Project saved = ProjectJson.FromJson(File.ReadAllText(path));
            Assert.Equal(3, rows.Count);
            foreach (Glazing g in saved.Glazings)
            {
                CheckResult r = IsoGlazing.Check(saved, g)[0];
                GlzRow row = rows.Single(x => x.Name == g.Name);
                Assert.Equal(r.Required.ToString("0.00"), row.Required);
                // A null pressure formats to null and must then be null in the row as well.
                Assert.Equal(r.Pressure?.ToString("0.#"), row.Pressure);
                // Every window has a linked object here, so each row shows ✓.
                Assert.Equal("✓", row.Linked);
            }

            // three at once again: monolithic chosen for the laminated three, and 4 typed over the "(varies)" that hides the first window's 4
            OnGlazing = d =>
            {
                CalcBox held = Host.After<CalcBox>(d, "Sides held (2/3/4):");
                // The three windows do not share one held-sides value, so the box shows it varies.
                Assert.True(held.IsVaries);
                Enter(held, "4");
                d.Children.OfType<RadioButton>().First(r => r.Text == "Monolithic").Checked = true;
                Host.Press(d, "OK (save)");
            };
            try { Host.Press(p, "Define / Edit…"); }
            finally { OnGlazing = null; }
            // All three come back monolithic and held on four sides.
            Assert.All(Saved(path)["glazing"].AsArray(), g => Assert.Equal(("monolithic", 4), ((string)g["construction"], (int)g["held_sides"])));
        }

        // ---- job 13 ----

        [Fact]
        public void GlazingSchedule_ListsEveryWindow_CopiesTsv_InsertsTable()
        {
            // Two windows: a PMMA saloon side with an outer size, and a laminated glass hatch of
            // two plies.
            string path = WriteProject("""
                { "ruleset": "ISO 12215", "ship_type": "motor", "iso_design_category": "B",
                  "vessel": { "name": "Tender 10", "L": 10, "T": 0.6, "D": 1.6 },
                  "glazing": [
                    { "name": "Saloon side", "area": "area_1", "material": "PMMA", "b_mm": 400, "a_mm": 700,
                      "outer_b_mm": 440, "outer_a_mm": 740, "held_sides": 4, "t_mm": 15, "colour": "Gray", "build_up": "15" },
                    { "name": "Fore hatch", "area": "area_2a", "material": "LG", "b_mm": 500, "a_mm": 500,
                      "construction": "laminated", "plies": 2, "held_sides": 4, "build_up": "6+1.52+6" } ] }
                """);
            ScantlingPanel p = OpenPanel(path);
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Filled inside the dialog action and checked after the menu call returns.
            List<GlazingTableDialog.ScheduleRow> lines = null;
            OnTable = d =>
            {
                lines = d.Children.OfType<GridView>().First().DataStore.Cast<GlazingTableDialog.ScheduleRow>().ToList();
                Host.Press(d, "Copy (TSV)");
                // The point typed before the press answers the insertion prompt, so the table is
                // placed at the origin.
                RhinoApp.SendKeystrokes("0,0,0", true);
                Host.Press(d, "Insert into document…");
            };
            try { Tools(p, "Glazing schedule…"); }
            finally { OnTable = null; }

            Assert.Equal(2, lines.Count);
            // PMMA 400 x 700 in Area I (70 kPa), simply supported: a/b 1.75 → k_r 0.557, k_f 0.099,
            // Ψ = 1.102 − 0.0004·400 = 0.942, σa = 110/3.5 MPa, E = 3000 MPa:
            // t_r = 400·√(0.557·0.942·70 000/31.43e6) = 13.674; t_f = 0.45·(13.674 + 400·∛(0.099·0.942·70 000/6e7)) = 14.746
            GlazingTableDialog.ScheduleRow saloon = lines[0];
            Assert.Equal(("1", "Saloon side", "440x740", "400x700", "I", "70"),
                (saloon.No, saloon.Name, saloon.Dims, saloon.Opening, saloon.Area, saloon.Pressure));
            // t_f 14.746 rounds to "14.75"; TLam is "-" for a monolithic pane.
            Assert.Equal("14.75", saloon.TMono);
            Assert.Equal("-", saloon.TLam);
            // the laminated hatch: Area II a is 28 kPa; two plies need 1.2 × t_eq in glass
            GlazingTableDialog.ScheduleRow hatch = lines[1];
            Assert.Equal("28", hatch.Pressure);
            // The hatch is compared with the engine's own t_eq for the saved window, not with hand
            // values.
            Project m = ProjectJson.FromJson(File.ReadAllText(path));
            CheckResult hr = IsoGlazing.Check(m, m.Glazings[1])[0];
            double teq = (double)hr.Detail["t_eq (monolithic) [mm]"];
            Assert.Equal(teq.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), hatch.TMono);
            // TLam is read back with the invariant culture and must equal 1.2 · t_eq to two
            // decimals.
            Assert.Equal(Math.Round(1.2 * teq, 2), double.Parse(hatch.TLam, System.Globalization.CultureInfo.InvariantCulture), 2);

            // the clipboard holds the header and one tab-separated line per window
            string[] tsv = new Clipboard().Text.TrimEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            Assert.Equal(3, tsv.Length);
            // Twelve header columns, and the saloon line is its cells joined by tabs.
            Assert.Equal(12, tsv[0].Split('\t').Length);
            Assert.Equal(string.Join("\t", saloon.Cells), tsv[1]);

            // the document has the table: 13 column rules, 4 row rules and every cell's text
            var table = OnLayer(doc, "Valvivel::Glazing schedule").ToList();
            // 12 columns need 13 vertical rules; a header plus two rows need 4 horizontal ones: 17
            // curves in all.
            Assert.Equal(17, table.Count(o => o.Geometry is Curve));
            var texts = table.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText).ToList();
            Assert.Contains("Saloon side", texts);
            Assert.Contains("Fore hatch", texts);
            Assert.Contains("14.75", texts);
            Assert.Contains("6+1.52+6", texts);
        }

        // ---- job 14 ----

        [Fact]
        public void GlazingDrawing_PutsLayersOutlinesAndScheduleInTheDocument()
        {
            // Three windows, one for each view the drawing makes: a side light, a deck hatch and a
            // windscreen.
            string path = WriteProject("""
                { "ruleset": "ISO 12215", "ship_type": "motor", "iso_design_category": "B",
                  "vessel": { "name": "Tender 10", "L": 10, "T": 0.6, "D": 1.6 },
                  "glazing": [
                    { "name": "Side light", "area": "area_1", "material": "PMMA", "b_mm": 400, "a_mm": 700 },
                    { "name": "Deck hatch", "area": "area_2a", "material": "PC", "b_mm": 500, "a_mm": 500 },
                    { "name": "Windscreen", "area": "area_3", "material": "PC", "b_mm": 300, "a_mm": 600 } ] }
                """);
            ScantlingPanel p = OpenPanel(path);
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Upright in the side plane y = 1750, 700 × 400.
            Guid side = Pane(doc, new Point3d(3000, 1750, 700), new Vector3d(700, 0, 0), new Vector3d(0, 0, 400));
            // Flat at z 1600, 500 × 500.
            Guid hatch = Pane(doc, new Point3d(6000, -250, 1600), new Vector3d(500, 0, 0), new Vector3d(0, 500, 0));
            // a 10 mm solid pane facing forward
            Guid screen = doc.Objects.AddBrep(Extrusion.Create(new PolylineCurve(new[] { new Point3d(7000, -300, 1700),
                new Point3d(7000, 300, 1700), new Point3d(7000, 300, 2000), new Point3d(7000, -300, 2000), new Point3d(7000, -300, 1700) }), 10, true).ToBrep());
            // The name in the link is what ties each object to its window in the drawing.
            doc.Objects.Find(side).Attributes.SetUserString(Key, "Side light");
            doc.Objects.Find(hatch).Attributes.SetUserString(Key, "Deck hatch");
            doc.Objects.Find(screen).Attributes.SetUserString(Key, "Windscreen");
            // the backdrop picked: an open deck sheet facing up
            Guid deck = Pane(doc, new Point3d(0, -1750, 1500), new Vector3d(10000, 0, 0), new Vector3d(0, 3500, 0));
            // Only the deck is selected, and it becomes the backdrop.
            doc.Objects.UnselectAll();
            doc.Objects.Select(deck);

            RhinoApp.SendKeystrokes("0,-5000,0", true);      // top-left corner of the plan
            string said = Host.Printed(() => Tools(p, "Generate 2-D glazing drawing…"));

            Assert.Contains("Window plan drawn — 3 window(s) in 3 view(s)", said);
            // the panes keep their size in the views they face: 2·(700 + 400) + 4·500, and both faces of the
            // solid pane, 2·2·(600 + 300), of outline
            var wins = OnLayer(doc, "Valvivel::Glazing plan::Windows").Select(o => o.Geometry).OfType<Curve>().ToList();
            // 2 · 1100 + 4 · 500 + 4 · 900 = 2200 + 2000 + 3600 = 7800 mm.
            Assert.Equal(7800, wins.Sum(c => c.GetLength()), 6);
            // the deck sheet: edge-on in the side view (2·10000) and the forward view (2·3500), whole in the plan it faces
            Assert.Equal(2 * 10000 + 2 * 3500 + 2 * (10000 + 3500),
                OnLayer(doc, "Valvivel::Glazing plan::Background").Select(o => o.Geometry).OfType<Curve>().Sum(c => c.GetLength()), 6);
            Assert.Equal(2, OnLayer(doc, "Valvivel::Glazing plan::Waterline").Count());   // the side and forward views, not the plan
            Assert.Single(OnLayer(doc, "Valvivel::Glazing plan::Sheet"));
            var notes = OnLayer(doc, "Valvivel::Glazing plan::Annotation").Select(o => o.Geometry)
                .OfType<TextEntity>().Select(t => t.PlainText).ToList();
            // View titles, the vessel's name in capitals and the window numbers 1 to 3 are all
            // text on the annotation layer.
            foreach (string s in new[] { "Side light", "Deck hatch", "Windscreen", "WINDOW PLAN", "TENDER 10", "STARBOARD SIDE", "FORWARD VIEW", "DECK PLAN", "1", "2", "3" })
                Assert.Contains(s, notes);
        }

        // ---- job 15 ----

        [Fact]
        public void RiggingTab_EditPreviewEditOnModelApplyFromModel()
        {
            // A sailing yacht with an empty rig object for the dialog to fill.
            string path = WriteProject("""
                { "ruleset": "ISO 12215", "ship_type": "sailing", "iso_design_category": "A",
                  "vessel": { "name": "Sloop 12", "L": 12, "T": 2.0, "D": 1.8 }, "rig": {} }
                """);
            ScantlingPanel p = OpenPanel(path);
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            Tab(p, "Rigging");

            // Keys are the dialog's labels; the values are typed in metres.
            var dims = new Dictionary<string, string>
            {
                ["I  hounds height [m]"] = "10", ["J  foretriangle base [m]"] = "3.5", ["P  mainsail hoist [m]"] = "11",
                ["E  mainsail foot [m]"] = "4", ["H_BI  deck at mast [m]"] = "1", ["B_AS  boom above H_BI [m]"] = "1.2",
                ["L_BS  backstay foot [m]"] = "4.5",
            };
            OnRig = d =>
            {
                // Each text box is found by the label in front of it.
                foreach (var kv in dims) Host.After<TextBox>(d, kv.Key).Text = kv.Value;
                Host.Press(d, "Save");
            };
            try { Host.Press(p, "Enter / edit rig…"); }
            finally { OnRig = null; }
            JsonNode rig = Saved(path)["rig"];
            // B_CP was not entered and is saved as 0.
            Assert.Equal((10.0, 3.5, 11.0, 4.0, 1.0, 1.2, 4.5, 0.0),
                ((double)rig["I_m"], (double)rig["J_m"], (double)rig["P_m"], (double)rig["E_m"],
                 (double)rig["H_BI_m"], (double)rig["B_AS_m"], (double)rig["L_BS_m"], (double)rig["B_CP_m"]));

            // Preview: mast base typed at (2000, 0, 800) mm. Mast, boom, leech, forestay, backstay and the
            // H_BI drop; no chainplate beam, so no shrouds.
            RhinoApp.SendKeystrokes("2000,0,800", true);
            string said = Host.Printed(() => Host.Press(p, "Preview rigging"));
            // Six lines with no shrouds, as B_CP is 0.
            Assert.Contains("rig preview on — 6 line(s)", said);
            Assert.Contains("B_CP not set — no shrouds.", said);
            var lines = doc.Views.LastFrame.Lines;
            // A line counts only if it is drawn from a to b in that order, within 1e-6 mm at each
            // end.
            bool Drawn(Point3d a, Point3d b) => lines.Any(l => l.From.DistanceTo(a) < 1e-6 && l.To.DistanceTo(b) < 1e-6);
            Assert.True(Drawn(new Point3d(2000, 0, 10800), new Point3d(5500, 0, 800)));    // forestay: hounds I above, J forward
            // The mast top is base 800 + B_AS 1200 + P 11 000 = 13 000 mm. The boom, at 800 + 1200
            // = 2000 mm, runs from x 2000 aft by E 4000 to −2000.
            Assert.True(Drawn(new Point3d(2000, 0, 800), new Point3d(2000, 0, 13000)));    // mast to B_AS + P
            Assert.True(Drawn(new Point3d(2000, 0, 2000), new Point3d(-2000, 0, 2000)));   // boom, E aft
            // The typed base height of 800 mm is kept in the project as 0.8 m.
            Assert.Equal(0.8, (double)Saved(path)["rig"]["view_mast_z_m"], 9);

            // Edit on model: one node per rig point; drag the forestay foot 0.5 m forward and the hounds 0.5 m up
            Host.Press(p, "Edit on model");
            // ToDictionary throws on a repeated name, so each rig point has exactly one node.
            var nodes = doc.Objects.Where(o => o.Attributes.GetUserString(RigEdit.NodeKey) != null)
                .ToDictionary(o => o.Attributes.GetUserString(RigEdit.NodeKey));
            Assert.Equal(new[] { "backstayfoot", "base", "boomend", "forestayfoot", "hounds", "sailhead" }, nodes.Keys.Order());
            Assert.Equal(10800, ((Point)nodes["hounds"].Geometry).Location.Z, 6);
            doc.Objects.Replace(nodes["forestayfoot"].Id, new Point3d(6000, 0, 800));
            doc.Objects.Replace(nodes["hounds"].Id, new Point3d(2000, 0, 11300));
            Host.Press(p, "Apply from model");

            rig = Saved(path)["rig"];
            Assert.Equal(4.0, (double)rig["J_m"], 4);
            Assert.Equal(10.5, (double)rig["I_m"], 4);
            // P and E, whose nodes were not moved, come back as typed; beta_m_deg reads 0 after
            // the hounds moved only upward.
            Assert.Equal(11.0, (double)rig["P_m"], 4);
            Assert.Equal(4.0, (double)rig["E_m"], 4);
            Assert.Equal(0.0, (double)rig["beta_m_deg"], 4);
            // Turns the preview off at the end.
            Host.Press(p, "Hide rig preview");
        }

        // ---- job 16 ----

        [Fact]
        public void PreviewProfiles_GhostPerLinkedMember_NewProfileAddedToProfiles()
        {
            // S1 and S3 share the flat bar and S2 has the tee; S3 gets no object, so it gives no
            // ghost.
            string path = WriteProject("""
                { "ruleset": "ISO 12215", "ship_type": "motor", "iso_design_category": "B",
                  "vessel": { "name": "Tender 10", "L": 10, "T": 0.6, "D": 1.6 },
                  "profiles": [ { "name": "FB100x8", "type": "flatbar", "hw": 100, "tw": 8 },
                                { "name": "T150x10+80x12", "type": "tee", "hw": 150, "tw": 10, "bf": 80, "tf": 12 } ],
                  "elements": [
                    { "name": "S1", "kind": "stiffener", "area": "bottom", "profile": "FB100x8", "spacing": 0.5, "span": 1 },
                    { "name": "S2", "kind": "stiffener", "area": "bottom", "profile": "T150x10+80x12", "spacing": 0.5, "span": 1 },
                    { "name": "S3", "kind": "stiffener", "area": "bottom", "profile": "FB100x8", "spacing": 0.5, "span": 1 } ] }
                """);
            ScantlingPanel p = OpenPanel(path);
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            Guid s1 = doc.Objects.AddCurve(new LineCurve(new Point3d(0, 0, 0), new Point3d(1000, 0, 0)));
            Guid s2 = doc.Objects.AddCurve(new LineCurve(new Point3d(0, 500, 0), new Point3d(1000, 500, 0)));
            doc.Objects.Find(s1).Attributes.SetUserString(Key, "S1");
            doc.Objects.Find(s2).Attributes.SetUserString(Key, "S2");   // S3 has no object

            // Ghost lines are told apart from the other drawn lines by this colour alone.
            var blue = System.Drawing.Color.FromArgb(60, 120, 200);
            List<(Point3d From, Point3d To)> Ghosts()
            {
                // A redraw first, so the last frame holds the current ghosts.
                doc.Views.Redraw();
                return doc.Views.LastFrame.Lines.Where(l => l.Color.ToArgb() == blue.ToArgb()).Select(l => (l.From, l.To)).ToList();
            }
            // The two members lie 500 mm apart in y, so a 100 mm band around each picks only its
            // own ghost.
            double Top(List<(Point3d From, Point3d To)> g, double y) =>
                g.Where(l => Math.Abs(l.From.Y - y) < 100).Max(l => Math.Max(l.From.Z, l.To.Z));

            p.Children.OfType<CheckBox>().First(c => c.Text == "Preview profiles").Checked = true;
            var ghosts = Ghosts();
            // a straight member is three section rings and their edges: 3·4 + 2·4 lines for the flat bar,
            // 3·8 + 2·8 for the tee
            Assert.Equal(20 + 40, ghosts.Count);
            Assert.Equal(100, Top(ghosts, 0), 6);          // hw of FB100x8
            Assert.Equal(162, Top(ghosts, 500), 6);        // hw + tf of the tee

            // New profile from the element dialog of S1: FB120x10, added to the project and assigned
            OnElement = d => { Host.Press(d, "New…"); Host.Press(d, "OK (save)"); };
            OnProfile = d =>
            {
                // A 120 × 10 mm web, which gives the name FB120x10.
                Enter(Host.After<CalcBox>(d, "Web height hw [mm]:"), "120");
                Enter(Host.After<CalcBox>(d, "Web thickness tw [mm]:"), "10");
                Host.Press(d, "Add profile");
            };
            try
            {
                // Only S1's line is selected, so the element dialog edits S1.
                Select(doc, s1);
                Host.Press(p, "Define / Edit…");
            }
            finally { OnElement = null; OnProfile = null; }

            JsonNode saved = Saved(path);
            JsonNode fb = saved["profiles"].AsArray().Single(n => (string)n["name"] == "FB120x10");
            Assert.Equal(("flatbar", 120.0, 10.0), ((string)fb["type"], (double)fb["hw"], (double)fb["tw"]));
            // The new profile joins the two already in the project.
            Assert.Equal(3, saved["profiles"].AsArray().Count);
            // elements[0] is S1, now carrying the new profile.
            Assert.Equal("FB120x10", (string)saved["elements"][0]["profile"]);
            Assert.Equal(120, Top(Ghosts(), 0), 6);        // the ghost follows the new profile
            // Turning the check box off clears the preview.
            p.Children.OfType<CheckBox>().First(c => c.Text == "Preview profiles").Checked = false;
        }
    }
}
