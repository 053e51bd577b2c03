using System;
using System.Globalization;
using System.Linq;

namespace CyroNia
{
    /// <summary>
    /// Global (not per-project) settings: the stock plate thicknesses [mm] and whether Calculate
    /// writes the next one up into plates that have no built thickness yet. Kept with the
    /// plug-in's settings.
    /// </summary>
    public static class ScantlingSettings
    {
        private const string ListKey = "std_thickness_list", AutoKey = "std_thickness_auto";

        public static readonly double[] DefaultList = { 3, 4, 5, 6, 8, 10, 12, 15, 20, 25, 30 };

        public static double[] Thicknesses
        {
            get
            {
                double[] list = Parse(ScantlingPanel.Pref(ListKey, ""));
                return list.Length > 0 ? list : DefaultList;
            }
            set => ScantlingPanel.SetPref(ListKey, Format(value));
        }

        public static bool AutoStandardThickness
        {
            get => ScantlingPanel.Pref(AutoKey, "0") == "1";
            set => ScantlingPanel.SetPref(AutoKey, value ? "1" : "0");
        }

        /// <summary>The smallest size on the list that is at least the requirement; 0 when none is.</summary>
        public static double NextUp(double req, double[] list) =>
            list.Where(t => t >= req).DefaultIfEmpty(0).Min();

        public static string Format(double[] list) =>
            string.Join(", ", list.Select(t => t.ToString("0.##", CultureInfo.InvariantCulture)));

        /// <summary>Sizes separated by commas, semicolons or spaces, sorted; empty when anything in it is unreadable.</summary>
        public static double[] Parse(string text)
        {
            var sizes = (text ?? "").Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new double[sizes.Length];
            for (int i = 0; i < sizes.Length; i++)
                if (!double.TryParse(sizes[i], NumberStyles.Float, CultureInfo.InvariantCulture, out list[i]) || list[i] <= 0)
                    return Array.Empty<double>();
            return list.Distinct().OrderBy(t => t).ToArray();
        }
    }
}
