/*
 * Declares the state of a panel that lists elements, glazings and rigging from a loaded project,
 * along with constants for running a Python interpreter and for setting and user-data keys. The
 * fields hold the parsed project JSON, its element and glazing arrays, a database handle with an
 * id and stamp, grid rows and their filtered views, and selection and prediction values. Which tab
 * is active is read from the tab control's index rather than stored separately.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Eto.Forms;
using EvvoVo.Data;
using Rhino.Geometry;

namespace CyroNia
{
    /// <summary>CyroNia — live on-surface panel: pick an element, see its scantling figures.</summary>
    [Guid("d3c8f1a4-6b22-4e90-8a17-2f9b4c0d5e61")]
    public partial class ScantlingPanel : Panel
    {
        private const string PythonExe = "python";
        private const string ProjectDir = @"D:\Dokumanlar\Claude\Projects\MELVENIX Ruler";
        /// <summary>
        /// Being internal, other types in the assembly can read the same key.
        /// </summary>
        internal const string UserKey = "scantling_element";

        // ---- live profile preview ----
        private readonly CheckBox _profPreviewChk;
        private ProfileConduit _profConduit;

        private JsonNode _proj;
        private JsonArray _els;
        private string _projPath;
        private Database _db;
        private long _dbId;
        private string _dbStamp;
        // project ship picker
        private readonly DropDown _projDrop;
        private bool _suspendProj;

        private double _L;
        private readonly ObservableCollection<Row> _rows;   // backing store for the grid
        private List<Row> _view;                            // filtered/sorted rows the grid displays
        private readonly Label _hdr;
        private string _hdrPrefix;
        private GridView _grid;

        // ---- Glazings tab ----
        private GridView _glzGrid;
        private TabControl _tabs;            // Elements | Glazings | Rigging
        private TextBox _glzFilter;
        private CheckBox _glzAutoSelectChk;
        private readonly ObservableCollection<GlzRow> _glzRows;
        private List<GlzRow> _glzView;
        private JsonArray _glz;
        /// <summary>
        /// One declaration holds six string keys; each is a compile-time constant.
        /// </summary>
        private const string GlzMatKey = "glz_material", GlzShapeKey = "glz_shape", GlzEdgeKey = "glz_edge",
                             GlzConstrKey = "glz_construction", GlzFlangeKey = "glz_flange_mm", GlzFlangeOnKey = "glz_flange_on";

        // ---- Rigging tab ----
        private static RigConduit _rigConduit;
        private TabPage _rigTabPage;
        private Label _rigSummary;
        private Button _rigPreviewBtn;
        private Point3d _rigBase;

        private TextBox _filter;
        private string _pressureArea;
        private bool _havePred;
        private string _predKind;
        private string _predArea;
        private double _predHw;
        private readonly Label _selInfo;
        private readonly DropDown _elemDrop;
        private Button _linkSelBtn;
        private Button _unlinkSelBtn;
        private Button _defineBtn;
        private Guid _selId;
        private bool _eventsHooked;
        private UITimer _selTimer;
        private bool _suspendGrid;

        private CheckBox _autoSelectChk;
        private bool _defining;
        private const string LastProjectKey = @"last_project";
        private const string LastDbKey = @"last_db";
        private const string LastDbIdKey = @"last_db_id";

        /// <summary>
        /// Reads the GUID from the class's Guid attribute, so changing that attribute changes this
        /// id.
        /// </summary>
        public static Guid PanelId
        {
            get { return typeof(ScantlingPanel).GUID; }
        }

        private bool GlazingTab
        {
            // Returns false while _tabs is still null, so it can be checked before the tabs are
            // built; index 1 matches the Glazings position in the tab order.
            get { return _tabs != null && _tabs.SelectedIndex == 1; }
        }

        private bool RiggingTab
        {
            // Index 2 is the Rigging tab, so reordering the tabs means updating both index checks.
            get { return _tabs != null && _tabs.SelectedIndex == 2; }
        }
    }
}
