/*
 * Bindable JSON model of a built-up section's type and dimensions. Each geometry setter raises
 * change notifications for itself and for the four calculated section values. Those values are
 * recomputed through SectionCalc on every read. BuildAutoName derives a compact designation from
 * the same dimensions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvvoVo.Core.Geometry;

namespace EvvoVo.Core.Domain
{
    /// <summary>
    /// Built-up stiffener/girder section.
    /// Plate in flat-bar notation (Hw mm tall × Tw mm thick). Flange optional.
    /// </summary>
    public class Profile : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        /// <summary>
        /// Every geometry setter calls this, so bound views refresh the derived area, modulus,
        /// inertia and neutral axis along with the changed input; Name bypasses it because it does
        /// not affect geometry.
        /// </summary>
        void GeomChanged(string prop)
        {
            Raise(prop);
            Raise(nameof(CalcAshCm2));
            Raise(nameof(CalcZminCm3));
            Raise(nameof(CalcICm4));
            Raise(nameof(CalcNaMm));
        }

        string _name = "";
        [JsonPropertyName("name")] public string Name { get => _name; set { if (_name != value) { _name = value; Raise(nameof(Name)); } } }

        string _type = "flatbar";
        [JsonPropertyName("type")] public string Type
        {
            get => _type;
            set { if (_type != value) { _type = value; GeomChanged(nameof(Type)); } }
        }

        double _hw, _tw, _bf, _tf, _bp, _tp;
        /// <summary>
        /// A setter raises nothing when the assigned value equals the stored one, so rewriting the
        /// same dimension causes no refresh.
        /// </summary>
        [JsonPropertyName("hw")] public double Hw { get => _hw; set { if (_hw != value) { _hw = value; GeomChanged(nameof(Hw)); } } }
        [JsonPropertyName("tw")] public double Tw { get => _tw; set { if (_tw != value) { _tw = value; GeomChanged(nameof(Tw)); } } }
        [JsonPropertyName("bf")] public double Bf { get => _bf; set { if (_bf != value) { _bf = value; GeomChanged(nameof(Bf)); } } }
        [JsonPropertyName("tf")] public double Tf { get => _tf; set { if (_tf != value) { _tf = value; GeomChanged(nameof(Tf)); } } }
        [JsonPropertyName("bp")] public double Bp { get => _bp; set { if (_bp != value) { _bp = value; GeomChanged(nameof(Bp)); } } }
        [JsonPropertyName("tp")] public double Tp { get => _tp; set { if (_tp != value) { _tp = value; GeomChanged(nameof(Tp)); } } }

        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

        // ── Calculated display properties (read-only) ─────────────────────
        [JsonIgnore] public double CalcAshCm2 => SectionCalc.FromProfile(this).WebAreaCm2;
        [JsonIgnore] public double CalcZminCm3 => SectionCalc.FromProfile(this).ZMinCm3;
        [JsonIgnore] public double CalcICm4 => SectionCalc.FromProfile(this).ICm4;
        [JsonIgnore] public double CalcNaMm => SectionCalc.FromProfile(this).NaFromPlateMm;

        /// <summary>
        /// Whole dimensions print as integers and others with up to two decimals in invariant
        /// culture, so 7.5 prints as 7.5 in any locale.
        /// </summary>
        public string BuildAutoName()
        {
            // Smart-int format, FB/HP/L/T prefix, with optional "+bf×tf" flange.
            static string F(double f) =>
                f == Math.Floor(f) ? ((long)f).ToString(CultureInfo.InvariantCulture)
                                   : f.ToString("0.##", CultureInfo.InvariantCulture);
            // A flange counts only when both its width and thickness are positive; a bulb is
            // always prefixed HP, but any flange is still appended.
            bool hasFl = Bf > 0 && Tf > 0;
            // Example: type angle with Hw 100, Tw 8, Bf 50, Tf 6 gives L100x8+50x6; any other
            // non-bulb type with a flange gives T, and no flange gives FB, e.g. FB100x8.
            string prefix = Type == "bulb" ? "HP" : (hasFl ? (Type == "angle" ? "L" : "T") : "FB");
            var dims = prefix + F(Hw) + "x" + F(Tw);
            if (hasFl) dims += "+" + F(Bf) + "x" + F(Tf);
            return dims;
        }
    }
}
