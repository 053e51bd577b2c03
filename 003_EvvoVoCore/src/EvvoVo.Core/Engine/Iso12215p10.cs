using System;
using System.Collections.Generic;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>EN ISO 12215-10:2020 — rig loads and rig attachment points.</summary>
    public static class Iso12215p10
    {
        /// <summary>One line of a self-test: a printed figure and what the engine gives for it.</summary>
        public class Check
        {
            public string Item { get; set; } = "";
            public double Expected { get; set; }
            public double Actual { get; set; }
            public double TolPct { get; set; }
            public string Source { get; set; } = "";
            public bool Pass { get; set; }
        }

        public class RigLoads
        {
            public bool Valid { get; set; }
            public string Why { get; set; } = "";
            public string Case { get; set; } = "";
            public double MD { get; set; }
            public double MDSails { get; set; }
            public double KAbove { get; set; }
            public double FChs { get; set; }
            public double FChd { get; set; }
            public double FAT1 { get; set; }
            public double FAT1b { get; set; }
        }

        public static RigLoads Compute(Project p)
        {
            return new RigLoads { Valid = false, Why = "the ISO 12215-10 rig-load module is not available." };
        }
    }
}
