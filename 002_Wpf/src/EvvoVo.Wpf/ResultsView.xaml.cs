/*
 * Runs the scantling engine on the bound project each time Bind is called and when the calculate
 * button is clicked. Element checks, hull girder checks and ISO material checks are flattened into
 * anonymous row objects for the grid. A one-line summary reports the acceleration, the material
 * factor, the row count, the exceeded count and any material failures. If the engine throws, only
 * the summary changes and the grid keeps its previous rows.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;

namespace EvvoVo.Wpf;

public partial class ResultsView : UserControl, IProjectView
{
    private Project? _project;

    public ResultsView() => InitializeComponent();

    public void Bind(Project p) { _project = p; Calculate(); }
    public void Commit(Project p) { }

    private void Calculate_Click(object sender, RoutedEventArgs e) => Calculate();

    private void Calculate()
    {
        if (_project is null) return;
        ProjectResult res;
        try { res = ScantlingEngine.Run(_project); }
        catch (Exception ex) { Summary.Text = "Engine error: " + ex.Message; return; }

        var rows = new List<object>();
        // Add is the local function at the end of this method, and it appends to rows.
        foreach (var er in res.ElementResults)
            foreach (var c in er.Checks) Add(er.Element.Name, c);
        if (res.Longitudinal is not null)
            foreach (var c in res.Longitudinal.Checks) Add("Hull girder", c);

        foreach (var m in res.MaterialChecks)
            rows.Add(new
            {
                Element = m.Material,
                Check = m.Rule,
                Required = "—",
                Actual = "—",
                Utilisation = "n/a",
                Pass = m.Status,
                m.Clause
            });

        Grid.ItemsSource = rows;

        // The factor label follows the rule set. ISO shows a design stress, RINA shows K, and any
        // other rule set shows f1 together with the wave coefficient.
        string factorText = _project.IsIso
            ? $"σd(plate) = {res.MaterialFactor:0.0} N/mm²"
            : _project.IsRina
            ? $"K = {res.MaterialFactor:0.000}"
            : $"f1 = {res.MaterialFactor:0.000}, C_W = {res.WaveCoefficient:0.00}";

        int matFails = res.MaterialChecks.FindAll(m => m.Status == "FAIL").Count;
        string matText = res.MaterialChecks.Count > 0
            ? $"    |    ISO 12215-3: {res.MaterialChecks.Count} material check(s)" +
              (matFails > 0 ? $", {matFails} FAIL" : "")
            : "";

        // The check count is rows.Count, so material rows are included. For example: "a_cg = 0.512
        // g    K = 1.000    |    12 checks, 2 exceeded".
        Summary.Text = $"{(_project.IsIso ? "n_CG" : "a_cg")} = {res.AcgG:0.000} g    {factorText}    |    {rows.Count} checks, {res.NExceeded} exceeded{matText}";

        void Add(string el, CheckResult c)
        {
            var ut = c.Utilisation;
            rows.Add(new
            {
                Element = el,
                Check = c.Name,
                Required = c.Required.ToString("0.###", CultureInfo.InvariantCulture) + " " + c.Unit,
                Actual = c.Actual.HasValue ? c.Actual.Value.ToString("0.###", CultureInfo.InvariantCulture) : "—",
                Utilisation = ut.HasValue ? (ut.Value * 100).ToString("0") + "%" : "n/a",
                Pass = !c.Passes.HasValue ? "-" : (c.Passes.Value ? "OK" : "EXCEEDED"),
                c.Clause
            });
        }
    }
}
