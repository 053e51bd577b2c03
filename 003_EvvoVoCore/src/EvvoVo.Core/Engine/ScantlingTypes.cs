/*
 * Holds the result records the scantling checks fill in. A CheckResult carries required and actual
 * values, derives utilisation and pass/fail from them, and keeps formulas, detail values and notes
 * for reporting. Element, longitudinal and global results each group lists of CheckResult, and
 * ProjectResult gathers them with project-wide values and counts the failed element checks.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvvoVo.Core.Engine
{
    /// <summary>One clause check. The utilisation is <c>Required/Actual</c>, so values above
    /// 1.0 indicate a shortfall.</summary>
    public class CheckResult
    {
        public string Name { get; set; } = "";
        public string Quantity { get; set; } = "";   // e.g. "section modulus"
        public string Unit { get; set; } = "";       // "cm³"
        public string Clause { get; set; } = "";
        public double Required { get; set; }
        /// <summary>
        /// Null means no actual value was supplied, and it makes Utilisation and Passes null too.
        /// </summary>
        public double? Actual { get; set; }
        /// <summary>The allowable stress the check was run against, when one applies.</summary>
        public double? AllowableStress { get; set; }
        public double? Pressure { get; set; }

        /// <summary>Required/Actual; <b>null when Actual is 0 or not reported</b>.</summary>
        public double? Utilisation
            => Actual.HasValue && Actual.Value != 0 ? Required / Actual.Value : (double?)null;

        /// <summary>True when Utilisation is at most 1.0 (within floating tolerance); false on a
        /// genuine shortfall; null when there is no utilisation.</summary>
        public bool? Passes
            => Utilisation.HasValue ? (Utilisation.Value <= 1.0 + 1e-9) : (bool?)null;

        public string Formula { get; set; } = "";     // what is applied
        public string Expr { get; set; } = "";        // the same, with the numbers in it
        /// <summary>
        /// Values are mixed: rounded doubles and preformatted strings, keyed by the label shown in
        /// the report.
        /// </summary>
        public Dictionary<string, object> Detail { get; set; } = new Dictionary<string, object>();
        public List<string> Notes { get; set; } = new List<string>();
    }

    public class MaterialCheck
    {
        public string Material { get; set; } = "";
        public string Rule { get; set; } = "";
        public string Clause { get; set; } = "";
        /// <summary>
        /// Starts as "OK" until the code filling it sets another status.
        /// </summary>
        public string Status { get; set; } = "OK";
        public string Detail { get; set; } = "";
    }

    public class ElementResult
    {
        public Domain.Element Element { get; set; } = new Domain.Element();
        public Dictionary<string, double> Pressures { get; set; } = new Dictionary<string, double>();
        public string Material { get; set; } = "";
        public List<CheckResult> Checks { get; set; } = new List<CheckResult>();
    }

    public class LongitudinalResult
    {
        public double MblA, MsH, MsS, MblH, MblS, MT, Tt, AcgG, C, S, F;
        public double SigmaAllow, TauAllow, Jmin, SigmaY;
        public List<CheckResult> Checks { get; set; } = new List<CheckResult>();
    }

    public class GlobalLoadResult
    {
        public List<CheckResult> Checks { get; set; } = new List<CheckResult>();
        public List<string> CaseNotes { get; set; } = new List<string>();
    }

    public class ProjectResult
    {
        public double AcgG { get; set; }
        public double Acg { get; set; }
        public double WaveCoefficient { get; set; }
        public double MaterialFactor { get; set; }
        public LongitudinalResult Longitudinal { get; set; }
        public GlobalLoadResult GlobalLoads { get; set; }
        public string AlloyLabel { get; set; } = "";
        public List<ElementResult> ElementResults { get; set; } = new List<ElementResult>();
        public List<MaterialCheck> MaterialChecks { get; set; } = new List<MaterialCheck>();
        public List<string> Notes { get; set; } = new List<string>();
        public Dictionary<string, string> General { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> MaterialsUsed { get; set; } = new Dictionary<string, string>();

        public Domain.Project Project { get; set; } = new Domain.Project();
        /// <summary>
        /// Counts only element checks whose Passes is false; null outcomes and the longitudinal and
        /// global-load checks are not counted.
        /// </summary>
        public int NExceeded => ElementResults.SelectMany(e => e.Checks).Count(x => x.Passes == false);
    }
}
