using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Input.Custom;

namespace CyroNia;

/// <summary>
/// The rigging dialog — same fields as the desktop app's Rigging page, which
/// write the same project data.
///
/// All values display and edit in METRES.
/// </summary>
public class RigDialog : Dialog<bool>
{
	/// <summary>Field order, layout and tooltips. The standard's notation is kept
	/// in the label because that is what the author reads off the rule book.</summary>
	private static readonly (string Group, string K, string Label, string Tip)[] Fields =
	{
		("Sail plan", "I_m",       "I  hounds height [m]",
			"Height of the mast/forestay intersection above H_BI."),
		("Sail plan", "J_m",       "J  foretriangle base [m]",
			"Mast front to the forestay/deck intersection."),
		("Sail plan", "P_m",       "P  mainsail hoist [m]",
			"Mainsail head above the boom, full mainsail."),
		("Sail plan", "E_m",       "E  mainsail foot [m]", ""),
		("Sail plan", "k_LP",      "k_LP  foresail ratio",
			"A_F1/(I x J) — actual foresail area over the 100% foretriangle. 1.0 = no "
			+ "overlap; Annex E uses 1.2. NOT the sailmaker's LP/J percentage."),
		("Sail plan", "k_roach",   "k_ROACH  roach factor",
			"Projected mainsail area over 0.5 x P x E. 1.0 triangular."),
		("Attachment", "H_BI_m",    "H_BI  deck at mast [m]",
			"Hull/deck connection above the waterline at the mast front, loaded. "
			+ "Every rig height is measured from here."),
		("Attachment", "B_AS_m",    "B_AS  boom above H_BI [m]", ""),
		("Attachment", "E_S_m",     "E_S  mainsheet arm [m]",
			"Mainsheet pull aft of the front of E. Clause 8 divides the leech force by "
			+ "E_S/E to get the sheet load."),
		("Attachment", "L_BS_m",    "L_BS  backstay foot [m]",
			"Aft of the mast front, at H_BI level."),
		("Attachment", "L_RBS_m",   "L_RBS  runner foot [m]", ""),
		("Attachment", "L_ASH_m",   "L_ASH  shroud aft foot [m]",
			"Without it the shrouds are drawn athwartships, which is the one thing a "
			+ "swept-shroud rig is not."),
		("Attachment", "B_CP_m",    "B_CP  chainplate beam [m]",
			"Port to starboard. Sets the chainplate pull and the mast compression from "
			+ "heel — and the GLC 2 rig load for the cross-structure check."),
		("Attachment", "beta_m_deg","beta_m  mast aft rake [deg]",
			"Moves the mainsail centre of effort aft. Does not change the design moment."),
		("Stability", "GZ30_m",   "GZ_30  righting lever [m]",
			"Monohulls, at 30 deg heel in the loaded condition, off the stability curve."),
		("Stability", "V_CG_m",   "V_CG above canoe body [m]",
			"Multihulls. From the BOTTOM of the canoe body. Blank defaults to "
			+ "0.8 x H_BI + T_C, the default Annex E Table E.2 row 31 states."),
		("Stability", "n_PH",     "n_PH  persons hiking",
			"75 kg each. Blank (0) is BELOW the standard's own default of 0.6 x the crew "
			+ "limit. Crew RAISE M_RUP, and in case a M_D = M_RUP, so blank understates "
			+ "the design load rather than erring safe."),
		("Stability", "h_CLR_m",  "h_CLR below WL [m]",
			"Centre of lateral resistance. Blank defaults to 0.5 x T_MAX, per Annex E "
			+ "Table E.2 row 30."),
		("Standing rigging", "k_SAGF",   "k_SAGF  forestay sag factor",
			"From Table 10; Annex E uses 0.02. The whole forestay chain scales as 1/k_SAGF, "
			+ "so blank means no forestay load rather than a guessed one."),
		("Standing rigging", "beta1_deg", "beta_1  upper shroud angle [deg]",
			"From the vertical, seen from ahead. Annex E uses 12.2."),
		("Standing rigging", "beta2_deg", "beta_2  lower shroud angle [deg]",
			""),
	};

