/*
 * Enumerations shared across the core library that select standards, test setups, measurement
 * methods, result groups and display options. Members without an explicit value are numbered from
 * zero by position, so inserting or reordering one shifts the number of every member after it.
 */
namespace TordeZo.BuildingAcoustics.Core
{
    public enum AstmMethod
    {
        CalibratedSource,
        NearbyAverage,
        Flush,
    }

    /// <summary>
    /// Internal, so it is not visible outside the core assembly.
    /// </summary>
    internal enum CalculationType
    {
        Average,
        Difference,
        LowFrequency,
        Background,
        Result,
        ShiftedReference,
        Max,
        BackgroundMax,
        AirborneDifference,
        AttenuatedAirborne,
        Airborne,
        Reference,
        BeforeFlanking,
        AfterFlanking,
        Level,
        Delta,
    }

    public enum Din4109Method
    {
        MeasurementsInRoom,
        BoundaryScan,
    }

    /// <summary>
    /// Identifies a measurement or result group. DataModel.Deserialize looks up ResultEnabled
    /// entries and measurements by these values and renames Ln measurements to LnComma0.
    /// </summary>
    public enum Group
    {
        NA,

        // in column group order
        L1,
        L2,
        B2,
        T2,
        /// <summary>
        /// The member holds its position, so D and every later group keep their numbers.
        /// </summary>
        Deprecated, // do not ever use this
        D,
        DnT,
        Dn,
        RPrime,
        C1,
        C2,
        LPrimenT,
        LPrimen,
        BC2,
        NR,
        NNR,
        ATL,
        ISPL,
        ANISPL,
        RTNISPL,
        DlsComma2m,
        DlsComma2mComman,
        DlsComma2mCommanT,
        RPrime45Degree,
        OINR,
        AOITL,
        DnCommae,
        R,
        Ln,
        LPrimeiCommaFmaxCommaVCommaT,
        DeltaL,
        D2m,
        D2mComman,
        D2mCommanT,
        G,
        LiCommaFmax,
        DeltaLr,
        LnComma0,
        LiCommaFmaxComma0,
        LiCommaFmaxCommaVCommaT,
        LPrimeiCommaFmax,
        DnCommaeCommaM,
        RPrimemax,
        RPrimeF,
        DnCommaeCommaF,
        D45DegreeCommanT,
        RPrimeM,
    }

    public enum ImportLevel
    {
        Eq,
        Max,
        E,
    }

    public enum InputRange
    {
        High,
        Mid,
        Low,
    }

    public enum MainView
    {
        Measurements,
        Calculations,
        Results,
    }

    /// <summary>
    /// Each noise source has an Element and a Global variant. Loading an old project can switch
    /// ElementLoudspeaker to GlobalLoudspeaker.
    /// </summary>
    public enum MeasurementMethod
    {
        ElementLoudspeaker,
        ElementRoadTraffic,
        ElementRailwayTraffic,
        ElementAircraftTraffic,
        GlobalLoudspeaker,
        GlobalRoadTraffic,
        GlobalRailwayTraffic,
        GlobalAircraftTraffic,
    }

    public enum Room
    {
        None,
        Source,
        Receiving,
        Any,
    }

    public enum Rt60Method
    {
        T20,
        T30,
    }

    /// <summary>
    /// TappingMachine is member zero and so the default of an unset SoundSource.
    /// </summary>
    public enum SoundSource
    {
        TappingMachine,
        RubberBall,
    }

    /// <summary>
    /// Sia181_2020 and Gbt19889_2020 are separate members from Sia181 and Gbt19889, each with its
    /// own value, so code that handles one does not cover the other.
    /// </summary>
    public enum StandardFamily
    {
        /// <summary>
        /// DIN EN ISO 16283 (2014)
        /// </summary>
        Iso16283,

        /// <summary>
        /// DIN EN ISO 140 (2006)
        /// </summary>
        Iso140,

        /// <summary>
        /// prEN ISO 140 DAMP for technical tests only
        /// </summary>
        DocE,

        Astm,
        Gbt19889,
        Sia181,
        Din4109,
        Iso10140,

        BB93,

        /// <summary>
        /// SIA Merkblatt 2181 2020
        /// </summary>
        Sia181_2020,

        /// <summary>
        /// NTA 8012:2023 (NEN5077)
        /// </summary>
        Nen5077,

        /// <summary>
        /// GB/T 19889.19-2023
        /// </summary>
        Gbt19889_2020,
    }

    public enum StandardPart
    {
        /// <summary>
        /// Numbering starts at 1, so default(StandardPart), which is 0, matches no named member and
        /// an unset part cannot be mistaken for Airborne.
        /// </summary>
        Airborne = 1,
        Impact,
        Facade,
    }

    /// <summary>
    /// Loading an old ISO 10140 airborne project can move it from FullSizeTestOpening to
    /// ReducedSizeTechnicalElement.
    /// </summary>
    public enum TestArrangement
    {
        FullSizeTestOpening,
        ReducedSizeBuildingElement,
        ReducedSizeTechnicalElement,
    }

    public enum Unit
    {
        Meters,
        Feet,
    }
}
