/*
 * Edits a project's vessel particulars, rule-set choice and per-rule parameters. Bind fills the
 * controls from a Project while _loading is set, so the change handlers do nothing, and Commit
 * writes the controls back into a Project. Inputs that belong to one rule set are kept per rule in
 * _stash: a rule change saves the live boxes under the old rule and refills them from the new
 * one's entry, and Commit stores the whole stash in RuleParamsByRule. Recompute commits into a
 * fresh Project and runs ScantlingEngine to preview the rule acceleration. The shaped-deck
 * profiles are shown as summaries, and a usable wet deck profile disables the single clearance
 * box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;

namespace EvvoVo.Wpf;

/// <summary>Ship data: vessel particulars, rule set and the shaped-deck profiles.</summary>
public partial class ShipDataView : UserControl, IProjectView
{
    /// <summary>
    /// Ship types offered unless the rule is ISO; RestoreStash and Bind swap ShipType.ItemsSource
    /// between this list and IsoShipTypes.
    /// </summary>
    static readonly string[] MelvenixShipTypes = { "passenger", "ferry", "cargo", "yacht", "service", "crew", "patrol" };
    static readonly string[] IsoShipTypes = { "motor", "sailing" };
    /// <summary>
    /// Hull types counted as multihull for row visibility, for NHulls = 2 in Commit and for taking
    /// BAcross as B_DK.
    /// </summary>
    static readonly string[] MultiHulls = { "twin_hull", "catamaran", "wave_piercer", "swath" };
    /// <summary>
    /// IsMultihull tests against this list, which holds the same four strings as MultiHulls.
    /// </summary>
    static readonly string[] MultiHullTypes = { "twin_hull", "catamaran", "wave_piercer", "swath" };
    /// <summary>
    /// True for the whole of Bind, so the TextChanged and SelectionChanged events raised while the
    /// boxes are filled neither stash, restore nor recompute.
    /// </summary>
    bool _loading;
    // rule-specific parameters per rule set (a rule change restores the input)
    readonly Dictionary<string, RuleParams> _stash = new();
    /// <summary>
    /// Set by Bind; Profile returns null and the clear button does nothing until then.
    /// </summary>
    Project? _project;
    /// <summary>
    /// The rule whose values are live in the boxes; OnRulesetChanged stashes under it before
    /// switching.
    /// </summary>
    string _currentRule = "";

    public ShipDataView()
    {
        InitializeComponent();
        ShipType.ItemsSource = MelvenixShipTypes;
        // No _loading check here because OnRulesetChanged makes its own.
        Ruleset.SelectionChanged += (s, e) => OnRulesetChanged();
        HullType.SelectionChanged += (s, e) => { if (!_loading) ApplyRulesetVisibility(); };
        Bwl1.TextChanged += (s, e) => { if (!_loading) UpdateBwlSum(); };
        // B feeds both the per-hull sum warning and the derived Bcb hint.
        B.TextChanged += (s, e) => { if (!_loading) { UpdateBwlSum(); ShowDerivedBcb(); } };
        BAcross.TextChanged += (s, e) => { if (!_loading) ShowDerivedBcb(); };
        Bcb.TextChanged += (s, e) => { if (!_loading) ShowDerivedBcb(); };
        Planing.Checked += (s, e) => { if (!_loading) ApplyRulesetVisibility(); };
        Planing.Unchecked += (s, e) => { if (!_loading) ApplyRulesetVisibility(); };
        ShipType.SelectionChanged += (s, e) => { if (!_loading) ApplyRulesetVisibility(); };
    }

    /// <summary>
    /// The wetdeck clearance is used only when no usable wet-deck profile exists; say so
    /// next to the box itself.
    /// </summary>
    void SetClearanceEnabled(bool on)
    {
        Wetdeck.IsEnabled = on;
        WetdeckOverridden.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        Wetdeck.ToolTip = on
            ? "Z_WDAx — height of the wet deck underside above the waterline, i.e. above the design waterline, not above the baseline. " +
              "Right for a flat bridgedeck, and the only route when working without Rhino."
            : "Not in use — the wet deck profile takes precedence and covers every station. " +
              "Clear the profile to enter a single clearance instead.";
    }

    // The three shaped-deck rows. Every profile shows a summary — point count, extent,
    // source — rather than the full table of x,z pairs. The pairs themselves are one click
    // away in a dialog, and Clear sits next to the profile it removes and confirms first.

    Profile2D? Profile(string key = "wetdeck") =>
        _project?.Profiles2D is { } p && p.TryGetValue(key, out var prof) ? prof : null;

    /// <summary>The three rows, keyed into the <c>Profiles2D</c> channel.</summary>
    ProfileUi[]? _profileUi;

    /// <summary>
    /// Built on first call and cached; the Info and Src TextBlocks are captured then, and
    /// ShowProfiles skips any row whose cells are null.
    /// </summary>
    ProfileUi[] ProfileRows() => _profileUi ??= new[]
    {
        new ProfileUi { Key = "wetdeck", Label = "Wet deck profile",
            Absent = "Define in Rhino, or enter a clearance above.",
            Derives = "F_WD at each element's station is this z minus the draught T.",
            Info = WetdeckProfInfo, Src = WetdeckProfSrc },
        new ProfileUi { Key = "keel", Label = "Keel / canoe body profile",
            Absent = "Define in Rhino. Otherwise a constant canoe body depth is used.",
            Derives = "Z_Tx at each element's station is this z minus the draught T, so it is negative below the waterline.",
            Info = KeelProfInfo, Src = KeelProfSrc },
        new ProfileUi { Key = "deck_at_side", Label = "Deck at side profile",
            Absent = "Define in Rhino. Otherwise the theoretical deck height is used.",
            Derives = "Deck at side height above the waterline is this z minus the draught T.",
            Info = DeckSideProfInfo, Src = DeckSideProfSrc },
    };

    /// <summary>Everything a reader needs at a glance; the value list lives behind the button.</summary>
    void ShowProfiles()
    {
        foreach (var row in ProfileRows())
        {
            if (row.Info is null || row.Src is null) continue;
            var p = Profile(row.Key);
            // A missing or unusable profile shows "not defined" in red plus the row's Absent hint.
            if (p is null || !p.IsUsable)
            {
                row.Info.Text = "not defined";
                row.Info.Foreground = System.Windows.Media.Brushes.Firebrick;
                row.Src.Text = row.Absent;
                continue;
            }
            // The z range is scanned from the points, while MinX and MaxX come from the profile;
            // points at z 1.2, 1.5 and 1.35 give "z 1.2–1.5".
            double zLo = double.MaxValue, zHi = double.MinValue;
            foreach (var pt in p.Points)
            {
                if (pt.Z < zLo) zLo = pt.Z;
                if (pt.Z > zHi) zHi = pt.Z;
            }
            row.Info.Text = $"{p.Points.Count} points · x {p.MinX:0.##}–{p.MaxX:0.##} m · " +
                            $"z {zLo:0.###}–{zHi:0.###} m above baseline";
            row.Info.Foreground = System.Windows.Media.Brushes.SeaGreen;
            row.Src.Text = p.Source ?? "";
        }
        // The wet deck profile, when usable, takes precedence and covers every station,
        // so a clearance entered alongside it does not apply. Grey the box rather than
        // leave it accepting a number the designer would believe was in effect.
        var wd = Profile("wetdeck");
        // The box is enabled exactly when there is no usable wetdeck profile, whichever of the
        // three rows changed.
        SetClearanceEnabled(wd is null || !wd.IsUsable);
    }

    /// <summary>
    /// Each button carries its profile key in Tag; a Tag that is not a string, or matches no row,
    /// gives null.
    /// </summary>
    ProfileUi? RowOf(object sender) =>
        ((FrameworkElement)sender).Tag is string key
            ? Array.Find(ProfileRows(), r => r.Key == key)
            : null;

    void ProfilePoints_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row is null) return;
        var p = Profile(row.Key);
        // A profile that is gone or unusable refreshes the summaries instead of opening the list.
        if (p is null || !p.IsUsable) { ShowProfiles(); return; }
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{row.Label} — x [m from aft], z [m above baseline]").AppendLine();
        // Listed in x order whatever order the points are stored in.
        foreach (var pt in p.Points.OrderBy(q => q.X))
            sb.AppendLine($"   {pt.X,8:0.###}   {pt.Z,8:0.###}");
        sb.AppendLine().AppendLine(p.Source ?? "").AppendLine();
        sb.AppendLine(row.Derives);
        sb.AppendLine("Values outside the sampled x range hold the nearest end.");
        MessageBox.Show(sb.ToString(), row.Label, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    void ProfileClear_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        // Without a project, a channel or an entry for the key there is nothing to remove and no
        // dialog is shown.
        if (row is null || _project?.Profiles2D is null || !_project.Profiles2D.ContainsKey(row.Key)) return;
        if (MessageBox.Show(
                "Remove the " + row.Label.ToLowerInvariant() + "?\n\n" + row.Absent,
                "Clear profile", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // ShowProfiles then re-enables the clearance box if the wet deck profile was the one
        // cleared.
        _project.Profiles2D.Remove(row.Key);
        ShowProfiles();
    }

    /// <summary>
    /// When Bcb is blank, show the value derived from the beam across hulls and the
    /// moulded breadth (BAcross − B/2), or what is still missing for it.
    /// </summary>
    void ShowDerivedBcb()
    {
        if (BcbDerived == null) return;
        // A positive Bcb hides the hint; blank, zero or unreadable text all read as 0 through D2
        // and count as blank.
        if (D2(Bcb) > 0) { BcbDerived.Text = ""; return; }
        var bdk = D2(BAcross);
        var b = D2(B);
        // BAcross 6 and B 4 give "derived 2 m"? No: 6 − 4/2 = 4, shown as "derived 4 m (6 − 2)";
        // requiring bdk > b/2 keeps the derived value positive.
        BcbDerived.Text = bdk > 0 && b > 0 && bdk > b / 2
            ? $"blank → derived {S(bdk - b / 2)} m  ({S(bdk)} − {S(b / 2)})"
            : "blank → needs beam across hulls and moulded breadth";
    }

    bool IsMultihull => MultiHullTypes.Contains(Combo(HullType, "") ?? "");

    void UpdateBwlSum()
    {
        bool mh = IsMultihull;
        BwlHint.Visibility = mh ? Visibility.Visible : Visibility.Collapsed;
        BwlSumRow.Visibility = mh ? Visibility.Visible : Visibility.Collapsed;
        Bwl1Label.Text = mh ? "0.25–0.70 LWL, per hull [m]:" : "0.25–0.70 LWL (= B_WL2) [m]:";
        if (!mh) return;

        var perHull = D2(Bwl1);
        // Per hull 1.8 with B 3.4 gives 3.6, which is over 3.4 and so shows the warning in red.
        var sum = perHull * 2;                 // two hulls
        var moulded = D2(B);
        string text = sum > 0 ? $"{sum:0.###}  (= 2 × {perHull:0.###})" : "—";
        // The 1e-9 margin keeps a sum exactly equal to B from warning.
        if (sum > 0 && moulded > 0 && sum > moulded + 1e-9)
            text += $"   ⚠ exceeds moulded breadth {moulded:0.###} m";
        BwlSum.Text = text;
        BwlSum.Foreground = sum > 0 && moulded > 0 && sum > moulded + 1e-9
            ? System.Windows.Media.Brushes.Firebrick
            : System.Windows.Media.Brushes.SeaGreen;
    }

    /// <summary>
    /// The rule name is the selected item's content text, empty with no selection; the StartsWith
    /// tests and the stash keys all use it.
    /// </summary>
    string SelectedRule => (Ruleset.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

    void OnRulesetChanged()
    {
        // SetCombo(Ruleset) in Bind raises this; the guard stops Bind's half-filled boxes from
        // being stashed, and Bind sets _currentRule itself.
        if (_loading) return;
        var prev = _currentRule;
        // The old rule's values must be read from the boxes before RestoreStash overwrites them.
        if (!string.IsNullOrEmpty(prev)) StashCurrent(prev);
        _currentRule = SelectedRule;
        RestoreStash(_currentRule);
        ApplyRulesetVisibility();
        Recompute();
    }

    void StashCurrent(string rule)
    {
        if (string.IsNullOrEmpty(rule)) return;
        // DN keeps a blank box as null and Combo with a null fallback keeps no selection as null,
        // so a restore can tell unset from zero.
        _stash[rule] = new RuleParams
        {
            Service = Combo(Service, null),
            ShipType = ShipType.SelectedItem as string,
            HsM = DN(Hs),
            DesignAcgG = DN(Designer),
            UseDesignerAcg = UseDesigner.IsChecked,
            IsoDesignCategory = Combo(IsoCat, null),
            SupportContourCs = DN(Cs),
        };
    }

    void RestoreStash(string rule)
    {
        // The list is swapped first so the membership test below checks against the new rule's
        // ship types.
        ShipType.ItemsSource = rule.StartsWith("ISO") ? IsoShipTypes : MelvenixShipTypes;
        // With no entry for the rule only the ship type is cleared; every other box keeps its
        // current text.
        if (!_stash.TryGetValue(rule, out var r) || r == null) { ShipType.SelectedItem = null; return; }
        SetCombo(Service, r.Service);
        ShipType.SelectedItem = (r.ShipType != null && ((string[])ShipType.ItemsSource).Contains(r.ShipType)) ? r.ShipType : null;
        // Hs keeps its current text when none was stashed, whereas Designer and Cs are blanked.
        Hs.Text = r.HsM.HasValue ? S(r.HsM.Value) : Hs.Text;
        Designer.Text = r.DesignAcgG.HasValue ? SB(r.DesignAcgG.Value) : "";
        UseDesigner.IsChecked = r.UseDesignerAcg ?? false;
        SetCombo(IsoCat, r.IsoDesignCategory);
        Cs.Text = r.SupportContourCs.HasValue ? SB(r.SupportContourCs.Value) : "";
    }

    void ApplyRulesetVisibility()
    {
        var rule = SelectedRule;
        bool rina = rule.StartsWith("RINA");
        bool iso = rule.StartsWith("ISO");
        // Any rule not starting with RINA or ISO, an empty one included, gets the Melvenix rows.
        bool melvenix = !rina && !iso;
        var vis = Visibility.Visible; var hid = Visibility.Collapsed;

        // visibility only — values are never touched here
        ServiceRow.Visibility = melvenix ? vis : hid;
        ShipTypeRow.Visibility = (melvenix || iso) ? vis : hid;
        HsRow.Visibility = melvenix ? vis : hid;
        DesignerRow.Visibility = iso ? hid : vis;
        UseDesigner.Visibility = iso ? hid : vis;
        AcgLabel.Text = iso ? "Vertical accel. nCG:" : "Vertical rule accel. aCG:";
        CsRow.Visibility = rina ? vis : hid;
        IsoCatRow.Visibility = iso ? vis : hid;
        Bwl0Row.Visibility = melvenix ? vis : hid;
        Bwl2Row.Visibility = melvenix ? vis : hid;
        Bwl3Row.Visibility = melvenix ? vis : hid;

        var hull = Combo(HullType, "") ?? "";
        BAcrossRow.Visibility = MultiHulls.Contains(hull) ? vis : hid;
        // The beam-across row needs only a multihull; the remaining multihull rows need a
        // multihull under an ISO rule as well.
        bool multi = MultiHulls.Contains(hull) && SelectedRule.StartsWith("ISO");
        BbhRow.Visibility = multi ? vis : hid;
        BwdRow.Visibility = multi ? vis : hid;
        TcRow.Visibility = multi ? vis : hid;
        WetdeckRow.Visibility = multi ? vis : hid;
        WetdeckProfRow.Visibility = multi ? vis : hid;
        KeelProfRow.Visibility = multi ? vis : hid;
        DeckSideProfRow.Visibility = multi ? vis : hid;
        BcbRow.Visibility = multi ? vis : hid;
        HullMassRow.Visibility = multi ? vis : hid;
        WetDeckLenRow.Visibility = multi ? vis : hid;
        CrossbeamRow.Visibility = multi ? vis : hid;
        // Refreshed here so the hint matches the boxes even while its row is hidden.
        ShowDerivedBcb();
        // The chine height is asked for on planing multihulls only.
        ZcRow.Visibility = multi && Planing.IsChecked == true ? vis : hid;

        // Also sets the B_WL label and sum row for the current hull type.
        UpdateBwlSum();
    }

    public void Bind(Project p)
    {
        // Cleared only after every box is filled, just before Recompute.
        _loading = true;
        var v = p.Vessel;
        // The previous project's entries are dropped; the stash holds exactly this project's
        // per-rule parameters.
        _stash.Clear();
        foreach (var kv in p.RuleParamsByRule) _stash[kv.Key] = kv.Value;

        Name.Text = v.Name;
        Register.Text = p.ReportProjectNo;
        Comments.Text = p.Notes;
        SetCombo(Ruleset, p.Ruleset);
        SetCombo(HullType, v.HullType);
        SetCombo(IsoCat, p.IsoDesignCategory);
        SetCombo(Service, p.Service);
        // Chosen by p.IsIso here, while RestoreStash chooses by the "ISO" prefix of the rule name.
        ShipType.ItemsSource = p.IsIso ? IsoShipTypes : MelvenixShipTypes;
        ShipType.SelectedItem = ((string[])ShipType.ItemsSource).Contains(p.ShipType) ? p.ShipType : null;
        Planing.IsChecked = p.Planing;
        UseDesigner.IsChecked = p.UseDesignerAcg;

        L.Text = SB(v.L); Lhull.Text = SB(v.L); B.Text = SB(v.B); D.Text = SB(v.D); T.Text = SB(v.T);
        // Left blank when BDk equals B or is not positive; Commit then writes B back as BDk, so
        // single hull B 4 with BDk 4 round-trips as 4.
        BAcross.Text = SB(v.BDk > 0 && v.BDk != v.B ? v.BDk : 0);
        Bbh.Text = SB(v.BeamBetweenHullsM);
        Bwd.Text = SB(v.WetdeckBeamM);
        Tc.Text = SB(v.CanoeBodyDraughtM);
        Zc.Text = SB(v.ChineHeightM);
        Bcb.Text = SB(v.BeamCbM);
        HullMass.Text = SB(v.HullMassKg);
        WetDeckLen.Text = SB(v.WetDeckLengthM);
        CrossbeamCount.Text = v.CrossbeamCount > 0
            ? v.CrossbeamCount.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        Wetdeck.Text = SB(p.WetdeckClearanceM);
        Disp.Text = SB(v.DisplacementT); Cb.Text = SB(v.BlockCoeff);
        V.Text = SB(v.VMaxKn); Cs.Text = SB(v.SupportContourCs);
        Deadrise.Text = SB(v.DeadriseCgDeg);
        // Hs comes from the first operating point, 0.25 if there is none; S rather than SB, so a
        // zero shows as "0".
        Hs.Text = S(p.OperationalProfile.Count > 0 ? p.OperationalProfile[0].HsM : 0.25);
        Designer.Text = SB(p.DesignAcgG);
        Spacing.Text = SB(p.DefaultSpacingM);
        FrameSpacing.Text = SB(p.FrameSpacingM);
        UseFrameDefault.IsChecked = p.UseFrameSpacing;
        _project = p;    // BEFORE ShowProfiles: it reads the channel through Profile()
        ShowProfiles();

        DefMat.ItemsSource = p.Materials.Select(m => m.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        DefMat.SelectedItem = p.DefaultMaterial;
        // A default material not among the named materials is still shown as typed text.
        if (DefMat.SelectedItem == null) DefMat.Text = p.DefaultMaterial;

        Bwl0.Text = SB(BwlAt(v, 0));
        Bwl1.Text = SB(BwlAt(v, 1));
        Bwl2.Text = SB(BwlAt(v, 2));
        Bwl3.Text = SB(BwlAt(v, 3));

        // Set directly, since OnRulesetChanged returned early while loading.
        _currentRule = p.Ruleset;
        ApplyRulesetVisibility();
        _loading = false;
        Recompute();
    }

    public void Commit(Project p)
    {
        var v = p.Vessel;
        v.Name = Name.Text;
        p.ReportProjectNo = Register.Text;
        p.Notes = Comments.Text;
        // With nothing selected, each Combo(…, null) ?? keeps the project's existing value.
        p.Ruleset = Combo(Ruleset, null) ?? p.Ruleset;
        v.HullType = Combo(HullType, null) ?? v.HullType;
        p.IsoDesignCategory = Combo(IsoCat, null) ?? p.IsoDesignCategory;
        p.Service = Combo(Service, null) ?? p.Service;
        p.ShipType = ShipType.SelectedItem as string ?? p.ShipType;
        // An indeterminate checkbox (null) is stored as planing.
        p.Planing = Planing.IsChecked ?? true;
        p.UseDesignerAcg = UseDesigner.IsChecked ?? false;

        v.L = D2(L); v.B = D2(B); v.D = D2(D); v.T = D2(T);
        v.DisplacementT = D2(Disp); v.BlockCoeff = D2(Cb);
        v.VMaxKn = D2(V);
        v.SupportContourCs = D2(Cs);
        v.DeadriseCgDeg = D2(Deadrise);
        p.DesignAcgG = D2(Designer);
        p.DefaultSpacingM = D2(Spacing);
        var fs = D2(FrameSpacing);
        // A blank or non-positive frame spacing keeps the previous value.
        if (fs > 0) p.FrameSpacingM = fs;
        p.UseFrameSpacing = UseFrameDefault.IsChecked ?? true;
        p.DefaultMaterial = (DefMat.SelectedItem as string) ?? DefMat.Text ?? p.DefaultMaterial;

        v.BwlAreas = new List<double> { D2(Bwl0), D2(Bwl1), D2(Bwl2), D2(Bwl3) };
        var nHullsC = MultiHulls.Contains(v.HullType) ? 2 : 1;
        v.NHulls = nHullsC;
        // Bwl1 1.8 on a catamaran gives BWL = BWL2 = 3.6; on a single hull, 1.8.
        v.BWL = v.BWL2 = D2(Bwl1) * nHullsC;                  // 0.25–0.70 LWL, per hull

        p.WetdeckClearanceM = D2(Wetdeck);
        v.BeamBetweenHullsM = D2(Bbh);
        v.WetdeckBeamM = D2(Bwd);
        v.CanoeBodyDraughtM = D2(Tc);
        v.ChineHeightM = D2(Zc);
        v.BeamCbM = D2(Bcb);
        v.HullMassKg = D2(HullMass);
        v.WetDeckLengthM = D2(WetDeckLen);
        // Invariant integer parse; unreadable, zero or negative text stores 0.
        v.CrossbeamCount = int.TryParse(CrossbeamCount.Text,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var cb) && cb > 0 ? cb : 0;
        // Multihull: the breadth across the hulls, when given, is B_DK.
        // Single hull: B is the breadth.
        var bdk = D2(BAcross);
        // A catamaran with BAcross 6 gets BDk 6; with the box blank, or on a single hull, BDk is
        // B.
        v.BDk = nHullsC > 1 && bdk > 0 ? bdk : D2(B);

        // The first operating point carries Hs; create it at Vmax when there is none.
        var hs = D2(Hs);
        // Only the first operating point's Hs is edited; an empty profile gets one point at Vmax.
        if (p.OperationalProfile.Count == 0)
            p.OperationalProfile.Add(new OperationalPoint { SpeedKn = v.VMaxKn, HsM = hs, Label = "Vmax" });
        else p.OperationalProfile[0].HsM = hs;

        // Store the live, restored parameters under the now-active rule.
        StashCurrent(p.Ruleset);
        p.RuleParamsByRule = new Dictionary<string, RuleParams>(_stash);
    }

    void Compute_Click(object sender, RoutedEventArgs e) => Recompute();

    void Recompute()
    {
        try
        {
            // The fresh Project keeps a preview from changing the bound project, though Commit's
            // StashCurrent still writes into _stash.
            var p = new Project();
            Commit(p);
            var res = ScantlingEngine.Run(p);
            // 1.2 g is shown as "1.200 g (11.77 m/s²)".
            AcgRule.Text = $"{res.AcgG:0.000} g   ({res.AcgG * 9.81:0.00} m/s²)";
        }
        catch { AcgRule.Text = ""; }
    }

    /// <summary>
    /// Indexes past the stored list read as 0, shown as a blank box by SB.
    /// </summary>
    static double BwlAt(Vessel v, int i) => i < v.BwlAreas.Count ? v.BwlAreas[i] : 0;
    /// <summary>
    /// Up to three decimals, invariant: 2.50 gives "2.5", 1.23456 gives "1.235".
    /// </summary>
    static string S(double x) => x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Evaluates simple arithmetic typed into a box: + − * / and brackets, with a comma or
    /// a point as decimal separator. A plain number comes back with
    /// <paramref name="wasExpression"/> false; anything that does not evaluate gives 0.
    /// </summary>
    internal static double Expr(string text, out bool wasExpression)
    {
        wasExpression = false;
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var s = text.Trim();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // A plain number returns here with wasExpression false; the second try lets "3,5" read as
        // 3.5.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, inv, out var plain)
            || double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Any, inv, out plain))
            return plain;

        // Recursive descent: Sum handles + and −, Term * and /, Factor signs and brackets, Number
        // digits and points; "2*(1,5+0.5)" becomes "2*(1.5+0.5)" and gives 4.
        s = s.Replace(',', '.').Replace(" ", "");
        int i = 0;
        bool ok = true;

        double Number()
        {
            int start = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            // No digits at the cursor, as in "2+" or "*3", marks failure.
            if (i == start) { ok = false; return 0; }
            if (!double.TryParse(s.Substring(start, i - start), System.Globalization.NumberStyles.Any, inv, out var n))
            { ok = false; return 0; }
            return n;
        }

        double Factor()
        {
            // Signs recurse, so "--2" is 2 and "-(1+1)" is −2.
            if (i < s.Length && (s[i] == '+' || s[i] == '-'))
            {
                bool negative = s[i] == '-';
                i++;
                var f = Factor();
                return negative ? -f : f;
            }
            if (i < s.Length && s[i] == '(')
            {
                i++;
                var inner = Sum();
                if (i < s.Length && s[i] == ')') { i++; return inner; }
                // A missing ')' marks failure, but parsing goes on so the end check discards the
                // result.
                ok = false;
                return inner;
            }
            return Number();
        }

        double Term()
        {
            var acc = Factor();
            while (i < s.Length && (s[i] == '*' || s[i] == '/'))
            {
                char op = s[i++];
                var rhs = Factor();
                if (op == '*') acc *= rhs;
                else
                {
                    // A divisor within 1e-12 of zero fails the whole expression instead of giving
                    // infinity.
                    if (Math.Abs(rhs) < 1e-12) { ok = false; return 0; }
                    acc /= rhs;
                }
            }
            return acc;
        }

        double Sum()
        {
            var acc = Term();
            while (i < s.Length && (s[i] == '+' || s[i] == '-'))
            {
                char op = s[i++];
                var rhs = Term();
                acc = op == '+' ? acc + rhs : acc - rhs;
            }
            return acc;
        }

        var result = Sum();
        // Leftover characters, such as the x in "2x", leave i short of the length and give 0.
        if (!ok || i != s.Length || double.IsNaN(result) || double.IsInfinity(result)) return 0;
        wasExpression = true;
        return result;
    }

    static double DX(TextBox t)
    {
        // Returns Expr's value and drops the expression flag.
        return Expr(t.Text, out _);
    }

    /// <summary>
    /// Give a blurred box back a plain number to edit again.
    /// </summary>
    void ResolveExpression(TextBox t)
    {
        if (t is null || _loading) return;
        double v = Expr(t.Text, out bool was);
        // Plain numbers and text that does not evaluate are left as typed.
        if (!was) return;                                   // not an expression: leave it
        // The tooltip keeps the original expression after the box is replaced by its value.
        t.ToolTip = "was: " + t.Text;                       // breadcrumb: what it said before
        t.Text = S(v);
    }

    /// <summary>
    /// Zero shows as blank, so unset values leave empty boxes and read back as 0 through D2.
    /// </summary>
    static string SB(double x) => x == 0 ? "" : S(x);

    /// <summary>
    /// Reads a box as a number, invariant culture first, then the current culture;
    /// blank or unreadable gives 0.
    /// </summary>
    static double D2(TextBox t) =>
        double.TryParse(t.Text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
        || double.TryParse(t.Text, out v) ? v : 0;

    /// <summary>
    /// Null distinguishes "was not entered" from "was zero".
    /// </summary>
    static double? DN(TextBox t)
    {
        // Blank or unreadable text gives null; "0" gives 0.
        if (!double.TryParse(t.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v)
            && !double.TryParse(t.Text, out v))
            return null;
        return v;
    }

    static void SetCombo(ComboBox c, string? value)
    {
        // Items are matched on content text, and a null value matches an item with empty content.
        foreach (var item in c.Items.OfType<ComboBoxItem>())
            if ((item.Content?.ToString() ?? "") == (value ?? ""))
            { c.SelectedItem = item; return; }
        // No match leaves the combo with no selection rather than keeping the old one.
        c.SelectedItem = null;
    }

    static string? Combo(ComboBox c, string? fallback) =>
        (c.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? fallback;

    /// <summary>One profile, as the three rows present it: the buttons need both cells.</summary>
    sealed class ProfileUi
    {
        /// <summary>
        /// Key indexes Profiles2D; Absent is shown when the profile is missing and in the clear
        /// confirmation; Derives ends the points dialog.
        /// </summary>
        public string Key = "", Label = "", Absent = "", Derives = "";
        public TextBlock? Info, Src;
    }
}
