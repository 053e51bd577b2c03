namespace EvvoVo.Core.Composites
{
    // The member names are the strings the Valvivel Composite library stores; they are parsed by name.

    /// <summary>Fibre family of a ply (ISO 12215-5 Annex C tables).</summary>
    public enum FibreFamily { EGlass, HSCarbon, Aramid, None }

    /// <summary>Reinforcement form of a ply (ISO 12215-5 Table C.2).</summary>
    public enum ReinforcementForm
    {
        /// <summary>
        /// Parsed case-insensitively from stored strings. Enum.TryParse also accepts numeric
        /// strings, so reordering or inserting members changes what a stored number means.
        /// InferForm never yields CsmSprayed; only an explicit record does.
        /// </summary>
        CsmHandLaid, CsmSprayed, WovenRoving, RovingMatCombination,
        /// <summary>
        /// Biaxial0_90 is InferForm's fallback when a type name matches nothing.
        /// </summary>
        Biaxial0_90, DoubleBias45, Triaxial, Quadraxial, UniDirectional
    }

    /// <summary>Evaluation level of the laminate properties (Table C.1). Ordered from best to least
    /// evaluated, so the maximum over a stack is its governing level.</summary>
    public enum EvaluationLevel { ELa, ELb, ELc }

    /// <summary>Sandwich core material family (ISO 12215-5 Annex D).</summary>
    public enum CoreFamily { EndGrainBalsa, RigidPvcI, RigidPvcII, LinearPvc, San, Honeycomb, Other }

    /// <summary>Moulding method, for the nominal fibre content of Table C.3.</summary>
    public enum MouldMethod { OpenMouldSimple, OpenMouldComplex, VacuumBag }

    /// <summary>Direction of loading relative to the fibres of a unidirectional ply.</summary>
    public enum FibreDirection { Parallel, Perpendicular }
}
