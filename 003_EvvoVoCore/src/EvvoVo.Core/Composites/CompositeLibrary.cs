/*
 * Loads a library of composite materials and laminates from JSON and turns a named laminate into
 * effective ISO 12215-5 Annex C properties. Load fills a material dictionary keyed by Id and a
 * laminate list, and records every problem in LoadNotes instead of throwing. Discover picks the
 * first existing file from CandidatePaths. Resolve orders a laminate's plies by LayerOrder and
 * splits them into core and reinforcement plies. It then derives fibre mass and psi, rolls the
 * plies up through RollUp (for the single skin or for each sandwich skin), and resolves the core
 * through ResolveCore. Each ply attribute is read from the ply first, then from the library
 * material with the same MaterialId, then inferred from type text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVo.Core.Composites
{
    // ─────────────────────────────────────────────────────────────────────
    // ISO 12215-5 Annex C laminate properties
    // ─────────────────────────────────────────────────────────────────────

    public class CompMaterial
    {
        /// <summary>
        /// Key into the library's material dictionary; when two materials share an Id, only the
        /// first one in the file is kept.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public double Thickness_mm { get; set; }
        public double Weight_kgm2 { get; set; }
        public double Density_kgm3 { get; set; }
        public double E_Modulus_Nmm2 { get; set; }
        public double G_Modulus_Nmm2 { get; set; }
        public double PoissonRatio { get; set; }
        public double FibreContentByMass { get; set; }
        /// <summary>
        /// Stored in grams per square metre; FibreMassOf divides it by 1000 to get kg/m² when the
        /// ply has no dry fibre mass of its own.
        /// </summary>
        public double MassOfFibreReinforcement_gm2 { get; set; }
        public double MatToTotalMassRatio { get; set; }
        public bool IsCore { get; set; }

        // --- ISO 12215-5 Annex C fields (library schema v2) ---
        public string Family { get; set; }
        /// <summary>
        /// Parsed case-insensitively as a ReinforcementForm name and used only when the ply's own
        /// Form does not parse.
        /// </summary>
        public string Form { get; set; }
        public string Mould { get; set; }
        /// <summary>
        /// Parsed as an EvaluationLevel name; if neither ply nor material gives a valid value, ELc
        /// is used.
        /// </summary>
        public string EL { get; set; }
        /// <summary>
        /// When present on the governing core's material, ResolveCore records it and applies Table
        /// 11 to the core defaults.
        /// </summary>
        public double? ElongationAtBreak_pct { get; set; }
        /// <summary>
        /// Read only for the governing core; a missing material counts as not encapsulated.
        /// </summary>
        public bool CoreResinEncapsulated { get; set; }
        public bool CorePropertiesAreTested { get; set; }
    }

    public class CompLayer
    {
        /// <summary>
        /// Links the ply to CompMaterial.Id, which is how every fallback (fibre mass, family, form,
        /// EL, density) finds the library material.
        /// </summary>
        public int MaterialId { get; set; }
        /// <summary>
        /// Sort key for the stack; the sorted order decides which plies form the outer and the
        /// inner sandwich skin.
        /// </summary>
        public int LayerOrder { get; set; }
        public string MaterialName { get; set; }
        public string MaterialTypeName { get; set; }
        public double Thickness_mm { get; set; }
        public double Weight_kgm2 { get; set; }
        public double E_Modulus_Nmm2 { get; set; }
        public bool IsCore { get; set; }
        /// <summary>
        /// Used directly when greater than zero; zero or negative falls back to the material's
        /// fibre mass.
        /// </summary>
        public double DryFibreMass_kgm2 { get; set; }

        // --- ISO 12215-5 Annex C fields (library schema v2) ---
        public double Psi { get; set; }
        /// <summary>
        /// Checked before the material's Family, so a ply-level value overrides the library
        /// material.
        /// </summary>
        public string Family { get; set; }
        public string Form { get; set; }
        public string EL { get; set; }
        /// <summary>
        /// A value of zero or less makes ResolveCore fall back to the material's Density_kgm3.
        /// </summary>
        public double CoreDensity_kgm3 { get; set; }
        /// <summary>
        /// Checked before MaterialTypeName in both core detection and core family classification.
        /// </summary>
        public string CoreType { get; set; }
    }

    /// <summary>
    /// Laminates are looked up by name without regard to case.
    /// </summary>
    public class CompLaminate
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<CompLayer> Layers { get; set; } = new List<CompLayer>();
    }

    public class CompositeLibraryFile
    {
        /// <summary>
        /// A file without this key deserializes to 0, which Load treats as a library from before
        /// schema v2.
        /// </summary>
        [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
        public List<CompMaterial> Materials { get; set; } = new List<CompMaterial>();
        public List<CompLaminate> Laminates { get; set; } = new List<CompLaminate>();
    }

    public class CompositeLibrary
    {
        /// <summary>
        /// Lenient reading: any property-name casing, JSON comments, trailing commas and numbers
        /// written as strings are all accepted.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        public string Path { get; private set; } = "";
        public int SchemaVersion { get; private set; }
        /// <summary>
        /// Diagnostic messages from Load; a failed load returns an empty library with the reason
        /// here rather than an exception.
        /// </summary>
        public List<string> LoadNotes { get; } = new List<string>();

        // Named laminates only, for the combo box. PropertyGrid and ListBox do
        // not cast null to string themselves, so the combo needs real strings.
        public IEnumerable<string> LaminateNames =>
            _laminates.Where(l => !string.IsNullOrWhiteSpace(l.Name)).Select(l => l.Name);
        /// <summary>
        /// Holds the first material seen for each Id; used only for the fallbacks in the
        /// classification helpers.
        /// </summary>
        private readonly Dictionary<int, CompMaterial> _materials = new Dictionary<int, CompMaterial>();
        private readonly List<CompLaminate> _laminates = new List<CompLaminate>();

        public IReadOnlyList<CompLaminate> Laminates => _laminates;
        /// <summary>
        /// Also true after any failed load, because no laminates are added in those paths.
        /// </summary>
        public bool IsEmpty => _laminates.Count == 0;

        /// <summary>
        /// Every early return leaves Path set and a note explaining why nothing was loaded; read
        /// and parse exceptions are caught and become notes.
        /// </summary>
        public static CompositeLibrary Load(string path)
        {
            var lib = new CompositeLibrary { Path = path ?? "" };

            if (string.IsNullOrWhiteSpace(path))
            {
                lib.LoadNotes.Add("No composite library path configured.");
                return lib;
            }
            if (!File.Exists(path))
            {
                lib.LoadNotes.Add("Composite library not found: " + path);
                return lib;
            }

            CompositeLibraryFile data;
            try
            {
                string text = File.ReadAllText(path);
                data = JsonSerializer.Deserialize<CompositeLibraryFile>(text, Options);
            }
            catch (Exception ex)
            {
                lib.LoadNotes.Add("Composite library could not be read: " + ex.Message);
                return lib;
            }

            if (data == null)
            {
                lib.LoadNotes.Add("Composite library is empty or not valid JSON.");
                return lib;
            }

            lib.SchemaVersion = data.SchemaVersion;

            foreach (var m in data.Materials)
            {
                // Duplicate Ids are ignored, so the first material wins and later ones are
                // silently dropped.
                if (!lib._materials.ContainsKey(m.Id))
                    lib._materials[m.Id] = m;
            }
            // Laminates are kept in file order, including unnamed and duplicate ones, so Find
            // returns the earliest of any duplicates.
            lib._laminates.AddRange(data.Laminates);

            // Covers both an explicit version 1 and a missing schema_version, which reads as 0.
            if (data.SchemaVersion < 2)
            {
                lib.LoadNotes.Add(
                    "Library predates the ISO 12215-5 Annex C fields (no schema_version). " +
                    "Fibre family, reinforcement form and evaluation level are inferred from " +
                    "the material type, and EL-c is assumed. Re-save the materials in " +
                    "Valvivel Composite to record them explicitly.");
            }

            // The combo box and ElementBinding.Laminate are keyed by name,
            // so a duplicate would be ambiguous. Keep it but say so.
            foreach (string dup in lib._laminates.Where(l => !string.IsNullOrWhiteSpace(l.Name))
                                                 .GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                                                 .Where(g => g.Count() > 1)
                                                 .Select(g => g.Key).ToList())
            {
                // Duplicates are compared case-insensitively, matching how Find looks names up.
                lib.LoadNotes.Add(
                    "Laminate name '" + dup + "' appears more than once; the first is used. " +
                    "Element bindings are by name, so duplicates are ambiguous.");
            }

            return lib;
        }

        /// <summary>
        /// Lazily yields the explicit path first, then fixed locations under the roaming
        /// application-data folder, then under Documents; existence is not checked here.
        /// </summary>
        public static IEnumerable<string> CandidatePaths(string explicitPath = null)
        {
            if (!string.IsNullOrWhiteSpace(explicitPath))
                yield return explicitPath;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(appData))
            {
                yield return System.IO.Path.Combine(appData, "Valvivel", "ValvivelComp", "library.json");
                yield return System.IO.Path.Combine(appData, "ValvivelComp", "library.json");
                yield return System.IO.Path.Combine(appData, "Valvivel", "ValvivelComp", "valvivel_comp.json");
            }

            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(docs))
                yield return System.IO.Path.Combine(docs, "ValvivelComp", "library.json");
        }

        /// <summary>
        /// Returns null when none of the candidate paths exists.
        /// </summary>
        public static string Discover(string explicitPath = null) =>
            CandidatePaths(explicitPath).FirstOrDefault(File.Exists);

        /// <summary>
        /// Case-insensitive first match; a blank name returns null without searching.
        /// </summary>
        public CompLaminate Find(string name) =>
            string.IsNullOrWhiteSpace(name) ? null
                : _laminates.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

        // =================================================================
        // ISO 12215-5 Annex C — laminate properties.
        // =================================================================

        /// <summary>Resolve a laminate by name.</summary>
        public LaminateSpec Resolve(string name)
        {
            var lam = Find(name);
            // Returns null when no laminate has that name, so callers must handle a missing
            // laminate.
            return lam == null ? null : Resolve(lam);
        }

        /// <summary>
        /// Resolve a laminate's effective properties for SINGLE SKIN or
        /// SANDWICH panels (ISO 12215-5 Annex C).
        /// </summary>
        public LaminateSpec Resolve(CompLaminate lam)
        {
            // Notes collect every warning raised while resolving; the spec is returned even when
            // it is incomplete.
            var spec = new LaminateSpec { Name = lam.Name ?? "(unnamed)" };

            // OrderBy is stable, so plies with equal LayerOrder keep their list order.
            var layers = lam.Layers.OrderBy(l => l.LayerOrder).ToList();
            if (layers.Count == 0)
            {
                spec.Notes.Add("Laminate has no plies.");
                return spec;
            }

            var reinf = layers.Where(l => !IsCore(l)).ToList();
            // A ply counts as core if flagged or if its type text contains "Core"; any core ply
            // makes the whole laminate a sandwich.
            var cores = layers.Where(IsCore).ToList();
            spec.IsSandwich = cores.Count > 0;

            // Fibre family. A single-family stack is handled by Table C.2.
            var families = reinf.Select(FamilyOf).Distinct().ToList();
            spec.IsHybrid = families.Count > 1;
            // With no reinforcement plies (a core-only stack) the family defaults to E-glass.
            spec.Family = families.Count > 0 ? families[0] : FibreFamily.EGlass;
            if (spec.IsHybrid)
            {
                spec.Notes.Add(
                    "Stack mixes fibre families (" + string.Join(", ", families.Select(f => IsoAnnexC.FamilyLabel(f))) + "). " +
                    "Tables C.2 to C.7 are not suitable for hybrid plies, so an Annex H ply-by-ply " +
                    "analysis is required; the rolled-up properties below are thickness-weighted and indicative only.");
            }

            // Fibre mass and psi. Annex C.8.2.2: psi = dry fibre mass / total
            // areal weight. Over a whole stack that is sum(fibre)/sum(weight).
            spec.FibreMass = reinf.Sum(FibreMassOf);
            // Per-ply family, form and fibre mass, kept so later checks can look at each
            // reinforcement ply separately.
            spec.Plies = reinf.Select(l => (FamilyOf(l), FormOf(l), FibreMassOf(l))).ToList();
            double reinfWeight = reinf.Sum(l => l.Weight_kgm2);
            // Cores are excluded from both sums. Example: plies with fibre 0.45 and 0.30 kg/m² and
            // weights 1.5 and 1.0 kg/m² give psi = 0.75 / 2.5 = 0.3; zero total weight gives 0.
            spec.Psi = reinfWeight > 0 ? spec.FibreMass / reinfWeight : 0.0;

            double fibreTotal = spec.FibreMass;
            // This fraction counts hand-laid and sprayed mat together; the next one counts sprayed
            // mat only.
            spec.CsmFraction = fibreTotal > 0
                ? reinf.Where(IsCsm).Sum(FibreMassOf) / fibreTotal : 0.0;
            spec.SprayedCsmFraction = fibreTotal > 0
                ? reinf.Where(IsSprayedCsm).Sum(FibreMassOf) / fibreTotal : 0.0;

            if (spec.Psi <= 0 || spec.Psi >= 1)
            {
                spec.Notes.Add(
                    $"Fibre mass content resolved to {spec.Psi:0.###}, which is not " +
                    "usable. Check that each ply has both a reinforcement mass and an " +
                    "areal weight recorded in Valvivel Composite.");
                // The note reports the unusable value first, then psi is forced to 0.3 so the
                // roll-up below can still proceed.
                spec.Psi = 0.3;
            }

            // Total thickness includes core plies.
            spec.Thickness = layers.Sum(l => l.Thickness_mm);

            if (spec.IsSandwich)
            {
                // ---- Sandwich: skins either side of the core ----
                int firstCore = layers.FindIndex(IsCore);
                // Outer skin is every ply before the first core and inner skin every ply after the
                // last core; reinforcement lying between two cores belongs to neither skin.
                int lastCore = layers.FindLastIndex(IsCore);
                var outer = layers.Take(firstCore).ToList();
                var inner = layers.Skip(lastCore + 1).ToList();

                spec.OuterSkinThickness = outer.Sum(l => l.Thickness_mm);
                spec.InnerSkinThickness = inner.Sum(l => l.Thickness_mm);
                spec.CoreThickness = cores.Sum(l => l.Thickness_mm);
                spec.OuterSkinFibreMass = outer.Sum(FibreMassOf);
                spec.InnerSkinFibreMass = inner.Sum(FibreMassOf);

                // Resolution continues anyway; RollUp returns null for the empty skin.
                if (outer.Count == 0 || inner.Count == 0)
                    spec.Notes.Add("A sandwich needs reinforcement on both sides of the core. One skin is empty, so the section properties cannot be formed.");

                // Each skin gets its own psi from its own plies, with the stack psi as fallback.
                spec.OuterSkin = RollUp(outer, spec);
                spec.InnerSkin = RollUp(inner, spec);
                spec.Core = ResolveCore(cores, spec);
            }
            else
            {
                // ---- Single skin ----
                spec.Skin = RollUp(layers, spec);
            }

            return spec;
        }

        /// <summary>
        /// Roll a group of plies up into one set of effective properties.
        ///
        /// For a single-family stack this is simply Annex C Table C.2 at the
        /// stack's psi. For a mixed stack it is thickness-weighted, which is
        /// NOT what ISO 12215-5 intends and is flagged accordingly -- a
        /// hybrid needs Annex H, which evaluates each ply on its own.
        /// </summary>
        private PlyProperties RollUp(List<CompLayer> plies, LaminateSpec spec)
        {
            // Null for an empty group, which leaves the matching skin property null.
            if (plies.Count == 0) return null;

            double fibre = plies.Sum(FibreMassOf);
            double weight = plies.Sum(l => l.Weight_kgm2);
            double psi = weight > 0 ? fibre / weight : spec.Psi;
            // A group with no weight, or a psi outside (0, 1), falls back to the stack psi already
            // checked in Resolve.
            if (psi <= 0 || psi >= 1) psi = spec.Psi;

            var families = plies.Select(FamilyOf).Distinct().ToList();
            var forms = plies.Select(FormOf).Distinct().ToList();

            // The largest EvaluationLevel value among the plies is applied to the whole group.
            EvaluationLevel el = plies.Select(ELOf).Max();
            // Only sprayed mat counts here, unlike spec.CsmFraction, which also includes hand-laid
            // mat.
            double csmFraction = fibre > 0
                ? plies.Where(IsSprayedCsm).Sum(FibreMassOf) / fibre : 0.0;

            // Single family, single form -> the Table C.2 / Annex C.9 route.
            if (families.Count == 1 && forms.Count == 1)
            {
                var uniform = IsoAnnexC.Properties(families[0], forms[0], psi, el,
                                                    FibreDirection.Parallel, csmFraction);
                uniform.Source += $" (uniform stack, psi = {psi:0.###})";
                return uniform;
            }

            // ---- Hybrid / mixed: thickness-weighted ----
            // Semantics: a thickness-weighted average of the ply properties.
            // ISO 12215-5 Annex H is the defensible route for these; this is
            // a first-pass estimate and is labelled as such.
            double total = plies.Sum(l => l.Thickness_mm);
            // A group with zero total thickness cannot be weighted and yields null.
            if (total <= 0) return null;

            // ELFactor starts at 1.0 and is overwritten by each ply in turn, so it ends as the
            // last ply's factor.
            var result = new PlyProperties { Psi = psi, EL = el, ELFactor = 1.0 };
            var parts = new List<string>();

            foreach (var ply in plies)
            {
                // Example: plies of 2 mm and 6 mm get weights 0.25 and 0.75, so SigmaUt = 0.25·a +
                // 0.75·b.
                double w = ply.Thickness_mm / total;
                // A ply's own recorded psi is used only when strictly between 0 and 1; otherwise
                // the group psi is used.
                double plyPsi = ply.Psi > 0 && ply.Psi < 1 ? ply.Psi : psi;

                var pp = IsoAnnexC.Properties(FamilyOf(ply), FormOf(ply), plyPsi, el,
                                              FibreDirection.Parallel, csmFraction);

                result.SigmaUt += w * pp.SigmaUt;
                result.SigmaUc += w * pp.SigmaUc;
                result.SigmaUf += w * pp.SigmaUf;
                result.TauU += w * pp.TauU;
                result.E += w * pp.E;
                result.G += w * pp.G;
                result.Nu += w * pp.Nu;
                result.ELFactor = pp.ELFactor;

                parts.Add($"{ply.MaterialName ?? "ply"} x{w:0.00}");
                // Notes from each ply are merged without duplicates.
                foreach (var note in pp.Notes)
                    if (!result.Notes.Contains(note)) result.Notes.Add(note);
            }

            result.Source = "thickness-weighted mix of " + string.Join(" + ", parts);

            // Reached only when family or form differs between plies; with one family this means
            // the forms differ. An all E-glass stack made only of the listed mat and roving forms
            // gets the Table C.4 note, anything else gets the Annex H warning.
            if (families.Count == 1 && families[0] == FibreFamily.EGlass &&
                forms.All(f => f == ReinforcementForm.CsmHandLaid
                            || f == ReinforcementForm.CsmSprayed
                            || f == ReinforcementForm.WovenRoving
                            || f == ReinforcementForm.RovingMatCombination
                            || f == ReinforcementForm.Biaxial0_90))
            {
                result.Notes.Add(
                    "Mixed glass mat/woven roving stack evaluated at the overall fibre content, as permitted by the footnote to " +
                    "Table C.4 a) and Example C.3.2.");
            }
            else
            {
                result.Notes.Add(
                    "Stack mixes reinforcement types whose properties are not combined by any clause of ISO 12215-5. " +
                    "The thickness-weighted values shown are a first-pass estimate; Annex H ply-by-ply analysis is " +
                    "required for a defensible result.");
            }

            return result;
        }

        // ---- core ----------------------------------------------------

        private CoreProperties ResolveCore(List<CompLayer> cores, LaminateSpec spec)
        {
            // Only called with a non-empty list from Resolve, but still returns null defensively.
            if (cores.Count == 0) return null;

            // One core governs the shear-stress check, the deflection-check
            // core shear modulus, and the deformation limitation strain.
            // Annex I allows a core to be SUBSTITUTED for another only
            // per Table I.1, not summed -- so the thickest is used. A multi-
            // core sandwich (dissimilar cores) is sketched in the standard and
            // needs Annex H, so it is flagged rather than silently averaged.
            CompLayer governing = cores.OrderByDescending(c => c.Thickness_mm).First();
            CoreFamily family = CoreFamilyOf(governing);

            double density = governing.CoreDensity_kgm3;
            // Ply density takes precedence; the material density is used only when the ply records
            // none.
            if (density <= 0)
            {
                // Fall back to the library material's own density.
                if (_materials.TryGetValue(governing.MaterialId, out var matLib))
                    density = matLib.Density_kgm3;
            }

            bool encapsulated = _materials.TryGetValue(governing.MaterialId, out var mat)
                                && mat.CoreResinEncapsulated;

            // Without a density no core properties are produced, so spec.Core stays null and only
            // the note remains.
            if (density <= 0)
            {
                spec.Notes.Add(
                    $"Core '{governing.MaterialName}' has no density recorded, so its Annex D " +
                    $"properties cannot be derived. Set the core density in Valvivel Composite.");
                return null;
            }

            var props = IsoAnnexD.Defaults(family, density, encapsulated);

            // This note goes on the core properties rather than on spec.Notes.
            if (cores.Count > 1)
            {
                props.Notes.Add(
                    $"{cores.Count} core layers present; the thickest " +
                    $"({governing.MaterialName}, {governing.Thickness_mm:0.#} mm) governs the " +
                    "shear check. A stack of dissimilar cores is outside 10.5 and needs Annex H.");
            }

            // Where a core's elongation at break is known it is recorded and
            // Table 11 is applied to the defaults.
            if (_materials.TryGetValue(governing.MaterialId, out var matLib2))
            {
                // Table 11 is applied only when an elongation value exists, and it modifies props
                // in place.
                if (matLib2.ElongationAtBreak_pct.HasValue)
                {
                    props.ElongationAtBreak = matLib2.ElongationAtBreak_pct;
                    IsoAnnexD.ApplyTable11(props, encapsulated);
                }
            }

            return props;
        }

        // ---- classification ------------------------------------------

        private bool IsCore(CompLayer l)
        {
            // A non-null CoreType is checked in preference to MaterialTypeName, even if it is an
            // empty string.
            if (l.IsCore) return true;
            string t = l.CoreType ?? l.MaterialTypeName ?? "";
            return t.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Dry fibre mass per unit area. Prefers the ply record, falling back
        /// to the material's MassOfFibreReinforcement_gm2, which is in grams
        /// per square metre.
        /// </summary>
        private double FibreMassOf(CompLayer l)
        {
            // Already in kg/m²; no unit conversion is needed on this path.
            if (l.DryFibreMass_kgm2 > 0) return l.DryFibreMass_kgm2;
            if (_materials.TryGetValue(l.MaterialId, out var mat))
                return mat.MassOfFibreReinforcement_gm2 / 1000.0;
            return 0.0;
        }

        private FibreFamily FamilyOf(CompLayer l)
        {
            // Order: ply Family, material Family, then inference from the material's Type or the
            // ply's type name.
            if (TryEnum<FibreFamily>(l.Family, out var f)) return f;
            if (_materials.TryGetValue(l.MaterialId, out var mat))
            {
                if (TryEnum<FibreFamily>(mat.Family, out f)) return f;
                return InferFamily(mat.Type ?? l.MaterialTypeName);
            }
            return InferFamily(l.MaterialTypeName);
        }

        private ReinforcementForm FormOf(CompLayer l)
        {
            if (TryEnum<ReinforcementForm>(l.Form, out var f)) return f;
            if (_materials.TryGetValue(l.MaterialId, out var mat)
                && TryEnum<ReinforcementForm>(mat.Form, out f)) return f;
            // Here the ply's type name is preferred over the material's Type, the reverse of
            // FamilyOf.
            return InferForm(l.MaterialTypeName ?? (_materials.TryGetValue(l.MaterialId, out var m) ? m.Type : null));
        }

        private EvaluationLevel ELOf(CompLayer l)
        {
            if (TryEnum<EvaluationLevel>(l.EL, out var e)) return e;
            if (_materials.TryGetValue(l.MaterialId, out var mat)
                && TryEnum<EvaluationLevel>(mat.EL, out e)) return e;
            return EvaluationLevel.ELc;
        }

        private CoreFamily CoreFamilyOf(CompLayer l)
        {
            // Spaces become underscores so "PVC II" matches "PVC_II". Order matters: "Linear" wins
            // first, and PVC_II is tested before PVC_I because "PVC_I" is contained in "PVC_II".
            string t = ((l.CoreType ?? l.MaterialTypeName ?? "")).Replace(" ", "_");
            if (t.IndexOf("Balsa", StringComparison.OrdinalIgnoreCase) >= 0) return CoreFamily.EndGrainBalsa;
            if (t.IndexOf("PVC_Linear", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("Linear", StringComparison.OrdinalIgnoreCase) >= 0) return CoreFamily.LinearPvc;
            if (t.IndexOf("PVC_II", StringComparison.OrdinalIgnoreCase) >= 0) return CoreFamily.RigidPvcII;
            if (t.IndexOf("PVC_I", StringComparison.OrdinalIgnoreCase) >= 0) return CoreFamily.RigidPvcI;
            if (t.IndexOf("SAN", StringComparison.OrdinalIgnoreCase) >= 0) return CoreFamily.San;
            if (t.IndexOf("Honeycomb", StringComparison.OrdinalIgnoreCase) >= 0) return CoreFamily.Honeycomb;
            return CoreFamily.Other;
        }

        private static bool TryEnum<T>(string s, out T value) where T : struct
        {
            value = default;
            // Enum.TryParse also accepts numeric text; on failure value is left at the type's
            // default.
            return !string.IsNullOrWhiteSpace(s) && Enum.TryParse(s, ignoreCase: true, out value);
        }

        private static FibreFamily InferFamily(string materialType)
        {
            string t = materialType ?? "";
            // Aramid is tested before Carbon, and anything unmatched, including null, is treated
            // as E-glass.
            if (t.IndexOf("Aramid", StringComparison.OrdinalIgnoreCase) >= 0) return FibreFamily.Aramid;
            if (t.IndexOf("Carbon", StringComparison.OrdinalIgnoreCase) >= 0) return FibreFamily.HSCarbon;
            return FibreFamily.EGlass;
        }

        private static ReinforcementForm InferForm(string materialType)
        {
            // Used only when neither the ply nor its material records a form,
            // as in libraries that predate schema v2.
            string t = (materialType ?? "").Replace(" ", "_");
            // CSM is tested first and always maps to hand-laid; after space replacement "Carbon
            // UD" becomes "Carbon_UD" and matches "_UD". Anything unmatched is treated as biaxial.
            if (t.IndexOf("CSM", StringComparison.OrdinalIgnoreCase) >= 0) return ReinforcementForm.CsmHandLaid;
            if (t.IndexOf("Quadraxial", StringComparison.OrdinalIgnoreCase) >= 0) return ReinforcementForm.Quadraxial;
            if (t.IndexOf("UniDirectional", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("_UD", StringComparison.OrdinalIgnoreCase) >= 0) return ReinforcementForm.UniDirectional;
            return ReinforcementForm.Biaxial0_90;
        }

        private bool IsCsm(CompLayer l)
        {
            var f = FormOf(l);
            return f == ReinforcementForm.CsmHandLaid || f == ReinforcementForm.CsmSprayed;
        }

        private bool IsSprayedCsm(CompLayer l) => FormOf(l) == ReinforcementForm.CsmSprayed;
    }

    /// <summary>
    /// Mutable public fields; RollUp builds thickness-weighted values by adding into a fresh
    /// instance.
    /// </summary>
    public class PlyProperties
    {
        public double SigmaUt;
        public double SigmaUc;
        public double SigmaUf;
        public double TauU;
        public double? TauUInter;
        public double E;
        public double G;
        public double Nu;
        public double Psi;
        public EvaluationLevel EL;
        public double ELFactor;

        /// <summary>
        /// Alias for E.
        /// </summary>
        public double Etc => E;

        /// <summary>
        /// Scale strengths and moduli in place by one factor; Poisson's ratio
        /// is left as it is.
        /// </summary>
        public PlyProperties Scaled(double f)
        {
            // Example: with f = 0.9 every strength and modulus drops by 10%; Psi, EL and ELFactor
            // are not touched.
            SigmaUt *= f;
            SigmaUc *= f;
            SigmaUf *= f;
            TauU *= f;
            // An absent interlaminar shear value stays null.
            if (TauUInter.HasValue)
                TauUInter = TauUInter.Value * f;
            E *= f;
            G *= f;
            return this;
        }

        /// <summary>
        /// RollUp appends stack details to the text returned from IsoAnnexC.
        /// </summary>
        public string Source = "";
        public List<string> Notes = new List<string>();
    }
}
