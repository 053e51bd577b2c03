/*
 * Turns a project JSON string into a compact JSON report. The project is parsed, run through
 * ScantlingEngine, and BuildDto flattens the ProjectResult into a ResultDto. Each element result
 * adds one PressureDto for its governing pressure and one CheckDto per check, all tagged with the
 * same element index. Hull girder checks follow with index -1, then the material checks. Numbers
 * are rounded as they are copied, so the report holds display precision, not engine precision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    /// JSON bridge: project JSON in → ScantlingEngine.Run → per-element checks,
    /// governing pressures, hull girder checks and material checks out as JSON.
    /// </summary>
    public static class CheckJson
    {
        public static string Run(string projectJson)
        {
            var project = ProjectJson.FromJson(projectJson);
            var res = ScantlingEngine.Run(project);
            // WriteIndented = false keeps the output on one line; the JSON keys come from the
            // JsonPropertyName attributes on the DTOs.
            return JsonSerializer.Serialize(BuildDto(res), new JsonSerializerOptions { WriteIndented = false });
        }

        public class ResultDto
        {
            [JsonPropertyName("ruleset")] public string Ruleset { get; set; } = "";
            [JsonPropertyName("acg_g")] public double AcgG { get; set; }
            /// <summary>
            /// Carries res.MaterialFactor, rounded to 4 decimals.
            /// </summary>
            [JsonPropertyName("f1_or_K")] public double F1OrK { get; set; }
            [JsonPropertyName("n_exceeded")] public int NExceeded { get; set; }
            [JsonPropertyName("checks")] public List<CheckDto> Checks { get; set; } = new();
            [JsonPropertyName("pressures")] public List<PressureDto> Pressures { get; set; } = new();
            [JsonPropertyName("material_checks")] public List<MaterialCheckDto> MaterialChecks { get; set; } = new();
        }

        /// <summary>
        /// One material check of a laminate against the rule.
        /// </summary>
        public class MaterialCheckDto
        {
            [JsonPropertyName("material")] public string Material { get; set; } = "";
            [JsonPropertyName("rule")] public string Rule { get; set; } = "";
            [JsonPropertyName("clause")] public string Clause { get; set; } = "";
            [JsonPropertyName("status")] public string Status { get; set; } = "";
            [JsonPropertyName("detail")] public string Detail { get; set; } = "";
        }

        public class CheckDto
        {
            /// <summary>
            /// Position of the element in res.ElementResults, shared with the matching PressureDto;
            /// -1 marks hull girder checks.
            /// </summary>
            [JsonPropertyName("ei")] public int Ei { get; set; }
            [JsonPropertyName("element")] public string Element { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("quantity")] public string Quantity { get; set; } = "";
            [JsonPropertyName("required")] public double Required { get; set; }
            /// <summary>
            /// Null when the engine has no actual value; Util and Status likewise stay null
            /// whenever their source values are null.
            /// </summary>
            [JsonPropertyName("actual")] public double? Actual { get; set; }
            [JsonPropertyName("unit")] public string Unit { get; set; } = "";
            [JsonPropertyName("util")] public double? Util { get; set; }
            [JsonPropertyName("status")] public string? Status { get; set; } // "OK"|"EXCEEDED"|null
            [JsonPropertyName("clause")] public string Clause { get; set; } = "";
            [JsonPropertyName("expr")] public string Expr { get; set; } = "";
            [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();
        }

        public class PressureDto
        {
            [JsonPropertyName("ei")] public int Ei { get; set; }
            [JsonPropertyName("element")] public string Element { get; set; } = "";
            /// <summary>
            /// Largest entry of the element's pressure dictionary, rounded to 2 decimals; 0 when
            /// the dictionary is empty or holds no value ≥ 0.
            /// </summary>
            [JsonPropertyName("governing_p_kNm2")] public double GoverningPKNm2 { get; set; }
            /// <summary>
            /// Key of the governing entry, also used to look up Clause in PressureClause; empty
            /// when no entry was chosen.
            /// </summary>
            [JsonPropertyName("source")] public string Source { get; set; } = "";
            /// <summary>Rule clause of the pressure that governs this element.</summary>
            [JsonPropertyName("clause")] public string Clause { get; set; } = "";
        }

        /// <summary>
        /// Maps a pressure source key to the rule clause shown in the report; a key missing here
        /// gives an empty clause rather than an error.
        /// </summary>
        static readonly Dictionary<string, string> PressureClause = new()
        {
            { "sea", "Ch.1 [3.5]" },
            { "slamming", "Ch.1 [3.2.1]" },
            { "pitching_slamming", "Ch.1 [3.2.5]" },
            { "bow_impact", "Ch.1 [3.3]" },
            { "deck_load", "Ch.1 [3.7]" },
            { "tank", "Ch.1 [3.6]" },
            { "watertight", "Ch.1 [3.5.3]" },
            { "crossdeck_slamming", "Ch.1 [3.4]" },
            { "bottom_p1", "RINA [5.3]" },
            { "bottom_p2", "RINA [5.3]" },
            { "side_p1", "RINA [5.4]" },
            { "side_p2", "RINA [5.4]" },
            { "deck", "RINA [5.5]" },
            { "bulkhead", "RINA [5.6]" },
            { "iso_bottom", "ISO 12215-5 8.1.2/8.2.1" },
            { "iso_side", "ISO 12215-5 8.1.4/8.2.2" },
            { "iso_deck", "ISO 12215-5 8.1.6/8.2.3" },
            { "iso_sup", "ISO 12215-5 8.1.7/8.2.4" },
            { "iso_wt", "ISO 12215-5 8.3.1" },
            { "iso_tank", "ISO 12215-5 8.3.2" },
        };

        /// <summary>
        /// Returns the largest pressure and its key. Because the comparison is ≥, a tie goes to the
        /// entry enumerated last: with {sea: 12.5, tank: 12.5}, tank wins if it comes later.
        /// Because the search starts from 0, an empty dictionary, or one holding only negative
        /// values, yields (0, "").
        /// </summary>
        static (double P, string Name) Governing(Dictionary<string, double> pressures)
        {
            double best = 0.0;
            string name = "";
            foreach (var kv in pressures)
                if (kv.Value >= best) { best = kv.Value; name = kv.Key; }
            return (best, name);
        }

        public static ResultDto BuildDto(ProjectResult res)
        {
            // AcgG and the material factor are rounded to 4 decimals; NExceeded is taken from the
            // engine as is, not recounted from the checks added below.
            var dto = new ResultDto
            {
                Ruleset = res.Project.Ruleset,
                AcgG = Math.Round(res.AcgG, 4),
                F1OrK = Math.Round(res.MaterialFactor, 4),
                NExceeded = res.NExceeded,
            };

            // ei counts elements in ElementResults order and is bumped only after the element's
            // pressure and all its checks are added, so both lists share one index per element.
            int ei = 0;
            foreach (var er in res.ElementResults)
            {
                var (p, src) = Governing(er.Pressures);
                dto.Pressures.Add(new PressureDto
                {
                    Ei = ei,
                    Element = er.Element.Name,
                    GoverningPKNm2 = Math.Round(p, 2),
                    Source = src,
                    Clause = PressureClause.TryGetValue(src, out var clauseRef) ? clauseRef : "",
                });
                foreach (var cr in er.Checks)
                {
                    // Required and Actual are rounded to 3 decimals and Utilisation to 4. Passes
                    // maps to "OK" or "EXCEEDED", or to null when the engine reached no verdict.
                    // Notes are copied into a new list.
                    dto.Checks.Add(new CheckDto
                    {
                        Ei = ei,
                        Element = er.Element.Name,
                        Name = cr.Name,
                        Quantity = cr.Quantity,
                        Required = Math.Round(cr.Required, 3),
                        Actual = cr.Actual.HasValue ? Math.Round(cr.Actual.Value, 3) : null,
                        Unit = cr.Unit,
                        Util = cr.Utilisation.HasValue ? Math.Round(cr.Utilisation.Value, 4) : null,
                        Status = cr.Passes.HasValue ? (cr.Passes.Value ? "OK" : "EXCEEDED") : null,
                        Clause = cr.Clause,
                        Expr = cr.Expr,
                        Notes = cr.Notes.ToList(),
                    });
                }
                ei++;
            }

            // Hull girder checks, keyed with element index -1.
            if (res.Longitudinal != null)
            {
                // Same mapping as the element checks, but with a fixed element name and index -1;
                // skipped entirely when there is no longitudinal result.
                foreach (var cr in res.Longitudinal.Checks)
                {
                    dto.Checks.Add(new CheckDto
                    {
                        Ei = -1,
                        Element = "Hull girder",
                        Name = cr.Name,
                        Quantity = cr.Quantity,
                        Required = Math.Round(cr.Required, 3),
                        Actual = cr.Actual.HasValue ? Math.Round(cr.Actual.Value, 3) : null,
                        Unit = cr.Unit,
                        Util = cr.Utilisation.HasValue ? Math.Round(cr.Utilisation.Value, 4) : null,
                        Status = cr.Passes.HasValue ? (cr.Passes.Value ? "OK" : "EXCEEDED") : null,
                        Clause = cr.Clause,
                        Expr = cr.Expr,
                        Notes = cr.Notes.ToList(),
                    });
                }
            }

            // Material checks, copied as returned by the engine.
            foreach (var mc in res.MaterialChecks)
            {
                // Fields are copied as strings, without change or rounding.
                dto.MaterialChecks.Add(new MaterialCheckDto
                {
                    Material = mc.Material,
                    Rule = mc.Rule,
                    Clause = mc.Clause,
                    Status = mc.Status,
                    Detail = mc.Detail,
                });
            }

            return dto;
        }
    }
}
