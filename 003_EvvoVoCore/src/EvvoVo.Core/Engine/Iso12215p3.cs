/*
 * Produces a list of ISO 12215-3 material findings for a project. Check gathers the distinct
 * material names from the default material and the elements, and looks up each one's Material
 * record by name. Classify assigns each name a family, and the matching checker returns one
 * finding per name. Aluminium findings depend only on the alloy series in the name, while steel
 * findings use the record's ReH. When both families appear, Check appends one extra finding about
 * galvanic contact at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    /// Material <b>conformity check — design flag, not a calculation.</b>
    /// ISO 12215-3:2012 §4 specifies which steel / aluminium groups may be used for
    /// small-craft hulls and what their minimum strength is. Picking aluminium 5083
    /// or mild steel S235JR satisfies the material clauses; choosing 2024-T3
    /// (fatigue-prone heat-treated alloy) or S185 (strength too low) fails.
    ///
    /// The check classifies the material from its own name (a 4-digit alloy number
    /// implies aluminium; an S&lt;nnn&gt; or A[H|Q]&lt;nn&gt; code implies steel) and/or its
    /// <see cref="Material.MaterialClass"/> text, then applies the §4 rules.
    /// Anything that cannot be classified is reported as VERIFY rather than PASS.
    /// </summary>
    public static class Iso12215p3
    {
        /// <summary>
        /// Unknown is the fallback when neither the class text, the name nor the strength fields
        /// point to a metal family.
        /// </summary>
        private enum Family { Aluminium, Steel, Unknown }

        public static List<MaterialCheck> Check(Project proj)
        {
            var r = new List<MaterialCheck>();
            // A null project yields an empty list rather than an exception.
            if (proj == null) return r;

            // Collect distinct material names used by the project (default + elements)
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The default material is added before element materials. Because the set ignores
            // case, names differing only in case collapse into one entry, and the spelling seen
            // first is kept.
            if (!string.IsNullOrWhiteSpace(proj.DefaultMaterial)) names.Add(proj.DefaultMaterial);
            foreach (var el in proj.Elements ?? new List<Element>())
                if (!string.IsNullOrWhiteSpace(el.Material)) names.Add(el.Material);

            bool hasSteel = false, hasAlu = false;
            // Sorting case-insensitively makes the order of findings stable regardless of element
            // order.
            foreach (var name in names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                // If no project material has this name, mat stays null, and classification and
                // checking fall back to the name alone.
                var mat = (proj.Materials ?? new List<Material>())
                    .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
                var fam = Classify(name, mat);
                switch (fam)
                {
                    case Family.Aluminium: hasAlu = true; r.Add(CheckAluminium(name)); break;
                    case Family.Steel:     hasSteel = true; r.Add(CheckSteel(name, mat)); break;
                    default:
                        r.Add(new MaterialCheck
                        {
                            Material = name, Clause = "ISO 12215-3 §4.1",
                            Status = "VERIFY", Rule = "Metal suitable for marine use",
                            Detail = "Material family not recognised — confirm compliance with a "
                                   + "recognised standard or classification-society rule."
                        });
                        break;
                }
            }

            // The two flags are set only inside the loop, so this finding appears at most once and
            // always after the per-material findings.
            if (hasSteel && hasAlu)
                r.Add(new MaterialCheck
                {
                    Material = "(combination)", Clause = "ISO 12215-3 §4.3.1",
                    Status = "VERIFY", Rule = "Galvanic potential of combined metals",
                    Detail = "Steel and aluminium are both used: contact corrosion shall be "
                           + "considered (insulation / transition joints / coating)."
                });

            return r;
        }

        /// <summary>
        /// The tests run in priority order and the first match wins. Explicit class text overrides
        /// the name, so a class containing "alu" beats one that also mentions steel.
        /// </summary>
        private static Family Classify(string name, Material mat)
        {
            string cls = mat?.MaterialClass ?? "";
            if (cls.IndexOf("alu", StringComparison.OrdinalIgnoreCase) >= 0) return Family.Aluminium;
            if (cls.IndexOf("steel", StringComparison.OrdinalIgnoreCase) >= 0) return Family.Steel;
            // The stainless test must precede the alloy-number test: a name such as "1.4404"
            // contains the four digits "4404", which AlloyDigits would otherwise read as an
            // aluminium series.
            if (IsStainless(name)) return Family.Steel;                        // stainless is steel
            // A SigmaF value with no ReH is taken as aluminium, but only after every name-based
            // steel hint except the steel-code pattern has been ruled out.
            if (AlloyDigits(name) != null || mat?.SigmaF != null) return Family.Aluminium;
            if (mat?.Reh != null ||
                Regex.IsMatch(name, @"\b(S\d{3}|A[H|Q]\d{2}|D[H]\d{2}|E[H]\d{2}|st(eel)?)\b",
                              RegexOptions.IgnoreCase)) return Family.Steel;
            return Family.Unknown;
        }

        /// <summary>
        /// Returns the first four-digit number starting with 1 to 8 that stands as a separate word,
        /// allowing an optional temper suffix, for example "6082-T6" gives "6082". It returns null
        /// when there is no match.
        /// </summary>
        private static string AlloyDigits(string name)
        {
            // ISO 12215-3 / EN 573 alloy numbers: 1xxx 2xxx 3xxx 4xxx 5xxx 6xxx 7xxx 8xxx
            var m = Regex.Match(name ?? "", @"\b([1-8]\d{3})(?:[-\s]?[A-Z]\w*)?\b");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static bool IsStainless(string name)
        {
            // These are plain substring matches, so "316" or "304" anywhere in the name, even
            // inside a longer number, classifies it as stainless.
            return Regex.IsMatch(name ?? "", @"stainless|inox|316|304|duplex|1\.4\d{3}",
                                 RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Only the first digit of the alloy number decides the outcome. Aluminium classified from
        /// class text or SigmaF with no number in its name falls through to VERIFY.
        /// </summary>
        private static MaterialCheck CheckAluminium(string name)
        {
            string digits = AlloyDigits(name) ?? "";
            // '?' is a sentinel that no case matches, so a missing alloy number reaches default.
            switch (digits.Length > 0 ? digits[0] : '?')
            {
                case '5':
                    return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.7.2",
                        Status = "OK", Rule = "Non-heat-treatable Al alloy (Mg) — seawater-resistant group",
                        Detail = "Typical rolled products (sheets, strips, plates)." };
                case '6':
                    return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.7.3",
                        Status = "OK", Rule = "Heat-treatable Al alloy (Si) — seawater-resistant group",
                        Detail = "Mechanical properties are reduced after welding — use welded-condition values near welds (§4.7.1)." };
                case '2':
                case '7':
                    return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.7.4",
                        Status = "FAIL", Rule = "Al-Cu (2xxx) / Al-Zn (7xxx) not for structural use",
                        Detail = "These groups shall not be used for the construction of small craft; "
                               + "secondary purposes only, with special protection (anodizing, painting). "
                               + "Al-Cu unprotected only for exclusively fresh-water, preferably non-welded, boats." };
                default:
                    return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.7.1",
                        Status = "VERIFY", Rule = "Aluminium alloy must be seawater-resistant",
                        Detail = "Alloy series not recognised from the name — confirm it belongs to a seawater-resistant group (Mg- or Si-based)." };
            }
        }

        /// <summary>
        /// Stainless is tested again here because Classify may have reached Steel through class
        /// text. Stainless names get VERIFY whatever their ReH.
        /// </summary>
        private static MaterialCheck CheckSteel(string name, Material mat)
        {
            if (IsStainless(name))
                return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.6.4",
                    Status = "VERIFY", Rule = "Austenitic stainless steel — marine suitability",
                    Detail = "Confirm ≥ 12 % Cr and pitting resistance equivalent PRE = %Cr + 3,3·%Mo > 25; "
                           + "detail design to avoid pitting / crevice corrosion; consider metal combinations and coating." };

            // Without a yield strength, the steel cannot be placed in a strength group.
            double? reh = mat?.Reh;
            if (reh == null)
                return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.6.1",
                    Status = "VERIFY", Rule = "Steel shall be normal (§4.6.2) or higher strength (§4.6.3)",
                    Detail = "Yield strength not defined in the project materials — cannot classify. Add ReH to the material." };

            double v = reh.Value;
            // The bands are checked in ascending order, so each return covers the range below its
            // threshold. For example, ReH 235 is the normal-strength OK, 315 and 355 fall in the
            // higher-strength OK, and 400 gives VERIFY.
            if (v < 235)  return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.6.2",
                                Status = "FAIL", Rule = "Normal strength steel: ReH ≥ 235 N/mm²",
                                Detail = $"ReH = {v:0} N/mm² is below the normal-strength minimum." };
            if (v < 315)  return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.6.2",
                                Status = "OK", Rule = "Normal strength steel (ReH ≥ 235 N/mm²)",
                                Detail = $"ReH = {v:0} N/mm². Also verify Rm ≥ 340 N/mm² per §4.6.2." };
            // The upper bound is inclusive, so 390 still counts as higher strength.
            if (v <= 390) return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.6.3",
                                Status = "OK", Rule = "Higher strength steel (ReH 315–390 N/mm²)",
                                Detail = $"ReH = {v:0} N/mm². Verify Rm per §4.6.3; note: fatigue strength " +
                                         "of welded joints is not better than normal-strength steel." };
            return new MaterialCheck { Material = name, Clause = "ISO 12215-3 §4.6.3",
                                Status = "VERIFY", Rule = "ReH above the §4.6.3 higher-strength range (315–390 N/mm²)",
                                Detail = $"ReH = {v:0} N/mm² — outside the ranges of §4.6.2/§4.6.3; requires " +
                                         "acceptance via a recognised standard or class rule (§4.1)." };
        }
    }
}
