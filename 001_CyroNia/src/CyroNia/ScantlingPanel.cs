/*
 * Builds the panel's user interface and then starts restoring the last session. The constructor
 * first sets up the shared state fields. It then lays out a project row, a header label, a
 * selected-object group and a Structure / Glazing / Rigging tab control, and wires the buttons,
 * menus, filters and checkboxes to methods on the partial class. Switching tab rebuilds that tab's
 * rows and then refreshes the selection readout. Once selection events are hooked,
 * RestoreLastSource is queued on the UI thread, so loading starts only after the panel exists.
 * FLog and LoadLogoView are helpers that swallow their own failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

using Eto.Forms;
using Eto.Drawing;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

using EvvoVo.Data;
using EvvoVo.Core;

using static CyroNia.CyroNiaPlugin;

namespace CyroNia
{
    public partial class ScantlingPanel : Panel
    {
        /// <summary>
        /// Fields are initialised before any control is built, because several of them are bound as
        /// data stores or added as layout items further down.
        /// </summary>
        public ScantlingPanel()
        {
            // -1 is also the value RestoreLastSource puts back when opening the remembered
            // database throws.
            _dbId = -1;
            _projDrop = new DropDown();

            _L = 1.0;
            // _rows must exist before the element grid is created, since it becomes that grid's
            // DataStore; _view is a separate plain list.
            _rows = new ObservableCollection<Row>();
            _view = new List<Row>();
            _hdr = new Label { Text = "No project loaded." };
            _hdrPrefix = "";
            _glzRows = new ObservableCollection<GlzRow>();   // glazing grid data store
            _glzView = new List<GlzRow>();
            // Created here but only given its CheckedChanged handler after the structTab row is
            // laid out, so the handler is attached just once.
            _profPreviewChk = new CheckBox
            {
                Text = "Preview profiles",
                ToolTip = "Draw the assigned beam sections on the linked members in 3-D. Webs are drawn standing on world Z where the model does not say which way they face — a preview of the arrangement, not a model.",
            };
            // _rigBase is where the rig reload button redraws the preview, so it needs a value
            // before any preview is drawn.
            _rigBase = Point3d.Origin;
            _pressureArea = "Auto";

            _selInfo = new Label { Text = "Select one object in Rhino." };
            _elemDrop = new DropDown();   // defined elements
            _selId = System.Guid.Empty;  // selected Rhino object

            {
                // ---- project actions ----
                var dbBtn = new Button { Text = "Database…" };
                // Each handler is a lambda, so the target method is resolved when the button is
                // clicked, not while the panel is being built.
                dbBtn.Click += (s, e) => OpenDatabaseProject();
                var saveProjBtn = new Button { Text = "Save project" };
                saveProjBtn.Click += (s, e) => SaveProject();
                var calcBtn = new Button { Text = "Calculate all" };
                calcBtn.Click += (s, e) => Calculate();
                var settingsBtn = new Button { Text = "Settings…" };
                settingsBtn.Click += (s, e) => OpenSettings();

                // Starts checked, so by default picking a grid row also selects its linked Rhino
                // object.
                _autoSelectChk = new CheckBox { Text = "Select linked object", Checked = true };

                // ---- the element grid ----
                _grid = new GridView { DataStore = _rows, GridLines = GridLines.Both };
                // Twelve columns, each bound by the second argument to a Row property of that
                // name; the third argument is false for all of them here.
                Col("Name", "Name", false);
                Col("Kind", "Kind", false);
                Col("Area", "Area", false);
                Col("Obj", "Linked", false);
                Col("x/L", "XL", false);
                Col("z0", "Z0", false);
                Col("s", "S", false);
                Col("span", "Span", false);
                Col("p [kN/m²]", "Pressure", false);
                Col("Required", "Required", false);
                Col("Util", "Util", false);
                Col("Status", "Status", false);

                // Empty selection is allowed so the grid can show no current row; both grids send
                // selection changes to the same OnGridSelect.
                _grid.AllowEmptySelection = true;
                _grid.SelectionChanged += (s, e) => OnGridSelect();

                // ---- the glazing grid ----
                _glzGrid = new GridView { DataStore = _glzRows, GridLines = GridLines.Both };
                // GCol is the local function declared at the end of the constructor; C# lets it be
                // called before its declaration. Eleven read-only glazing columns are added.
                GCol("Name", "Name");
                GCol("Area", "Area");
                GCol("Material", "Material");
                GCol("Obj", "Linked");
                GCol("b [mm]", "B");
                GCol("a [mm]", "A");
                GCol("p [kPa]", "Pressure");
                GCol("t req", "Required");
                GCol("t built", "Actual");
                GCol("Util", "Util");
                GCol("Status", "Status");

                _glzGrid.AllowEmptySelection = true;
                _glzGrid.SelectionChanged += (s, e) => OnGridSelect();

                // ---- Tools menu ----
                var toolsBtn = new Button { Text = "Tools ▾" };
                // The menu is rebuilt on every click, so the axis item's label and the
                // multihull-only items reflect the project loaded at that moment.
                toolsBtn.Click += (s, e) =>
                {
                    var menu = new ContextMenu();
                    menu.Items.Add(new ButtonMenuItem((_, __) => PullGeometry()) { Text = "Pull geometry (all)" });
                    menu.Items.Add(new ButtonMenuItem((_, __) => PickPressurePoint()) { Text = "Pressure → dot" });
                    menu.Items.Add(new ButtonMenuItem((_, __) => DefineVesselAxes()) { Text = IsMultihullProject() ? "Vessel axes… (2 demihull centres → B_CB)" : "Vessel axis… (centreline at draught)" });
                    // The three profile items appear only when a project is loaded and
                    // IsMultihullProject returns true; the axis item above is always present, with
                    // a different label.
                    if (_proj != null && IsMultihullProject())
                    {
                        menu.Items.Add(new ButtonMenuItem((_, __) => DefineWetDeckProfile()) { Text = "Wet deck profile…" });
                        menu.Items.Add(new ButtonMenuItem((_, __) => DefineKeelProfile()) { Text = "Keel / canoe body profile…" });
                        menu.Items.Add(new ButtonMenuItem((_, __) => DefineDeckAtSideProfile()) { Text = "Deck at side profile…" });
                    }
                    menu.Items.Add(new SeparatorMenuItem());
                    menu.Items.Add(new ButtonMenuItem((_, __) => OpenGlazingTable()) { Text = "Glazing schedule…" });
                    menu.Items.Add(new ButtonMenuItem((_, __) => GenerateGlazingDrawing()) { Text = "Generate 2-D glazing drawing…" });
                    menu.Items.Add(new SeparatorMenuItem());
                    menu.Items.Add(new ButtonMenuItem((_, __) => RefreshSelection(true)) { Text = "Refresh from model" });
                    // The menu is shown anchored to the Tools button.
                    menu.Show(toolsBtn);
                };

                _linkSelBtn = new Button { Text = "Link" };
                _linkSelBtn.Click += (s, e) => LinkSelectedObjectToElement();

                _unlinkSelBtn = new Button { Text = "Unlink" };
                _unlinkSelBtn.Click += (s, e) => UnlinkSelectedObject();

                _defineBtn = new Button { Text = "Define / Edit…" };
                _defineBtn.Click += (s, e) => OpenElementDialog();

                // ---- the element picker row: [element combo][Define][Link][Unlink][More ▾] ----
                var moreBtn = new Button { Text = "More ▾" };
                // Like the Tools menu, this menu is recreated on each click rather than kept in a
                // field.
                moreBtn.Click += (s, e) =>
                {
                    var menu = new ContextMenu();
                    menu.Items.Add(new ButtonMenuItem((_, __) => RecheckSelected())
                    { Text = "Re-check from model" });
                    menu.Items.Add(new ButtonMenuItem((_, __) => ClearStoredOnSelected())
                        { Text = "Clear object data (values + link)" });
                    menu.Items.Add(new ButtonMenuItem((_, __) => ApplyStandardThicknessMenu())
                        { Text = "Apply standard thickness (overwrites)" });
                    menu.Items.Add(new SeparatorMenuItem());
                    menu.Items.Add(new ButtonMenuItem((_, __) =>
                    {
                        // Any exception while finding, reading or opening the log is written to
                        // the command line instead of escaping the menu handler.
                        try
                        {
                            string lp = PredictionLog.FilePath;
                            if (!File.Exists(lp))
                            {

                                // The early return skips opening a folder that holds no log yet.
                                RhinoApp.WriteLine("No prediction log yet — it is written as new elements and windows are confirmed."); return;
                            }
                            // The whole file is read only to report how many rows it has.
                            RhinoApp.WriteLine($"Prediction log: {File.ReadAllLines(lp).Length} row(s) at {lp}");
                            // The log's containing folder is opened, not the file itself, through
                            // the shell's default handler.
                            Process.Start(new ProcessStartInfo { FileName = Path.GetDirectoryName(lp), UseShellExecute = true });
                        }
                        catch (Exception ex) { RhinoApp.WriteLine($"Log: {ex.Message}"); }
                    })
                    { Text = "Show prediction log…" });
                    menu.Items.Add(new SeparatorMenuItem());
                    menu.Items.Add(new ButtonMenuItem((_, __) => DeleteCurrentElement())
                        { Text = "Delete element" });
                    menu.Show(moreBtn);
                };

                // The element dropdown expands to fill the row, and the four buttons keep their
                // natural width.
                var elemRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(_elemDrop, expand: true),
                        _defineBtn, _linkSelBtn, _unlinkSelBtn, moreBtn,
                    },
                };

                var selGroup = new GroupBox { Text = "Selected object" };
                var selReadout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(4, 4) };
                selReadout.AddRow(_selInfo);
                selReadout.AddRow(elemRow);
                selGroup.Content = selReadout;

                // ---- filter ----
                _filter = new TextBox { PlaceholderText = "filter by name / kind / area" };
                // The element grid is refreshed on every text change, so the filter applies as the
                // user types.
                _filter.TextChanged += (s, e) => RefreshGrid();

                // This row is added to the outer layout above the tab control, not to the
                // Structure page, so Calculate, Tools and the preview checkbox stay visible on
                // every tab.
                var structTab = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(new Label { Text = "Elements", VerticalAlignment = VerticalAlignment.Center }, expand: true),
                        _profPreviewChk,
                        calcBtn,
                        toolsBtn,
                    },
                };

                // Preview profiles: toggles drawing the assigned beam sections on the linked members.
                _profPreviewChk.CheckedChanged += (s, e) => ToggleProfilePreview();

                // Unlike the row above, this filter row sits inside the Structure page and applies
                // only to the element grid.
                var tabRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(_filter, expand: true),
                        _autoSelectChk,
                    },
                };

                // Null when the embedded image is missing or fails to load; the logo row is then
                // skipped.
                var logo = LoadLogoView();

                // top row: [Project][project ▾][Database…][Save][↻][⚙]
                settingsBtn.Text = "⚙";
                // The button was created with the text "Settings…"; here it is reduced to a gear
                // symbol, and the tooltip carries the meaning.
                settingsBtn.ToolTip = "Project settings…";
                var reloadBtn = new Button { Text = "↻" };
                reloadBtn.ToolTip = "Reload the project from the database (or file), discarding unsaved changes in this panel";
                // Reload goes through RefreshFromStore, which the tooltip says discards unsaved
                // panel changes.
                reloadBtn.Click += (s, e) => RefreshFromStore();

                // The handler is attached after the dropdown's creation at the top, so filling the
                // list later raises OnProjSelected.
                _projDrop.SelectedIndexChanged += (s, e) => OnProjSelected();

                var projRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new Label { Text = "Project", VerticalAlignment = VerticalAlignment.Center },
                        new StackLayoutItem(_projDrop, expand: true),
                        dbBtn,
                        saveProjBtn,
                        reloadBtn,
                        settingsBtn,
                    },
                };

                var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(4, 6) };
                if (logo != null)
                {
                    // Expanding empty items on both sides keep the logo centred at any panel
                    // width.
                    layout.AddRow(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items = { new StackLayoutItem(null, true), logo, new StackLayoutItem(null, true) },
                    });
                }
                // The row order sets the vertical order: project row, header, selected-object
                // group, element toolbar, then the tabs.
                layout.AddRow(projRow);
                layout.AddRow(_hdr);
                layout.AddRow(selGroup);
                layout.AddRow(structTab);

                // ---- Structure tab ----
                var structPage = new DynamicLayout { Padding = new Padding(4), Spacing = new Size(4, 4) };
                structPage.AddRow(tabRow);
                // yscale gives the grid the page's spare height.
                structPage.Add(_grid, yscale: true);

                // ---- Glazing tab ----
                _glzFilter = new TextBox { PlaceholderText = "filter by name / area / material" };
                // The glazing grid is refreshed on every keystroke in its own filter, separate
                // from the element filter.
                _glzFilter.TextChanged += (s, e) => RefreshGlzGrid();

                _glzAutoSelectChk = new CheckBox { Text = "Select linked object", Checked = true };

                var upBtn = new Button { Text = "▲" };
                upBtn.ToolTip = "Move the selected window up — sets the order used by the glazing schedule, the report and the 2-D drawing.";
                var downBtn = new Button { Text = "▼" };
                downBtn.ToolTip = "Move the selected window down.";
                // -1 moves the selected window up and +1 moves it down; the tooltips say this
                // order feeds the schedule, report and drawing.
                upBtn.Click += (s, e) => MoveGlz(-1);
                downBtn.Click += (s, e) => MoveGlz(1);

                var glzToolRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(_glzFilter, expand: true),
                        upBtn,
                        downBtn,
                        _glzAutoSelectChk,
                    },
                };

                var glzPage = new DynamicLayout { Padding = new Padding(4), Spacing = new Size(4, 4) };
                glzPage.AddRow(glzToolRow);
                glzPage.Add(_glzGrid, yscale: true);

                // ---- Rigging tab ----
                if (_rigConduit == null)
                    _rigConduit = new RigConduit();
                // An existing conduit is reused rather than replaced; it is disabled and cleared
                // here so that no earlier rig drawing remains visible.
                _rigConduit.Enabled = false;
                _rigConduit.Clear();

                _rigSummary = new Label { Text = "No project loaded." };

                _rigPreviewBtn = new Button { Text = "Preview rigging" };
                _rigPreviewBtn.ToolTip = "Draw the rig on the model from the Table 8 dimensions, so a wrong I, J or B_CP is visible against the hull. Click again to turn it off.";
                _rigPreviewBtn.Click += (s, e) => ToggleRigPreview();

                var editRigBtn = new Button { Text = "Enter / edit rig…" };
                editRigBtn.ToolTip = "Enter or edit every ISO 12215-10 rig dimension here, including picking the mast base off the model. Writes the same project data the desktop app's Rigging page does.";
                editRigBtn.Click += (s, e) => EditRig();

                var editOnModelBtn = new Button { Text = "Edit on model" };
                editOnModelBtn.ToolTip = "Drop a draggable point on each rig node — masthead, hounds, boom end, stay feet, chainplate — so the rig can be set out with the gumball instead of typed. Then press Apply from model.";
                editOnModelBtn.Click += (s, e) => StartRigEdit();

                var applyFromModelBtn = new Button { Text = "Apply from model" };
                applyFromModelBtn.ToolTip = "Measure the dragged nodes back into the Table 8 dimensions and save them.";
                applyFromModelBtn.Click += (s, e) => ApplyRigFromModel();

                var rigReloadBtn = new Button { Text = "↻" };
                rigReloadBtn.ToolTip = "Re-read the rig from the project and redraw.";
                rigReloadBtn.Click += (s, e) =>
                {
                    // The summary is always rebuilt, but the model preview is redrawn only while
                    // the conduit is enabled, at the stored _rigBase.
                    RebuildRigSummary();
                    if (_rigConduit != null && _rigConduit.Enabled)
                        DrawRigPreview(_rigBase);
                };

                var rigPage = new DynamicLayout { Padding = new Padding(4), Spacing = new Size(4, 6) };
                rigPage.AddRow(new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        editRigBtn,
                        _rigPreviewBtn,
                        editOnModelBtn,
                        applyFromModelBtn,
                        rigReloadBtn,
                        new StackLayoutItem(null, true),
                    },
                });
                // The summary label is wrapped in a Scrollable so long rig text does not stretch
                // the panel.
                rigPage.AddRow(new Scrollable { Content = _rigSummary, Border = BorderType.None });

                // ---- the tabs: Structure / Glazing / Rigging. Switching tab rebuilds that tab's rows. ----
                _tabs = new TabControl();
                _tabs.Pages.Add(new TabPage { Text = "Structure", Content = structPage });
                _tabs.Pages.Add(new TabPage { Text = "Glazing", Content = glzPage });
                _rigTabPage = new TabPage { Text = "Rigging", Content = rigPage };
                // The Rigging page is kept in a field, unlike the other two pages, which are added
                // inline.
                _tabs.Pages.Add(_rigTabPage);
                _tabs.SelectedIndexChanged += (s, e) =>
                {
                    // Rigging is checked first, then Glazing, and anything else falls through to
                    // rebuilding the element rows; the selection readout is refreshed after
                    // whichever rebuild ran.
                    if (RiggingTab)
                        RebuildRigSummary();
                    else if (GlazingTab)
                        RebuildGlzRows();
                    else
                        RebuildRows();
                    RefreshSelection();
                };

                // The tab control is added last with yscale, so it takes the height left under the
                // fixed rows.
                layout.Add(_tabs, yscale: true);
                Content = layout;
            }

            // Every glazing column is read-only and shows the named GlzRow property as text.
            void GCol(string head, string prop)
            {
                _glzGrid.Columns.Add(new GridColumn
                {
                    HeaderText = head,
                    Editable = false,
                    DataCell = new TextBoxCell(prop),
                });
            }

            // Selection events are hooked only after all controls exist, because the handlers
            // update them.
            HookSelectionEvents();
            FLog("ctor done, scheduling restore");
            // AsyncInvoke runs RestoreLastSource on a later UI loop pass, after the constructor
            // has returned and the panel is built.
            Application.Instance.AsyncInvoke(RestoreLastSource);
        }



        /// <summary>
        /// Tries the sources in order: the remembered database, then the last project file, then a
        /// bundled example. Each project step runs only while _proj is still null, and the
        /// selection readout is refreshed at the end in every case.
        /// </summary>
        private void RestoreLastSource()
        {
            FLog("RestoreLastSource begin");

            // The DB and the PROJECT are independent: the project JSON is the primary
            // source and must load even when a (stale) DB path was remembered.
            var (dbPath, dbInstall) = LoadLastDbPath();
            var projPath = LoadLastProjectPath();   // independent of the DB path

            // The database opens only if its path is non-empty and the file exists; any exception
            // leaves no database and a -1 id, and loading moves on to the project file.
            if (!string.IsNullOrEmpty(dbPath) && File.Exists(dbPath))
            {
                try
                {
                    _db = new Database(dbPath);
                    RefreshDbProjects(dbInstall);
                }
                catch { _db = null; _dbId = -1; }
            }

            // Restore the last-loaded project JSON (only applies if that file still exists).
            if (_proj == null && !string.IsNullOrEmpty(projPath) && File.Exists(projPath))
                LoadProject(projPath);

            // first run → load the bundled example project, if present
            if (_proj == null)
            {
                // On a first run with nothing remembered, the example under the "examples" folder
                // is loaded if that file exists; otherwise the panel stays empty.
                string examplePath = Path.Combine(ProjectDir, "examples", "SF55_RINA_steel_7648.json");
                if (File.Exists(examplePath))
                    LoadProject(examplePath);
            }

            // This runs even when nothing loaded, so the readout matches the empty state.
            RefreshSelection();
            FLog("RestoreLastSource end");
        }

        /// <summary>
        /// Does nothing unless Verbose is set. Each message is appended as one line prefixed with a
        /// millisecond time of day, and write failures are ignored so logging never throws into a
        /// caller.
        /// </summary>
        internal static void FLog(string msg)
        {
            if (!CyroNiaPlugin.Verbose) return;
            try
            {
                File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        private static ImageView LoadLogoView()
        {
            try
            {
                // The logo is read from an embedded resource. If the resource is missing, the
                // stream is null and the method returns null; any exception while decoding also
                // returns null, and the caller then leaves the logo out.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyroNia.PanelLogo.png"))
                {
                    if (stream == null) return null;
                    return new ImageView { Image = new Bitmap(stream) };
                }
            }
            catch
            {
                return null;
            }
        }

    }
}
