/*
 * Holds the rig inputs as one flat object: numeric values, a rig type string, a wing-mast switch
 * and notes, bound to JSON keys that keep their mixed upper and lower case. Unlike most sibling
 * types it has no extension-data property. Keys it does not declare are therefore dropped when a
 * project is loaded and do not come back on save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVo.Core.Domain
{
    public class Rig
    {
        [JsonPropertyName("rig_type")]        public string RigType { get; set; } = "";
        /// <summary>
        /// ProjectJson matches keys case-insensitively on read, so I_m and i_m in a file both bind
        /// here; writing always uses I_m.
        /// </summary>
        [JsonPropertyName("I_m")]             public double IM { get; set; }
        [JsonPropertyName("J_m")]             public double JM { get; set; }
        [JsonPropertyName("P_m")]             public double PM { get; set; }
        [JsonPropertyName("E_m")]             public double EM { get; set; }
        /// <summary>
        /// KRoach is the only number with a non-zero default, 1.0; every other numeric input reads
        /// 0 when its key is absent.
        /// </summary>
        [JsonPropertyName("k_roach")]         public double KRoach { get; set; } = 1.0;
        [JsonPropertyName("B_AS_m")]          public double BAsM { get; set; }
        [JsonPropertyName("H_BI_m")]          public double HBiM { get; set; }
        [JsonPropertyName("E_S_m")]           public double EsM { get; set; }
        [JsonPropertyName("k_LP")]            public double KLp { get; set; }
        [JsonPropertyName("E_HB_m")]          public double EHbM { get; set; }
        [JsonPropertyName("L_BS_m")]          public double LBsM { get; set; }
        [JsonPropertyName("L_RBS_m")]         public double LRbsM { get; set; }
        [JsonPropertyName("L_ASH_m")]         public double LAshM { get; set; }
        [JsonPropertyName("B_CP_m")]          public double BCpM { get; set; }
        [JsonPropertyName("k_SAGF")]          public double KSagF { get; set; }
        [JsonPropertyName("beta1_deg")]       public double Beta1Deg { get; set; }
        [JsonPropertyName("beta2_deg")]       public double Beta2Deg { get; set; }
        [JsonPropertyName("view_mast_x_m")]   public double ViewMastXM { get; set; }
        [JsonPropertyName("view_mast_y_m")]   public double ViewMastYM { get; set; }
        [JsonPropertyName("view_mast_z_m")]   public double ViewMastZM { get; set; }
        /// <summary>
        /// The key beta_m_deg binds to MastRakeDeg, whose name does not echo the key, so search by
        /// key when tracing a file field.
        /// </summary>
        [JsonPropertyName("beta_m_deg")]      public double MastRakeDeg { get; set; }
        [JsonPropertyName("wing_mast")]       public bool WingMast { get; set; }
        [JsonPropertyName("W_WM_m")]          public double WWmM { get; set; }
        [JsonPropertyName("GZ30_m")]          public double Gz30M { get; set; }
        [JsonPropertyName("V_CG_m")]          public double VCgM { get; set; }
        [JsonPropertyName("n_PH")]            public double NPh { get; set; }
        [JsonPropertyName("A_F1_m2")]         public double AF1M2 { get; set; }
        [JsonPropertyName("A_M1_m2")]         public double AM1M2 { get; set; }
        [JsonPropertyName("h_CLR_m")]         public double HClrM { get; set; }
        [JsonPropertyName("notes")]           public string Notes { get; set; } = "";
    }
}
