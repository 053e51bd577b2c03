using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Eto.Forms;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;
using EvvoVo.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CyroNia
{
    public partial class ScantlingPanel : Panel
    {
        // ---- shared state: the vessel datum (metres) set on project load ----
        internal static double OriginX { get; set; }
        internal static double BaselineZ { get; set; }
        internal static double DraughtM { get; set; }

        // hull types that count as multihulls (the same list as the element dialog's wet-deck areas)
        private static readonly string[] _MULTIHULLS = { "twin_hull", "catamaran", "wave_piercer", "swath" };
        private static readonly string[] MultiHullTypes = _MULTIHULLS;

        // element key ↔ UserText suffix (nscant_<ut>) ↔ numeric: the values an object carries for its element
        private static readonly (string json, string ut, bool num)[] _NSCANT =
        {
            ("kind", "kind", false), ("area", "area", false), ("material", "material", false), ("profile", "profile", false),
            ("xL", "xL", true), ("z0", "z0", true), ("beta_x_deg", "beta_x_deg", true), ("spacing", "spacing", true),
            ("span", "span", true), ("S", "S", true), ("b", "b", true), ("m", "m", true), ("curvature_h", "curvature_h", true),
            ("actual_t", "actual_t", true), ("actual_Z", "actual_Z", true), ("web_hw_mm", "web_hw_mm", true),
            ("web_tw_mm", "web_tw_mm", true), ("face_bf_mm", "face_bf_mm", true), ("face_tf_mm", "face_tf_mm", true),
            ("plate_tp_mm", "plate_tp_mm", true),
        };

        // trace file, written only with NSCANT_TRACE=1
        internal static readonly string LogPath = Path.Combine(Path.GetTempPath(), "CyroNia.log");

        private const string ScoreSinceKey = "score_since";

        // ---- JSON helpers ----
        internal static string Str(JsonNode n) =>
            n is JsonValue v && v.TryGetValue(out string s) ? (s ?? "") : (n?.ToString() ?? "");

        // Any number (int- or double-typed, or a number written as text), else the default.
        internal static double GetD(JsonNode n, double d) =>
            n is JsonValue && double.TryParse(n.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : d;

        /// <summary>
        /// Only a JSON boolean counts; the text "true" gives the default.
        /// </summary>
        internal static bool GetB(JsonNode n, bool d) => n is JsonValue v && v.TryGetValue(out bool b) ? b : d;

        // grid text of a number, "" when there is none
        internal static string Num(JsonNode n)
        {
            double v = GetD(n, double.NaN);
            // Up to three decimals. For example, 0.12345 gives "0.123" and 2 gives "2".
            return double.IsNaN(v) ? "" : v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // ---- preferences (per user, kept with the plug-in's settings) ----
        internal static string Pref(string key, string def) => CyroNiaPlugin.Instance?.Settings.GetString(key, def) ?? def;

        internal static void SetPref(string key, string value) => CyroNiaPlugin.Instance?.Settings.SetString(key, value ?? "");

        /// <summary>
        /// The id is −1 when none is stored or it does not parse.
        /// </summary>
        private (string path, long id) LoadLastDbPath() =>
            (Pref(LastDbKey, ""), long.TryParse(Pref(LastDbIdKey, ""), out long id) ? id : -1);

        private string LoadLastProjectPath() => Pref(LastProjectKey, "");

        private void SaveLastProjectPath(string path) => SetPref(LastProjectKey, path);

        private void SaveLastDbPath(string path, long id)
        {
            SetPref(LastDbKey, path);
            SetPref(LastDbIdKey, id.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The width is 0 when none is stored or it does not parse.
        /// </summary>
        internal static double FlangePrefMm() =>
            double.TryParse(Pref(GlzFlangeKey, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double mm) ? mm : 0;

        internal static bool FlangeOnPref() => Pref(GlzFlangeOnKey, "0") == "1";

        internal static void SaveFlangePref(double mm, bool on)
        {
            SetPref(GlzFlangeKey, mm.ToString(CultureInfo.InvariantCulture));
            SetPref(GlzFlangeOnKey, on ? "1" : "0");
        }

        // ---- the element grid ----
        private void Col(string head, string prop, bool editable) =>
            _grid.Columns.Add(new GridColumn { HeaderText = head, Editable = editable, DataCell = new TextBoxCell(prop) });

        private void RefreshGrid()
        {
            string f = (_filter?.Text ?? "").Trim();
            // The filter matches name, kind and area joined by spaces, case-insensitively, so a
            // term can span fields, such as "plate bottom".
            _view = f.Length == 0
                ? _rows.ToList()
                : _rows.Where(r => (r.Name + " " + r.Kind + " " + r.Area)
                      .IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Setting DataStore can raise a selection change; the flag makes OnGridSelect ignore
            // it.
            _suspendGrid = true;
            try { if (_grid != null) _grid.DataStore = _view; }
            finally { _suspendGrid = false; }
        }

        /// <summary>A row clicked in either grid: show it in the drop-down and, when asked, select its object.</summary>
        private void OnGridSelect()
        {
            if (_suspendGrid) return;
            bool glz = GlazingTab;
            // The grid shows the filtered view, so the index is checked against the view, not
            // _rows.
            int i = (glz ? _glzGrid : _grid)?.SelectedRow ?? -1;
            string name = glz ? (i >= 0 && i < _glzView.Count ? _glzView[i].Name : null)
                              : (i >= 0 && i < _view.Count ? _view[i].Name : null);
            if (name == null) return;
            SelectDrop(name);
            if ((glz ? _glzAutoSelectChk : _autoSelectChk)?.Checked != true) return;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            RhinoObject ro = FindLinked(doc, name);
            if (ro == null) return;
            doc.Objects.UnselectAll();
            doc.Objects.Select(ro.Id);
            doc.Views.Redraw();
        }

        // ---- project source: database or JSON file ----

        /// <summary>Database… — open a project database and pick a project, or open a project JSON file.</summary>
        private void OpenDatabaseProject()
        {
            var ofd = new OpenFileDialog { Title = "Open scantling database or project file" };
            ofd.Filters.Add(new FileFilter("SQLite database", ".db", ".sqlite"));
            ofd.Filters.Add(new FileFilter("Project file", ".json"));
            if (ofd.ShowDialog(this) != DialogResult.Ok) return;
            string path = ofd.FileName;
            if (string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
            {
                LoadProject(path);
                // Clear the remembered database, so the next load does not reopen it instead of
                // this file.
                SaveLastDbPath("", -1);
                return;
            }
            var db = new Database(path);
            var picker = new DbProjectPicker(db.ListProjects());
            // On cancel the new connection is closed and the current database stays open and
            // unchanged.
            if (!picker.ShowModal(this) || picker.SelectedId < 0) { db.Dispose(); return; }
            _db?.Dispose();
            _db = db;
            SaveLastDbPath(path, picker.SelectedId);
            RefreshDbProjects(picker.SelectedId);
        }

        /// <summary>Lists the database's projects in the drop-down and loads the one with this id.</summary>
        private void RefreshDbProjects(long selectId)
        {
            // Keeps OnProjSelected from loading and saving the preference while the list is
            // rebuilt and SelectedIndex is set.
            _suspendProj = true;
            try
            {
                _projDrop.Items.Clear();
                foreach (var p in _db.ListProjects())
                {
                    _projDrop.Items.Add(new ListItem { Text = $"{p.Name}   [{p.Ruleset}]", Key = p.Id.ToString(CultureInfo.InvariantCulture) });
                    if (p.Id == selectId) _projDrop.SelectedIndex = _projDrop.Items.Count - 1;
                }
            }
            finally { _suspendProj = false; }
            // When the id is not in the database, nothing is loaded and _dbId is left unchanged.
            if (_projDrop.SelectedIndex < 0) return;
            _dbId = selectId;
            LoadDbProject();
        }

        private void OnProjSelected()
        {
            if (_suspendProj || _db == null || !long.TryParse(_projDrop.SelectedKey, out long id)) return;
            _dbId = id;
            SaveLastDbPath(_db.Path, id);
            LoadDbProject();
        }

        /// <summary>↻ — reload from the database (or the file), discarding the panel's unsaved changes.</summary>
        private void RefreshFromStore()
        {
            // A loaded database takes precedence over a remembered file path.
            if (_db != null && _dbId >= 0) LoadDbProject();
            else if (!string.IsNullOrEmpty(_projPath)) LoadProject(_projPath);
            else RhinoApp.WriteLine("No project loaded.");
        }

        /// <summary>
        /// Writes the project back: to the database when it came from one — never over a newer copy
        /// without asking, since the desktop program saves the same rows — else to its JSON file.
        /// </summary>
        private void SaveProject()
        {
            if (_proj == null) return;
            try
            {
                if (_db != null && _dbId >= 0)
                {
                    // The panel keeps the project as JSON; the database takes the typed Project,
                    // hence the round trip.
                    Project project = ProjectJson.FromJson(_proj.ToJsonString());
                    _db.Update(_dbId, project, _dbStamp, out bool stale);
                    if (stale)
                    {
                        var ans = MessageBox.Show(
                            "This project has been changed in the database since it was opened here — "
                            + "most likely saved from the desktop program.\n\n"
                            + "Your changes have NOT been written.\n\n"
                            + "Yes — overwrite, keeping this version and discarding the other changes.\n"
                            + "No — reload from the database, discarding the changes made here.\n"
                            + "Cancel — leave everything as it is.",
                            "Project changed elsewhere", MessageBoxButtons.YesNoCancel, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
                        if (ans == DialogResult.No) { LoadDbProject(); return; }
                        if (ans != DialogResult.Yes) return;
                        _db.Update(_dbId, project, null, out _);      // force
                    }
                    // Re-read the stamp after writing, so the next save compares against this
                    // write and does not flag it as a change made elsewhere.
                    _dbStamp = _db.LoadStamp(_dbId);
                }
                else if (!string.IsNullOrEmpty(_projPath))
                    File.WriteAllText(_projPath, _proj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                FLog("SaveProject EX: " + ex);
                RhinoApp.WriteLine("EvvoVo: saving the project failed — " + ex.Message);
            }
        }

        private void OpenSettings()
        {
            if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
            if (!new PanelSettingsDialog(_proj).ShowModal(this)) return;
            // The settings are saved before rows are rebuilt, so a failed save is already logged
            // when the grid refreshes.
            SaveProject();
            RebuildRows();
        }

        // ---- calculation ----

        /// <summary>The binding check: the one with the highest utilisation, as the desktop program picks it.</summary>
        private static CheckResult Worst(IEnumerable<CheckResult> checks)
        {
            CheckResult worst = null;
            foreach (var ch in checks)
                if (worst == null || (ch.Utilisation ?? 0) > (worst.Utilisation ?? 0)) worst = ch;
            return worst;
        }

        /// <summary>
        /// Calculate all — the rules engine on the project: each element row gets its governing pressure
        /// and worst check, each plate its required thickness (req_t); then the windows.
        /// </summary>
        private void Calculate()
        {
            if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
            try
            {
                int failing = Fill();
                if (ScantlingSettings.AutoStandardThickness && ApplyStandardThickness(false) > 0)
                {
                    // The stock thicknesses change the inputs, so the engine runs again and the
                    // reported count comes from this second run.
                    failing = Fill();       // again, with the stock thicknesses just written
                    SaveProject();
                }
                RefreshGrid();
                RefreshSelection();
                RefreshProfilePreviewIfOn();
                RhinoApp.WriteLine(failing == 0
                    ? $"Scantlings: {_rows.Count} element(s), none exceeded."
                    : $"Scantlings: {_rows.Count} element(s), {failing} exceeded.");
                CalculateGlazing();
            }
            catch (Exception ex)
            {
                FLog("Calculate EX: " + ex);
                RhinoApp.WriteLine("Engine error: " + ex.Message);
            }

            int Fill()
            {
                // Blank every row first, so a row the engine returns no result for shows nothing
                // rather than the previous run's values.
                foreach (var row in _rows) row.Pressure = row.Required = row.Util = row.Status = "";
                ProjectResult res = ScantlingEngine.Run(ProjectJson.FromJson(_proj.ToJsonString()));
                int exceeded = 0;
                foreach (var er in res.ElementResults)
                {
                    string name = er.Element.Name;
                    CheckResult worst = Worst(er.Checks);
                    // The exceeded count goes by the worst check only, so it can differ from
                    // EngineCheckOne's flag for the same element.
                    if (worst?.Passes == false) exceeded++;
                    // Results are matched to rows by exact name; with duplicate names only the
                    // first row is filled.
                    var row = _rows.FirstOrDefault(r => r.Name == name);
                    if (row != null)
                    {
                        // The governing pressure is the largest over all load cases, or 0 when
                        // there is none.
                        double pmax = er.Pressures.Count > 0 ? er.Pressures.Max(kv => kv.Value) : 0;
                        row.Pressure = pmax.ToString("0.0", CultureInfo.InvariantCulture);
                        if (worst != null)
                        {
                            row.Required = worst.Required.ToString("0.###", CultureInfo.InvariantCulture) + " " + worst.Unit;
                            // For example, a utilisation of 0.873 shows as "87%".
                            row.Util = worst.Utilisation.HasValue ? (worst.Utilisation.Value * 100).ToString("0") + "%" : "n/a";
                            row.Status = worst.Passes == null ? "-" : (worst.Passes.Value ? "OK" : "EXCEEDED");
                        }
                    }
                    var el = FindEl(name);
                    // Only thickness checks count towards req_t; with none, DefaultIfEmpty gives 0
                    // and req_t is left as it was. Non-plates never get one.
                    var tReq = er.Checks.Where(c => c.Quantity == "thickness").Select(c => c.Required).DefaultIfEmpty(0).Max();
                    // Stored to two decimals.
                    if (el != null && er.Element.Kind == "plate" && tReq > 0) el["req_t"] = Math.Round(tReq, 2);
                }
                return exceeded;
            }
        }

        /// <summary>
        /// The rule check of one element on its own, without touching the project: the governing
        /// pressure and the worst check. The element twin of <see cref="GlazingCheckOne"/>.
        /// </summary>
        public static (string text, bool failed) EngineCheckOne(JsonNode proj, JsonObject el)
        {
            ElementResult er = RunOne(proj, el);
            // No result counts as not failed.
            if (er == null) return ("no result", false);
            double p = er.Pressures.Count > 0 ? er.Pressures.Max(kv => kv.Value) : 0;
            CheckResult w = Worst(er.Checks);
            if (w == null) return ($"p = {p:0.0} kN/m²   no check applies", false);
            string text = $"p = {p:0.0} kN/m²   req {w.Required:0.###} {w.Unit}   → " +
                          (w.Utilisation.HasValue ? $"{w.Utilisation.Value * 100:0}%" : "built value not entered") +
                          $"   ({w.Name})";
            // Failed if any check fails, not only the worst one. A check with no utilisation can
            // fail while another check is picked as worst.
            return (text, er.Checks.Any(c => c.Passes == false));
        }

        /// <summary>The engine on the project with this element as its only one.</summary>
        private static ElementResult RunOne(JsonNode proj, JsonObject el)
        {
            // Deep copy through text, so the caller's project is never modified. The element list
            // is replaced by a copy of this one element.
            var clone = JsonNode.Parse(proj.ToJsonString()).AsObject();
            clone["elements"] = new JsonArray { JsonNode.Parse(el.ToJsonString()) };
            return ScantlingEngine.Run(ProjectJson.FromJson(clone.ToJsonString())).ElementResults.FirstOrDefault();
        }

        /// <summary>
        /// Tools ▸ Pressure → dot: the design pressure at picked points, each shown as a text dot. The area
        /// is the one chosen on the command line, or on Auto taken from the point's height.
        /// </summary>
        private void PickPressurePoint()
        {
            if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("No active document."); return; }
            double k = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            var areas = new[] { "Auto", "bottom", "side", "deck" };
            while (true)
            {
                var gp = new Rhino.Input.Custom.GetPoint();
                gp.SetCommandPrompt("Point for the design pressure  (Enter to finish)");
                // An area not in the list (IndexOf −1) falls back to index 0, Auto.
                int optArea = gp.AddOptionList("Area", areas, Math.Max(0, Array.IndexOf(areas, _pressureArea)));
                var res = gp.Get();
                if (res == Rhino.Input.GetResult.Option)
                {
                    if (gp.OptionIndex() == optArea) _pressureArea = areas[gp.Option().CurrentListOptionIndex];
                    continue;
                }
                if (res != Rhino.Input.GetResult.Point) return;

                Point3d pt = gp.Point();
                // Model units to metres above baseline. For example, a mm model with pt.Z 2500 and
                // BaselineZ 0.5 gives z0 = 2.0.
                double z0 = pt.Z * k - BaselineZ;
                // On Auto only bottom or side is chosen; z0 exactly at the draught counts as
                // bottom. Deck is used only when picked.
                string area = _pressureArea != "Auto" ? _pressureArea
                            : z0 <= DraughtM ? "bottom" : "side";
                JsonObject probe = NewElement();
                probe["area"] = area;
                // Fraction of L from OriginX; 0.5 when L is not positive. For example, L 20 m and
                // a point 15 m from OriginX give 0.75.
                probe["xL"] = Math.Round(_L > 0 ? (pt.X * k - OriginX) / _L : 0.5, 4);
                probe["z0"] = Math.Round(z0, 3);
                ElementResult er = RunOne(_proj, probe);
                // A point with no pressure is reported, and picking goes on.
                if (er == null || er.Pressures.Count == 0) { RhinoApp.WriteLine($"No pressure for area '{area}' here."); continue; }
                double p = er.Pressures.Max(kv => kv.Value);
                string text = $"p = {p:0.0} kN/m² ({area})";
                doc.Objects.AddTextDot(new TextDot(text, pt));
                doc.Views.Redraw();
                RhinoApp.WriteLine($"{text} at x/L {probe["xL"]}, z0 {probe["z0"]} m.");
            }
        }

        // ---- elements ----

        /// <summary>A fresh element with the desktop program's defaults and a name no element has.</summary>
        private JsonObject NewElement() => new JsonObject
        {
            ["name"] = UniqueElName("New plate"),
            ["kind"] = "plate",
            ["area"] = "bottom",
            ["spacing"] = GetD(_proj?["default_spacing_m"], 0.5),
            ["span"] = 1.0,
        };

        private string UniqueElName(string baseName)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_els != null) foreach (JsonNode n in _els) taken.Add(Str(n?["name"]));
            // Numbering starts at 1 and names compare case-insensitively. For example, with "New
            // plate 1" and "new plate 2" taken, this returns "New plate 3".
            for (int i = 1; ; i++)
            {
                string n = $"{baseName} {i}";
                if (!taken.Contains(n)) return n;
            }
        }

        /// <summary>
        /// Insight: what the object probably is. A curve is a stiffener; a face standing on edge that
        /// is long, narrow and no deeper than a web is a stiffener or a girder by its height; any
        /// other face a plate. The area follows the height against the waterline and the deck.
        /// Nulls where it cannot tell.
        /// </summary>
        private (string kind, string area) SuggestKindArea(RhinoObject ro)
        {
            var bb = ro?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
            if (!bb.IsValid) return (null, null);
            RhinoDoc doc = ro.Document ?? RhinoDoc.ActiveDoc;
            double k = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters) : 1.0;

            string kind = null;
            double nz = 0;
            if (ro.Geometry is Curve) kind = "stiffener";
            else if (FaceProportionsM(ro, k, out double longM, out double shortM, out nz))
            {
                bool web = nz < 0.71 && shortM > 0 && longM / shortM >= GetD(_proj?["insight_plate_aspect"], 4.0)
                           && shortM <= GetD(_proj?["insight_max_web_m"], 0.6);
                if (!web) kind = "plate";
                else if (shortM * 1000 >= GetD(_proj?["insight_girder_web_mm"], 200)) kind = "girder";
                else if (shortM * 1000 <= GetD(_proj?["insight_stiffener_max_mm"], 80)) kind = "stiffener";
            }

            // Mid-height in metres above baseline. For example, a mm model with Z from 1000 to
            // 2000 and BaselineZ 0.2 gives z = 1.3.
            double z = 0.5 * (bb.Min.Z + bb.Max.Z) * k - BaselineZ;
            double tol = GetD(_proj?["insight_z_tol_m"], 0.5);
            double T = GetD(_proj?["vessel"]?["T"], 0), D = GetD(_proj?["vessel"]?["D"], 0);
            bool iso = Str(_proj?["ruleset"]).StartsWith("ISO");
            bool flat = nz >= 0.71;
            // Position along the length is taken at the bounding box's forward end (Max.X), not
            // its centre.
            double xL = _L > 0 ? (bb.Max.X * k - OriginX) / _L : 0.5;
            string area;
            // Order matters: above deck plus tolerance first, then deck within tolerance, then
            // below draught. A flat face between T and D − tol gets no area. ISO rulesets use
            // their own area names.
            if (D > 0 && z > D + tol) area = flat ? (iso ? "superstructure_top" : "superstructure_deck") : "superstructure_side";
            else if (D > 0 && flat && Math.Abs(z - D) <= tol) area = iso ? "deck" : (xL > 0.5 ? "strength_deck_fwd" : "strength_deck_aft");
            else if (T > 0 && z < T) area = "bottom";
            else if (T > 0 && !flat) area = "side";
            else area = null;
            return (kind, area);
        }

        /// <summary>
        /// Takes a saved element into the project: a new one is added under a name no other element
        /// has, and its object is tagged with the name (taken from any object that had it) and carries
        /// its values. Unless silent, the rows are rebuilt and the project saved.
        /// </summary>
        private void CommitElement(JsonObject el, bool isNew, RhinoObject ro, bool silent = false)
        {
            if (isNew)
            {
                string want = Str(el["name"]).Trim();
                if (want.Length == 0 || FindEl(want) != null)
                    el["name"] = UniqueElName(want.Length == 0 ? "Element" : Regex.Replace(want, @"\s+\d+$", ""));
                _els.Add(el);
            }
            string name = Str(el["name"]);
            if (ro != null)
            {
                RhinoObject prev = FindLinked(ro.Document ?? RhinoDoc.ActiveDoc, name);
                // A name is carried by one object only; an earlier holder loses its tag before
                // this object takes it.
                if (prev != null && prev.Id != ro.Id) { prev.Attributes.SetUserString(UserKey, null); prev.CommitChanges(); }
                ro.Attributes.SetUserString(UserKey, name);
                StoreNscant(ro, el);
            }
            if (silent) return;
            RebuildRows();
            RefreshSelection();
            SaveProject();
            RhinoApp.WriteLine($"Saved element '{name}'.");
        }

        // ---- prediction hit-rate ----

        /// <summary>Of the predictions the log has scored since the last reset, how many the user kept.</summary>
        internal static string ScoreSummary()
        {
            string since = Pref(ScoreSinceKey, "");
            int kept = 0, shown = 0;
            if (File.Exists(PredictionLog.FilePath))
                foreach (string line in File.ReadLines(PredictionLog.FilePath))
                {
                    JsonNode o;
                    try { o = JsonNode.Parse(line); } catch { continue; }
                    // Timestamps compare as strings, which is chronological only while both use
                    // the same "o" format written by ResetScore. With no reset stored, every
                    // scored line counts. Unparsable lines are skipped.
                    if (o?["agree"] is not JsonObject agree || string.CompareOrdinal(Str(o["ts"]), since) < 0) continue;
                    foreach (var kv in agree)
                    {
                        shown++;
                        // Only a JSON true counts as kept; any other value counts as shown but not
                        // kept.
                        if (GetB(kv.Value, false)) kept++;
                    }
                }
            return shown == 0 ? "No predictions scored yet."
                              : $"{kept} of {shown} predictions kept ({100.0 * kept / shown:0}%)";
        }

        internal static void ResetScore() => SetPref(ScoreSinceKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
    }
}
