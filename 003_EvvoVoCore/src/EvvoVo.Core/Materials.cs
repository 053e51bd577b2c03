using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core
{
    /// <summary>Material helpers — steel vs aluminium detection, K factor,
    /// default library.</summary>
    public static class Materials
    {
        /// <summary>True if the material is steel. An explicit class wins; otherwise a
        /// positive Reh, or else a grade or name that matches a steel grade pattern.</summary>
        public static bool IsSteel(Material m)
        {
            // A null class counts as empty. Only the exact spellings "steel" and "aluminium" (any
            // case) settle the question here; any other class falls through to the Reh and name
            // tests.
            string cls = (m.MaterialClass ?? "").ToLowerInvariant();
            if (cls == "steel") return true;
            if (cls == "aluminium") return false;
            // A positive Reh marks the material as steel even when no class is given.
            if (m.Reh.HasValue && m.Reh.Value > 0) return true;
            return SteelName(m.Grade) || SteelName(m.Name);
        }

        /// <summary>Conservative steel grade regex — only grades where steel is the only
        /// plausible reading. NV 5xxx / NV 6xxx aluminium grades are explicitly rejected
        /// first.</summary>
        static readonly Regex SteelNameRe = new Regex(
            @"^(grade\s|nv-(ns|27|32|36|40|47)|[a-f]?h?(32|36|40|47)\b|ah\d|dh\d|eh\d|fh\d|st\s?\d|s235|s275|s355|s420|mild|steel)",
            RegexOptions.IgnoreCase);

        static bool SteelName(string s)
        {
            // A null or blank grade or name never reads as steel.
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim();
            // Exclude aluminium grades first.
            if (Regex.IsMatch(t, @"^NV\s*[56]\d{3}", RegexOptions.IgnoreCase)) return false;
            // The pattern is anchored at the start, so it tests only the leading text of the
            // trimmed value.
            return SteelNameRe.IsMatch(t);
        }

        /// <summary>Steel K = (235/reh)^0.75 for reh above 235, otherwise 1.0.</summary>
        public static double SteelK(double reh)
            => reh > 235.0 ? Math.Pow(235.0 / reh, 0.75) : 1.0;

        /// <summary>Aluminium K = 110/sigma. Sigma is the welded-zone Rp0.2 from the table,
        /// else SigmaF, else 110.</summary>
        public static double AluminiumK(Material m)
        {
            double? welded = null;
            if (!string.IsNullOrEmpty(m.Grade) && !string.IsNullOrEmpty(m.Temper) &&
                WeldedRp02.TryGetValue((m.Grade, m.Temper), out double w))
                welded = w;
            // Precedence is table, then SigmaF, then 110. The table is used only when both grade
            // and temper are set and match exactly. Example: NV 5083 / H116 gives sigma 125, so K
            // = 110/125 = 0.88.
            double sigma = welded ?? m.SigmaF ?? 110.0;
            // A zero or negative sigma would give an infinite or negative K, so it is reset to 110
            // (K = 1.0).
            if (sigma <= 0) sigma = 110.0;
            return 110.0 / sigma;
        }

        /// <summary>
        /// Steel with Reh unset uses 235, so K = 1.0. Reh 355 gives K = (235/355)^0.75 ≈ 0.734.
        /// </summary>
        public static double K(Material m) =>
            IsSteel(m) ? SteelK(m.Reh ?? 235) : AluminiumK(m);

        /// <summary>Yield stress — steel: Reh (235 if unset).
        /// Aluminium: sigmaF with a 125 fallback.</summary>
        public static double YieldStress(Material m) =>
            IsSteel(m) ? (m.Reh ?? 235) : (m.SigmaF ?? 125);

        /// <summary>
        /// An empty name falls back to the grade, and then to "material".
        /// </summary>
        public static string Label(Material m) =>
            string.IsNullOrEmpty(m.Name) ? (m.Grade ?? "material") : m.Name;

        /// <summary>Welded-zone Rp0.2 (N/mm²) used for the aluminium K factor.</summary>
        static readonly Dictionary<(string grade, string temper), double> WeldedRp02 =
            new Dictionary<(string, string), double>
        {
            {("NV 5083","H116"), 125}, {("NV 5083","H321"), 125},
            {("NV 5383","H116"), 145}, {("NV 5383","H321"), 145},
            {("NV 5086","H116"), 105},
            {("NV 5059","H321"), 160},
            {("NV 6082","T6"), 115}, {("NV 6082","T5"), 115},
            {("NV 6005A","T6"), 115}, {("NV 6005A","T5"), 115},
            {("NV 6061","T6"), 115},
        };

        /// <summary>Default material library — common aluminium alloys and the NV steel grades.</summary>
        public static List<Material> DefaultLibrary()
        {
            // Every entry sets MaterialClass, so IsSteel decides from the class and never from the
            // grade pattern. Reh and SigmaF are left unset on aluminium entries, so their factors
            // come from the tables.
            var lib = new List<Material>();
            void Al(string name, string grade, string temper, string cond)
                => lib.Add(new Material { Name = name, MaterialClass = "aluminium",
                                          Grade = grade, Temper = temper, Condition = cond });
            void St(string name, string grade, double reh)
                => lib.Add(new Material { Name = name, MaterialClass = "steel",
                                          Grade = grade, Temper = "", Condition = "", Reh = reh });
            Al("5083-H116",          "NV 5083",   "H116", "wrought");
            Al("5083-H116-welded",   "NV 5083",   "H116", "welded");
            Al("5383-H116",          "NV 5383",   "H116", "wrought");
            Al("6082-T6-inline",     "NV 6082",   "T6",   "extruded_inline");
            Al("6082-T6-welded",     "NV 6082",   "T6",   "welded");
            Al("6005A-T6-inline",    "NV 6005A",  "T6",   "extruded_inline");
            // Reh is set explicitly here because the steel factors read Reh and never look up the
            // grade.
            St("NV-NS (235)", "NV-NS", 235);
            St("NV-27 (265)", "NV-27", 265);
            St("NV-32 (315)", "NV-32", 315);
            St("NV-36 (355)", "NV-36", 355);
            St("NV-40 (390)", "NV-40", 390);
            St("NV-47 (460)", "NV-47", 460);
            return lib;
        }
    }
}