	/// <summary>View-only block. Model coordinates converted to metres — only the
	/// rig preview reads them.</summary>
	private static readonly (string K, string Label)[] ViewFields =
	{
		("view_mast_x_m", "Mast base X [m]"),
		("view_mast_y_m", "Mast base Y [m]"),
		("view_mast_z_m", "Mast base Z [m], deck level"),
	};

	private readonly JsonObject _rig;
	private readonly double _toM;
	private readonly Dictionary<string, TextBox> _box = new(StringComparer.Ordinal);

	public RigDialog(JsonObject rig, double toM, bool multihull, bool sailing)
	{
		// A null rig gets a fresh node. Callers must read it back through Rig, because their own
		// reference stays null.
		_rig = rig ?? new JsonObject();
		// toM converts model units to metres. A non-positive value falls back to 1, which treats
		// model units as metres.
		_toM = toM <= 0 ? 1.0 : toM;

		Title = "Rigging — EN ISO 12215-10";
		Padding = new Padding(8);
		Resizable = true;
		MinimumSize = new Size(460, 560);

		var outer = new DynamicLayout { Spacing = new Size(6, 8) };

		var note = new Label
		{
			Text = "All values in metres. These are the same fields as the desktop app's\n"
				+ "Rigging page and write the same project data.",
			TextColor = Colors.Gray,
		};
		outer.Add(note);

		if (!sailing)
		{
			// Say so, but keep the fields: switching to sailing and back must not
			// lose a rig the author had already entered.
			outer.Add(new Label
			{
				Text = "Type of service is not sailing, so EN ISO 12215-10 does not "
					+ "apply.\nThe fields stay editable — switching to sailing and back must not\n"
					+ "lose a rig that was already entered.",
				TextColor = Colors.Gray,
			});
		}

		// A group box is emitted whenever the group name changes. Entries of one group in Fields
		// must therefore stay contiguous, or that group is split into two boxes.
		DynamicLayout grp = null;
		string current = null;
		void FlushGroup()
		{
			if (grp != null)
				outer.Add(new GroupBox { Text = current, Content = grp, Padding = new Padding(6) });
		}
		foreach (var (g, k, label, tip) in Fields)
		{
			// Multihull switches the stability input: show only the one that applies.
			if (multihull && k == "GZ30_m") continue;
			if (!multihull && k == "V_CG_m") continue;
			if (g != current)
			{
				FlushGroup();
				current = g;
				grp = new DynamicLayout { Spacing = new Size(6, 3) };
			}
			// A stored 0 and a missing key both show as blank, and Apply writes a blank back as 0.
			var tb = new TextBox { Text = Fmt(GetD(_rig[k])), Width = 110 };
			if (!string.IsNullOrEmpty(tip)) tb.ToolTip = tip;
			_box[k] = tb;
			var lab = new Label { Text = label, VerticalAlignment = VerticalAlignment.Center };
			if (!string.IsNullOrEmpty(tip)) lab.ToolTip = tip;
			grp.AddRow(lab, tb);
		}
		FlushGroup();

		// ---- mast position on the model -------------------------------------
		var vg = new DynamicLayout { Spacing = new Size(6, 3) };
		vg.Add(new Label
		{
			Text = "Used by nothing here — no load, no stress, no scantling. Only the\n"
				+ "rig preview reads these. Z is the DECK at the mast front, the level\n"
				+ "H_BI is measured up from, NOT the waterline.",
			TextColor = Colors.Gray,
		});
		foreach (var (k, label) in ViewFields)
		{
			var tb = new TextBox { Text = Fmt(GetD(_rig[k])), Width = 110 };
			_box[k] = tb;
			vg.AddRow(new Label { Text = label, VerticalAlignment = VerticalAlignment.Center }, tb);
		}
		var pick = new Button { Text = "Pick mast base on the model…" };
		pick.Click += (s, e) => PickBase();
		vg.AddRow(pick);
		outer.Add(new GroupBox { Text = "Mast position on the model — for viewing only", Content = vg,
			Padding = new Padding(6) });

		// ---- buttons --------------------------------------------------------
		var save = new Button { Text = "Save" };
		// Apply runs only on Save. Cancel leaves the node as it was and also discards a picked
		// mast base, because PickBase writes only to the text boxes.
		save.Click += (s, e) => { Apply(); Close(true); };
		var cancel = new Button { Text = "Cancel" };
		cancel.Click += (s, e) => Close(false);
		DefaultButton = save;
		AbortButton = cancel;

		outer.Add(new StackLayout
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Items = { new StackLayoutItem(null, true), cancel, save },
		});

