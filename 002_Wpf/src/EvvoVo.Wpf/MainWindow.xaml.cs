/*
 * Main window of a desktop scantling tool that keeps one project from a SQLite database open and
 * shows it through a set of page views chosen from a navigation tree. Each page edits the shared
 * Project; the open view writes its edits back through Commit, and the element lists share one
 * observable collection that SyncProject copies into the project before any calculation, save,
 * export or change check. Calculate runs the scantling engine over the whole project, writes a
 * summary into each element and colours the navigation tree by the worst status. Saving compares a
 * stored update stamp so that a newer copy in the database is not overwritten without asking, and
 * switching, refreshing, creating or closing asks first when the JSON of the open project differs
 * from the stored copy.
 */
using System;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvvoVo.Core;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;
using EvvoVo.Data;

namespace EvvoVo.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The open database and project; _currentId stays -1 while no project is loaded, and every
        /// save, refresh and delete path checks it.
        /// </summary>
        Database _db;
        Project _project;
        long _currentId = -1;
        /// <summary>
        /// Set while code fills or reselects the project combo, so ProjectCombo_Changed ignores the
        /// selection events this raises.
        /// </summary>
        bool _suspend;
        // updated_at snapshot at load — the Rhino panel rewrites the database directly, so a stale
        // copy must never be saved over newer data without asking (see SaveGuarded).
        string _dbStamp;
        /// <summary>
        /// Maps navigation tags to page views; one RiggingView instance serves three tags and is
        /// switched by SetMode when shown.
        /// </summary>
        readonly Dictionary<string, IProjectView> _views = new Dictionary<string, IProjectView>();
        IProjectView _current;
        /// <summary>
        /// Working list of elements shared by every ElementsView through SetSource; it is copied
        /// into _project.Elements only by SyncProject.
        /// </summary>
        ObservableCollection<Element> _elements = new ObservableCollection<Element>();

        /// <summary>
        /// Builds every view up front, then shows the ship page before any project is loaded, so
        /// Bind is skipped until a project is selected.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _views["ship"] = new ShipDataView();
            _views["materials"] = new MaterialsView();
            _views["laminates"] = new LaminatesView();
            _views["profiles"] = new ProfilesView();
            _views["hull_plate"] = new ElementsView("Plating", "plate", false);
            _views["hull_stiff"] = new ElementsView("Secondary stiffeners", "stiffener", false);
            _views["hull_girder"] = new ElementsView("Primary members", "girder", false);
            _views["sup_plate"] = new ElementsView("Plating", "plate", true);
            _views["sup_girder"] = new ElementsView("Primary members", "girder", true);
            _views["sup_stiff"] = new ElementsView("Secondary stiffeners", "stiffener", true);
            _views["longitudinal"] = new LongitudinalView();
            _views["rudders"] = new RudderView();
            var rig = new RiggingView(); _views["rig_moment"] = rig; _views["rig_standing"] = rig; _views["rig_maststep"] = rig;
            _views["glazing_hull"] = new GlazingView("Glazing — hull", "hull");
            _views["glazing_sup"] = new GlazingView("Glazing — superstructure", "superstructure");
            _views["results"] = new ResultsView();
            var report = new ReportView();
            // The report's save action runs the same PDF export as the menu command.
            report.SaveRequested += () => ExportPdf_Click(this, null);
            _views["report"] = report;
            // Only wire click-through diagnostics in test mode.
            if (App.TestMode)
                foreach (var v in _views.Values)
                    if (v is ElementsView ev) ev.Activated += ShowElementDetail;
            VersionLabel.Text = App.TestMode ? App.VersionText + "  ·  TEST MODE" : App.VersionText;
            ShowTag("ship");
            // Selecting the first tree node also raises Nav_SelectedItemChanged, which shows its
            // tag again.
            var firstNav = Nav.Items[0] as TreeViewItem;
            if (firstNav != null) firstNav.IsSelected = true;
            ReopenLast();
        }

        // Restore the database and project left open in the previous session.
        void ReopenLast()
        {
            // Nothing happens when no database was remembered or the file has been removed.
            var db = AppSettings.LastDbPath;
            if (string.IsNullOrEmpty(db) || !File.Exists(db)) return;
            // Any failure is swallowed so an unreadable last database does not stop the window
            // from opening.
            try
            {
                UseDatabase(db);
                if (AppSettings.LastProjectId >= 0) SelectById(AppSettings.LastProjectId);
            }
            catch { }
        }

        /// <summary>
        /// Tags with no registered view, such as group headers, are ignored.
        /// </summary>
        void ShowTag(string tag)
        {
            if (!_views.TryGetValue(tag, out var v)) return;
            // Commit the outgoing view before it is rebound.
            if (_project != null && _current != null) _current.Commit(_project);
            _current = v;
            Host.Content = v;
            if (v is RiggingView rv) rv.SetMode(tag);
            // Without an open project the view is placed on screen but not bound.
            if (_project != null)
            {
                // Read-only analytical views recompute from the current edits.
                if (v is ResultsView || v is ReportView) SyncProject();
                // The report is invalidated before Bind so it rebuilds from the synced project.
                if (v is ReportView rp) rp.Invalidate();
                v.Bind(_project);
            }
        }

        void SyncProject()
        {
            if (_project == null) return;
            // Pages not on screen were committed when left; only the one shown holds newer edits.
            if (_current != null) _current.Commit(_project);
            // Replaces the project's element list with a fresh copy of the shared collection, so
            // additions and removals made in any element list reach the engine and the saved JSON.
            _project.Elements = _elements.ToList();
        }

        /// <summary>
        /// Clears all element results and reruns the engine on the synced project. The check with
        /// the highest utilisation counts as binding, a null utilisation counting as 0 and ties
        /// keeping the earlier check. With utilisations 0.8 and 1.1 the second wins and shows
        /// "110%". Status text comes from Passes, not from the utilisation.
        /// </summary>
        void Calculate_Click(object s, RoutedEventArgs e)
        {
            if (_project == null) { MessageBox.Show("Open a project first."); return; }
            SyncProject();
            // clear previous results
            foreach (var el in _project.Elements) { el.ResP = el.ResRequired = el.ResUtil = el.ResStatus = null; }
            ProjectResult res;
            // On an engine error the results stay cleared and the lists are not refreshed.
            try { res = ScantlingEngine.Run(_project); }
            catch (Exception ex) { MessageBox.Show("Engine error: " + ex.Message); return; }
            foreach (var er in res.ElementResults)
            {
                var el = er.Element;
                // An element with no pressures shows 0.0.
                double pmax = er.Pressures.Count > 0 ? er.Pressures.Max(kv => kv.Value) : 0;
                el.ResP = pmax.ToString("0.0", CultureInfo.InvariantCulture);
                // pick the binding (worst) check
                CheckResult worst = null;
                foreach (var ch in er.Checks)
                    if (worst == null || (ch.Utilisation ?? 0) > (worst.Utilisation ?? 0)) worst = ch;
                if (worst != null)
                {
                    el.ResRequired = worst.Required.ToString("0.###", CultureInfo.InvariantCulture) + " " + worst.Unit;
                    el.ResUtil = worst.Utilisation.HasValue ? (worst.Utilisation.Value * 100).ToString("0") + "%" : "n/a";
                    el.ResStatus = worst.Passes == null ? "-" : (worst.Passes.Value ? "OK" : "EXCEEDED");
                }
            }
            // Every element list is redrawn because results are written on the shared Element
            // objects, not through the collection.
            foreach (var v in _views.Values) if (v is ElementsView ev) ev.RefreshRows();
            if (_current is ResultsView rv) rv.Bind(_project);
            ColorNav();
        }

        /// <summary>
        /// An element with no Area counts as hull.
        /// </summary>
        static bool Super(Element e) { return (e.Area ?? "").StartsWith("superstructure"); }

        /// <summary>
        /// Colours each element page in the tree red, green or default from the results of its
        /// elements, then gives each parent node the worst of its three pages.
        /// </summary>
        void ColorNav()
        {
            if (_project == null) return;
            var groups = new (string tag, Func<Element, bool> test)[]
            {
                ("hull_plate", e => e.Kind == "plate" && !Super(e)),
                ("hull_stiff", e => e.Kind == "stiffener" && !Super(e)),
                ("hull_girder", e => e.Kind == "girder" && !Super(e)),
                ("sup_plate", e => e.Kind == "plate" && Super(e)),
                ("sup_girder", e => e.Kind == "girder" && Super(e)),
                ("sup_stiff", e => e.Kind == "stiffener" && Super(e)),
            };
            var status = new Dictionary<string, int>();
            foreach (var g in groups)
            {
                int worst = 0; // 0 unchecked, 1 OK, 2 exceeded
                foreach (var el in _project.Elements)
                {
                    if (!g.test(el)) continue;
                    // One exceeded element settles the page as red, so the scan stops early; "OK"
                    // only lifts an unchecked page to green.
                    if (el.ResStatus == "EXCEEDED") { worst = 2; break; }
                    if (el.ResStatus == "OK") worst = 1;
                }
                status[g.tag] = worst;
                SetItemColor(FindItem(g.tag), worst);
            }
            // roll parent nodes up to the worst of each package
            SetItemColor(FindItemByHeader("Hull local scantlings"), Math.Max(Math.Max(status["hull_plate"], status["hull_stiff"]), status["hull_girder"]));
            SetItemColor(FindItemByHeader("Superstructure local scantlings"), Math.Max(Math.Max(status["sup_plate"], status["sup_girder"]), status["sup_stiff"]));
        }

        static readonly Brush NavRed = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B));
        static readonly Brush NavGreen = new SolidColorBrush(Color.FromRgb(0x2B, 0x7A, 0x3B));
        static readonly Brush NavDefault = new SolidColorBrush(Color.FromRgb(0x2A, 0x33, 0x40));

        /// <summary>
        /// A missing tree node is skipped, so a renamed tag or header only loses its colour.
        /// </summary>
        static void SetItemColor(TreeViewItem it, int status)
        {
            if (it == null) return;
            it.Foreground = status == 2 ? NavRed : (status == 1 ? NavGreen : NavDefault);
        }
        /// <summary>
        /// Walks the tree depth-first, each node before its children, yielding only TreeViewItem
        /// entries.
        /// </summary>
        IEnumerable<TreeViewItem> AllNavItems(ItemCollection items)
        {
            foreach (var o in items)
                if (o is TreeViewItem it)
                {
                    yield return it;
                    foreach (var c in AllNavItems(it.Items)) yield return c;
                }
        }
        /// <summary>
        /// Returns the first node whose Tag equals the string, or null.
        /// </summary>
        TreeViewItem FindItem(string tag)
        {
            foreach (var it in AllNavItems(Nav.Items))
                if (it.Tag as string == tag) return it;
            return null;
        }
        TreeViewItem FindItemByHeader(string header)
        {
            foreach (var it in AllNavItems(Nav.Items))
                if (it.Header as string == header) return it;
            return null;
        }

        // Click a plate/stiffener/girder in a list — runs it through the engine on its
        // own and shows that element's internals, for cross-checking individually.
        void ShowElementDetail(Element el)
        {
            if (_project == null) return;
            SyncProject();
            Project single;
            try
            {
                // A JSON round trip gives a separate project whose element list can be replaced
                // without touching the open project; the element itself is the same object that
                // the lists show.
                single = ProjectJson.FromJson(ProjectJson.ToJson(_project));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not prepare the calculation: " + ex.Message);
                return;
            }
            single.Elements = new List<Element> { el };
            ProjectResult res;
            try { res = ScantlingEngine.Run(single); }
            catch (Exception ex) { MessageBox.Show("Engine error: " + ex.Message); return; }
            // The report body is skipped when the engine returns no result for the element.
            var er = res.ElementResults.Count > 0 ? res.ElementResults[0] : null;

            var sb = new StringBuilder();
            sb.AppendLine($"Element : {el.Name}");
            sb.AppendLine($"Kind {el.Kind}   Area {el.Area}   Rules {single.Ruleset}");
            sb.AppendLine($"x/L {el.XL}   s {el.Spacing ?? el.B} m   span {el.Span ?? el.S} m");
            // The factor label depends on the ruleset: ISO shows design category and plate design
            // stress, RINA shows K, anything else f1 and the wave coefficient.
            string extra = single.IsIso ? $"category {single.IsoDesignCategory}   σd(plate) = {res.MaterialFactor:0.0} N/mm²"
                          : single.IsRina ? $"K = {res.MaterialFactor:0.000}"
                          : $"f1 = {res.MaterialFactor:0.000}   C_W = {res.WaveCoefficient:0.00}";
            sb.AppendLine((single.IsIso ? $"n_CG = {res.AcgG:0.000} g    " : $"a_cg = {res.AcgG:0.000} g    ") + extra);
            sb.AppendLine();
            if (er != null)
            {
                sb.AppendLine("Design pressures [kN/m²]");
                double pmax = 0; string gov = "";
                // The loop starts at 0 and uses >=, so among equal maxima the last one is marked
                // governing, and with no pressures the governing name stays empty.
                foreach (var kv in er.Pressures) if (kv.Value >= pmax) { pmax = kv.Value; gov = kv.Key; }
                foreach (var kv in er.Pressures)
                    sb.AppendLine($"   {kv.Key,-16}{kv.Value,9:0.0}{(kv.Key == gov ? "   <= governing" : "")}");
                sb.AppendLine($"   governing: {pmax:0.0} kN/m²  ({gov})");
                // The pressure-calculation parameters are carried by every check; list them
                // once here, read off the first check that carries them.
                var pressRows = er.Checks.Select(c => c.Detail).FirstOrDefault(d => d.Keys.Any(PressureRowParam))
                                ?.Where(kv => PressureRowParam(kv.Key)).ToList();
                if (pressRows != null && pressRows.Count > 0)
                {
                    sb.AppendLine("   pressure parameters:");
                    foreach (var kv in pressRows) sb.AppendLine($"      {kv.Key,-18} {kv.Value}");
                }
                sb.AppendLine();
                sb.AppendLine("Scantling checks");
                foreach (var c in er.Checks)
                {
                    var util = c.Utilisation;
                    string st = c.Passes == null ? "-" : (c.Passes.Value ? "OK" : "EXCEEDED");
                    sb.AppendLine($"   {c.Name}   [{c.Clause}]");
                    if (!string.IsNullOrEmpty(c.Expr)) sb.AppendLine($"      {c.Expr}");
                    // A check with no as-built value shows a dash.
                    sb.AppendLine($"      required {c.Required:0.###} {c.Unit}   as-built {c.Actual?.ToString("0.###") ?? "—"}   util {(util.HasValue ? (util.Value * 100).ToString("0") + "%" : "n/a")}   [{st}]");
                    // Only the engineering parameters that fed this check — not the pressure
                    // parameters that every one of them carries (see PressureRowParam).
                    var cps = c.Detail.Where(kv => !PressureRowParam(kv.Key)).ToList();
                    if (cps.Count > 0)
                    {
                        sb.AppendLine("      parameters:");
                        foreach (var kv in cps)
                            sb.AppendLine($"         {kv.Key,-18} {kv.Value}");
                    }
                    foreach (var n in c.Notes) sb.AppendLine($"      note: {n}");
                }
            }
            // Fixed-width font so the columns line up; long lines scroll instead of wrapping.
            var tb = new TextBox
            {
                IsReadOnly = true, Text = sb.ToString(), AcceptsReturn = true,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12,
                TextWrapping = TextWrapping.NoWrap,
                BorderThickness = new Thickness(0), Margin = new Thickness(12),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            // Owned by the main window and shown modally, so it centres over it and blocks it
            // until closed.
            var w = new Window
            {
                Title = "Calculation — " + el.Name, Width = 600, Height = 540, Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = tb,
            };
            w.ShowDialog();
        }

        // The rows built by the pressure calc rather than by any one rule. These are
        // the engineering inputs to the design-pressure calculation and are shown
        // separately rather than repeated against every check.
        internal static bool PressureRowParam(string k) =>
            k.StartsWith("P_") ||
            k == "category" || k == "b|s [mm]" || k == "kDC" || k == "nCG" || k == "kAR" ||
            k == "mLDC [kg]" || k == "kAR(plan)" || k == "l|lu [mm]" || k == "LWL [m]" ||
            k == "BC [m]" || k == "V [kn]" || k == "hB [m]" || k == "x/LWL" || k == "kL" ||
            k == "kZ" || k == "kAR(displ)" || k == "mode" || k == "kSUP";

        void Nav_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Nodes without a string Tag, such as group headers, change nothing.
            var item = e.NewValue as TreeViewItem;
            string tag = item != null ? item.Tag as string : null;
            if (tag != null) ShowTag(tag);
        }

        void OpenDb_Click(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Open scantling database", Filter = "SQLite database|*.db;*.sqlite" };
            if (dlg.ShowDialog(this) == true) UseDatabase(dlg.FileName);
        }
        void NewDb_Click(object s, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Title = "New scantling database", Filter = "SQLite database|*.db" };
            if (dlg.ShowDialog(this) == true) UseDatabase(dlg.FileName);
        }
        /// <summary>
        /// Disposes the previous connection before opening the new one and remembers the path for
        /// the next start; the open project and views stay as they were.
        /// </summary>
        void UseDatabase(string path)
        {
            _db?.Dispose();
            _db = new Database(path);
            DbLabel.Text = "DB: " + Path.GetFileName(path);
            AppSettings.LastDbPath = path;
            RefreshList();
        }
        void Import_Click(object s, RoutedEventArgs e)
        {
            if (_db == null) { MessageBox.Show("Open a database first."); return; }
            // Imports every JSON file in the chosen folder into the open database, then reloads
            // the combo list and reports how many succeeded and failed.
            var dlg = new OpenFolderDialog { Title = "Import all *.json from folder" };
            if (dlg.ShowDialog(this) != true) return;
            var result = JsonImporter.ImportFolder(_db, dlg.FolderName);
            var okNames = result.Item1; var failed = result.Item2;
            RefreshList();
            MessageBox.Show($"Imported {okNames.Count} project(s)." + (failed.Count > 0 ? $"\n{failed.Count} failed." : ""));
        }
        /// <summary>
        /// Rebuilds the combo from the database under _suspend, so clearing and refilling it loads
        /// nothing.
        /// </summary>
        void RefreshList()
        {
            _suspend = true;
            ProjectCombo.Items.Clear();
            if (_db != null)
                foreach (var s in _db.ListProjects()) ProjectCombo.Items.Add(s);
            _suspend = false;
        }
        /// <summary>
        /// Loads the selected project. A null event argument means SelectById called it in code,
        /// which skips the unsaved-changes prompt; a user pick asks first.
        /// </summary>
        void ProjectCombo_Changed(object s, SelectionChangedEventArgs e)
        {
            if (_suspend) return;
            var sel = ProjectCombo.SelectedItem as ProjectSummary;
            if (sel == null || _db == null) return;
            // A project picked in the combo (not reselected by code) replaces the open one: ask first.
            if (e != null && HasUnsavedChanges() && MessageBox.Show(
                "This project has edits that are not saved to the database.\nOpening another project discards them.\n\nOpen it anyway?",
                "Open project", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                // On refusal the previous project is reselected under _suspend, so the combo
                // matches what is still open.
                _suspend = true;
                ProjectCombo.SelectedItem = ProjectCombo.Items.OfType<ProjectSummary>().FirstOrDefault(o => o.Id == _currentId);
                _suspend = false;
                return;
            }
            var p = _db.Load(sel.Id);
            if (p == null) return;
            _currentId = sel.Id;
            _project = p;
            // The stamp is read right after loading and later lets SaveGuarded spot a save made
            // elsewhere in between.
            _dbStamp = _db.LoadStamp(sel.Id);
            AppSettings.LastProjectId = sel.Id;
            // A new shared collection is built for the loaded project, and each element view gets
            // it through SetSource before Bind.
            _elements = new ObservableCollection<Element>(p.Elements);
            foreach (var v in _views.Values)
            {
                if (v is ElementsView ev) ev.SetSource(_elements);
                v.Bind(p);
            }
            ColorNav();
            Title = "EvvoVo — " + p.Vessel.Name;
        }
        /// <summary>
        /// Inserts a new project with the default material library straight into the database, then
        /// selects it so it loads like any other project.
        /// </summary>
        void New_Click(object s, RoutedEventArgs e)
        {
            if (_db == null) { MessageBox.Show("Open or create a database first (File menu)."); return; }
            if (HasUnsavedChanges() && MessageBox.Show(
                "This project has edits that are not saved to the database.\nCreating a new project discards them.\n\nCreate it anyway?",
                "New project", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            var p = new Project { Vessel = { Name = "New project" } };
            p.Materials = Materials.DefaultLibrary();
            p.DefaultMaterial = "5083-H116";
            _currentId = _db.Insert(p);
            RefreshList();
            SelectById(_currentId);
        }
        /// <summary>
        /// Reloads the current project from the database by rebuilding the list and reselecting its
        /// id, which drops any edits held in memory.
        /// </summary>
        void Refresh_Click(object s, RoutedEventArgs e)
        {
            if (_db == null || _project == null || _currentId < 0) { MessageBox.Show("No project loaded."); return; }
            if (HasUnsavedChanges() && MessageBox.Show(
                "This project has edits that are not saved to the database.\nRefreshing reloads the database copy and discards them.\n\nRefresh anyway?",
                "Refresh project", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            var keep = _currentId;
            RefreshList();
            SelectById(keep);
        }
        // Saves the open project without overwriting a fresher copy in the database — the
        // Rhino panel may have saved the project since this window loaded it, so a desktop
        // save must not silently overwrite that with the older copy held here.
        bool SaveGuarded()
        {
            // Returns true once the risk is settled: written, forced over the newer copy, or
            // reloaded. Returns false when nothing was written or no reload chose, so callers
            // stop.
            if (_db == null || _project == null || _currentId < 0) return false;
            try
            {
                // Update compares the given stamp with the stored one and sets stale instead of
                // writing when they differ.
                _db.Update(_currentId, _project, _dbStamp, out bool stale);
                if (!stale)
                {
                    _dbStamp = _db.LoadStamp(_currentId);   // refresh the snapshot from the new save
                    return true;
                }

                var ans = MessageBox.Show(
                    "This project has been changed in the database since it was opened here — "
                    + "most likely saved from the Rhino panel.\n\n"
                    + "Your changes have NOT been written.\n\n"
                    + "Yes — overwrite, keeping this version and discarding the other changes.\n"
                    + "No — reload from the database, discarding the changes made here.\n"
                    + "Cancel — leave everything as it is.",
                    "Project changed elsewhere", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                if (ans == MessageBoxResult.Yes)
                {
                    // A null stamp writes without the comparison.
                    _db.Update(_currentId, _project, null, out _);           // force
                    _dbStamp = _db.LoadStamp(_currentId);
                    return true;
                }
                if (ans == MessageBoxResult.No)
                {
                    // Reloads the database copy, replacing the project and its views.
                    SelectById(_currentId);
                    return true;   // closing/risk is resolved; the stale changes are dropped
                }
                return false;       // Cancel — caller must not proceed regardless of why it asked
            }
            catch (Exception ex)
            {
                MessageBox.Show("Saving failed:\n\n" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Syncs before saving so the open page's edits are included, then reselects the id, which
        /// reloads the project and its stamp from the database.
        /// </summary>
        void Save_Click(object s, RoutedEventArgs e)
        {
            if (_db == null || _project == null || _currentId < 0) { MessageBox.Show("No project loaded."); return; }
            SyncProject();
            if (!SaveGuarded()) return;
            RefreshList();
            SelectById(_currentId);
        }

        // True when something in the open project differs from the database copy.
        bool HasUnsavedChanges()
        {
            // Syncs first as a side effect, committing the open view into the project, then
            // compares its JSON with the stored JSON. A missing stored copy becomes an empty
            // string, so any project counts as changed. Any error counts as no changes.
            if (_db == null || _project == null || _currentId < 0) return false;
            try
            {
                SyncProject();
                string now = ProjectJson.ToJson(_project);
                string stored = _db.LoadJson(_currentId) ?? "";
                return now != stored;
            }
            catch { return false; }
        }

        /// <summary>
        /// Asks before closing only when there are unsaved changes; "No" closes and drops them.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (HasUnsavedChanges())
            {
                // Staleness is checked here only to word the question; the write itself still goes
                // through SaveGuarded.
                var stale = _db != null && _currentId >= 0 && _dbStamp != null
                            && _db.LoadStamp(_currentId) != _dbStamp;
                var ans = MessageBox.Show(
                    stale
                        ? "This project has ALSO been changed in the database since it was opened here — "
                          + "most likely saved from the Rhino panel.\n\n"
                          + "Saving now would overwrite those changes with this copy.\n\n"
                          + "Save anyway before closing?"
                        : "This project has changes that have not been saved to the database.\n\nSave before closing?",
                    "EvvoVo", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (ans == MessageBoxResult.Cancel) { e.Cancel = true; return; }
                if (ans == MessageBoxResult.Yes)
                    try
                    {
                        // Leave the window open if the write fails or the staleness
                        // question is Cancelled — closing regardless would lose the edits.
                        if (!SaveGuarded()) { e.Cancel = true; return; }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Saving failed, so the window was left open to avoid losing your changes:\n\n" + ex.Message,
                                        "Save failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        e.Cancel = true;
                        return;
                    }
            }
            // Reached when there is nothing to save, after "No", or after a save that SaveGuarded
            // reports as done.
            base.OnClosing(e);
        }
        void Delete_Click(object s, RoutedEventArgs e)
        {
            if (_db == null || _currentId < 0) return;
            if (MessageBox.Show("Delete this project?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            _db.Delete(_currentId);
            // Clears the open project state so later saves and refreshes treat nothing as loaded.
            _currentId = -1; _project = null;
            RefreshList();
        }

        void ExportPdf_Click(object s, RoutedEventArgs e)
        {
            if (_project == null) { MessageBox.Show("No project loaded."); return; }
            // Syncs so the PDF is built from the edits currently on screen.
            SyncProject();
            var dlg = new SaveFileDialog
            {
                Title = "Export PDF report",
                Filter = "PDF|*.pdf",
                FileName = ReportPdf.DefaultFileName(_project)
            };
            // Nothing is written when the file dialog is cancelled.
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                ReportPdf.Build(_project, dlg.FileName);
                OfferToOpen(dlg.FileName);
            }
            catch (Exception ex) { MessageBox.Show("PDF export failed: " + ex.Message); }
        }

        /// <summary>
        /// Asks whether to open the written PDF; a failure to open only warns, because the file
        /// already exists.
        /// </summary>
        static void OfferToOpen(string path)
        {
            if (MessageBox.Show("PDF written to:\n" + path + "\n\nOpen it now?", "Export complete",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            try
            {
                // UseShellExecute hands the file to the OS default application for PDFs.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the file:\n" + ex.Message + "\n\nIt was still written to:\n" + path,
                                "Open failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        void Exit_Click(object s, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Selects the combo entry with this id under _suspend, then loads it with a null event so
        /// no prompt appears; if no entry matches after the list was rebuilt, nothing is selected
        /// and no project loads.
        /// </summary>
        void SelectById(long id)
        {
            _suspend = true;
            foreach (var o in ProjectCombo.Items)
                if (o is ProjectSummary ps && ps.Id == id) { ProjectCombo.SelectedItem = o; break; }
            _suspend = false;
            ProjectCombo_Changed(this, null);
        }
    }
}
