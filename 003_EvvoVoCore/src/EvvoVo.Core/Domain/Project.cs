/*
 * Defines the root project document and the pair of methods that convert it to and from JSON text.
 * Project gathers rule selection, element, glazing, crossbeam, rudder and rig inputs, plus global
 * settings. ProjectJson reads and writes the whole tree with one shared options instance, so every
 * nested type is bound through its own JsonPropertyName, JsonIgnore and extension-data attributes.
 * Computed Res* values on nested types are never written. Unknown keys on types that have an Extra
 * dictionary, Project included, survive a load-and-save cycle.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace EvvoVo.Core.Domain
{
    public class Project
    {
        /// <summary>
        /// The new() initializers here and below apply only when a key is absent; an explicit null
        /// in the JSON replaces them with null.
        /// </summary>
        [JsonPropertyName("vessel")]  public Vessel Vessel { get; set; } = new();
        [JsonPropertyName("ruleset")] public string Ruleset { get; set; } = "MELVENIX-RU-HSLC";
        /// <summary>
        /// The prefix tests are case-sensitive and return false for a null Ruleset. "RINA" sets
        /// IsRina, "rina" sets neither flag, and the default ruleset sets neither flag.
        /// </summary>
        [JsonIgnore] public bool IsRina => Ruleset != null && Ruleset.StartsWith("RINA");
        [JsonIgnore] public bool IsIso => Ruleset != null && Ruleset.StartsWith("ISO");
        [JsonPropertyName("service")]   public string Service { get; set; } = "";
        [JsonPropertyName("ship_type")] public string ShipType { get; set; } = "";
        [JsonPropertyName("planing")]   public bool Planing { get; set; } = true;
        [JsonPropertyName("iso_design_category")] public string IsoDesignCategory { get; set; } = "";
        /// <summary>
        /// Maps a string key to a RuleParams entry whose nullable fields let that entry leave any
        /// setting unspecified.
        /// </summary>
        [JsonPropertyName("rule_params")] public Dictionary<string, RuleParams> RuleParamsByRule { get; set; } = new();

        [JsonPropertyName("materials")]          public List<Material> Materials { get; set; } = new();
        [JsonPropertyName("default_material")]   public string DefaultMaterial { get; set; } = "";
        [JsonPropertyName("profiles")]           public List<Profile> Profiles { get; set; } = new();
        [JsonPropertyName("glazing")]            public List<Glazing> Glazings { get; set; } = new();
        [JsonPropertyName("crossbeams")]         public List<Crossbeam> Crossbeams { get; set; } = new();
        [JsonPropertyName("rig")]                public Rig Rig { get; set; } = new();
        [JsonPropertyName("rudders")]            public List<Rudder> Rudders { get; set; } = new();
        [JsonPropertyName("elements")]           public List<Element> Elements { get; set; } = new();
        [JsonPropertyName("operational_profile")] public List<OperationalPoint> OperationalProfile { get; set; } = new();

        [JsonPropertyName("default_spacing_m")]  public double DefaultSpacingM { get; set; } = 0.5;
        [JsonPropertyName("use_frame_spacing")]   public bool UseFrameSpacing { get; set; } = true;
        [JsonPropertyName("frame_spacing_m")]     public double FrameSpacingM { get; set; } = 0.6;
        [JsonPropertyName("use_insights")]            public bool UseInsights { get; set; } = true;
        [JsonPropertyName("insight_z_tol_m")]         public double InsightZTolM { get; set; } = 0.5;
        [JsonPropertyName("insight_girder_web_mm")]   public double InsightGirderWebMm { get; set; } = 200;
        [JsonPropertyName("insight_plate_aspect")]    public double InsightPlateAspect { get; set; } = 4.0;
        [JsonPropertyName("insight_stiffener_max_mm")] public double InsightStiffenerMaxMm { get; set; } = 80.0;
        [JsonPropertyName("insight_max_web_m")] public double InsightMaxWebM { get; set; } = 0.6;
        [JsonPropertyName("profiles_2d")]        public Dictionary<string, Profile2D> Profiles2D { get; set; } = new();
        [JsonPropertyName("use_designer_acg")]   public bool UseDesignerAcg { get; set; }
        [JsonPropertyName("design_acg_g")]       public double DesignAcgG { get; set; }
        [JsonPropertyName("rina_ls_check")]      public bool RinaLsCheck { get; set; }
        [JsonPropertyName("rina_ls_Wf_cm3")]     public double RinaLsWfCm3 { get; set; }
        [JsonPropertyName("rina_ls_Wp_cm3")]     public double RinaLsWpCm3 { get; set; }
        [JsonPropertyName("rina_ls_J_m4")]       public double RinaLsJM4 { get; set; }
        [JsonPropertyName("rina_ls_At_m2")]      public double RinaLsAtM2 { get; set; }
        [JsonPropertyName("wetdeck_clearance_m")] public double WetdeckClearanceM { get; set; }
        [JsonPropertyName("composite_library_path")] public string CompositeLibraryPath { get; set; } = "";
        [JsonPropertyName("auto_effective_flange")] public bool AutoEffectiveFlange { get; set; }
        [JsonPropertyName("notes")]              public string Notes { get; set; } = "";

        // Report / input-form header fields
        [JsonPropertyName("report_company")]     public string ReportCompany { get; set; } = "";
        [JsonPropertyName("report_logo")]        public string ReportLogo { get; set; } = "";
        [JsonPropertyName("report_project_no")]  public string ReportProjectNo { get; set; } = "";

        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    // ---------- JSON Serialization Options ----------
    public static class ProjectJson
    {
        /// <summary>
        /// Both methods share these options. Reads match keys regardless of case, and writes use
        /// the exact attribute names with indentation. Never makes null-valued properties, such as
        /// Element's unset numbers, appear as explicit nulls instead of being skipped.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };

        /// <summary>
        /// Throws JsonException on malformed text. A document that is just the literal null
        /// deserializes to null and is replaced by an empty Project with all its defaults.
        /// </summary>
        public static Project FromJson(string json)
            => JsonSerializer.Deserialize<Project>(json, Options) ?? new Project();

        public static string ToJson(Project p)
            => JsonSerializer.Serialize(p, Options);
    }
}