		Content = new Scrollable { Content = outer, Border = BorderType.None };
	}

	/// <summary>
	/// Hide the dialog, let the author click the mast base on the model, show the
	/// dialog again. A point the author clicks is not a number they can mistype.
	/// </summary>
	private void PickBase()
	{
		var doc = RhinoDoc.ActiveDoc;
		if (doc == null) return;
		// The dialog is hidden so the viewport can take the click. The finally block shows it
		// again on every exit, including an escaped pick.
		Visible = false;
		try
		{
			var gp = new GetPoint();
			gp.SetCommandPrompt("Mast base — the DECK at the mast front (H_BI level)");
			// Any result other than a point, such as Escape, leaves all three boxes unchanged.
			if (gp.Get() != Rhino.Input.GetResult.Point) return;
			var p = gp.Point();
			// Model units → metres. Invariant: a comma would be read as a
			// THOUSAND separator, not a decimal point.
			_box["view_mast_x_m"].Text = Fmt(p.X * _toM);
			_box["view_mast_y_m"].Text = Fmt(p.Y * _toM);
			_box["view_mast_z_m"].Text = Fmt(p.Z * _toM);
		}
		finally
		{
			Visible = true;
		}
	}

	/// <summary>
	/// Write the fields back into the rig node. Text was FORMATTED on the way in
	/// and is PARSED on the way out, so an untouched field round-trips.
	/// </summary>
	private void Apply()
	{
		// Every box is written, including the view-only ones, and each value replaces the key's
		// old node as a plain number.
		foreach (var kv in _box)
			_rig[kv.Key] = ParseOr0(kv.Value.Text);
	}

	/// <summary>The edited node.</summary>
	public JsonObject Rig => _rig;

	private static double GetD(JsonNode n)
	{
		if (n == null) return 0;
		// GetValue<double> throws when the node holds a string or another kind. The fallback
		// parses its text, and anything unreadable becomes 0.
		try { return n.GetValue<double>(); }
		catch
		{
			return double.TryParse(n.ToString(), NumberStyles.Any,
				CultureInfo.InvariantCulture, out var v) ? v : 0;
		}
	}

	/// <summary>
	/// Zero shows as blank. Up to four decimals are kept, so 17.59123 shows as "17.5912" and 17.5
	/// as "17.5".
	/// </summary>
	private static string Fmt(double v) => v == 0 ? "" : v.ToString("0.####", CultureInfo.InvariantCulture);

	private static double ParseOr0(string t)
	{
		// Blank reads as 0, matching Fmt, which shows 0 as blank.
		if (string.IsNullOrWhiteSpace(t)) return 0;
		t = t.Trim();
		// NumberStyles.Float allows no group separator, so "17,59" fails here and reaches the
		// comma replacement below as 17.59.
		if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return v;
		// A German/Italian author types 17,59 — a decimal COMMA is common and must
		// not silently read as 0, which would drop the sailing load.
		if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
		// Text that still does not parse is stored as 0.
		return 0;
	}
}
