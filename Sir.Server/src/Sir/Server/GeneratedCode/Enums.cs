namespace Sir.Server.GeneratedCode.Enums
{
    /// <summary>
    /// Parameter ids of the socket protocol (offset 8 of every message header).
    /// </summary>
    public class CParams
    {
        /// <summary>
        /// These values are the ids sent and compared at header offset 8. Renumbering one changes
        /// what the other side of the socket receives.
        /// </summary>
        public enum Enum
        {
            PARAM_REQUEST = 1,
            CORE_IS_STARTED = 2,
            DOTNETSVR_IS_STARTED = 3,
            DOTNETSVR_STATUS = 4,
            DOTNETSVR_STATUS_STRING = 5,
            DOTNETSVR_SIR_CALC_STATUS = 6,
            DOTNETSVR_SIR_CALC_SETUP = 7,
            DOTNETSVR_SIR_CALC_REQUEST = 8,
            DOTNETSVR_SIR_CALC_RESULTS = 9,
            DOTNETSVR_SIR_CALC_FOREGROUND_STATUS = 10,
            DOTNETSVR_SIR_CALC_FOREGROUND_REQUEST = 11,
            DOTNETSVR_SIR_VERSION_STRING = 12,
            DOTNETSVR_SIR_STATUS_STRING = 13,
            APPERANCE_LANGUAGE = 14,
            ROUNDTRIP_TIMING = 15,
        }
    }

    public class CDotNetSvrStatus
    {
        /// <summary>
        /// Sent as a 4-byte int in DOTNETSVR_STATUS replies, so the numbers are part of the
        /// protocol.
        /// </summary>
        public enum Enum
        {
            OFFLINE = 0,
            WAIT_CORE = 1,
            READY = 2,
            ERROR = 3,
        }
    }

    public class CDotNetSvrSIRCalcStatus
    {
        public enum Enum
        {
            /// <summary>
            /// The default value: the uninitialized status that HandleMessage replaces by READY.
            /// </summary>
            OFFLINE = 0,
            /// <summary>
            /// HandleCalculationStatus acts only on READY (1) when a status message comes in.
            /// </summary>
            READY = 1,
            SETUP_OK = 2,
            CALC_OK = 3,
            WARNING = 4,
            ERR_SETUP = 5,
            ERR_CALC = 6,
        }
    }

    public class CApperanceLanguage
    {
        /// <summary>
        /// Each value needs an entry in Program.MapXL3LanguageToSirLanguage. A value without one
        /// makes SetSIRLanguage set the ERROR status.
        /// </summary>
        public enum Enum
        {
            ENGLISH = 0,
            GERMAN = 1,
            FRENCH = 2,
            ITALIAN = 3,
            SPANISH = 4,
            CHINESE = 5,
        }
    }

    /// <summary>
    /// One value per standard family of the calculation library.
    /// </summary>
    public class CSiStandard
    {
        public enum Enum
        {
            ISO_16283 = 0,
            ISO_140 = 1,
            DOC_E = 2,
            ASTM = 3,
            GBT_19889 = 4,
            SIA_181 = 5,
            DIN_4109 = 6,
            ISO_10140 = 7,
            BB93 = 8,
            SIA_181_2020 = 9,
            NEN_5077 = 10,
            GBT_19889_2020 = 11,
        }
    }

    public class CSiPartitionType
    {
        public enum Enum
        {
            AIRBORNE = 0,
            IMPACT = 1,
            FACADE = 2,
        }
    }

    public class CSiImpactSource
    {
        public enum Enum
        {
            TAPPING_MACHINE = 0,
            RUBBER_BALL = 1,
        }
    }

    /// <summary>
    /// The facade measurement methods, then the ASTM methods (read for ASTM facade).
    /// </summary>
    public class CSiFacadeMethod
    {
        public enum Enum
        {
            ELEMENT_LOUDSPEAKER = 0,
            ELEMENT_ROAD_TRAFFIC = 1,
            ELEMENT_RAILWAY_TRAFFIC = 2,
            ELEMENT_AIRCRAFT_TRAFFIC = 3,
            GLOBAL_LOUDSPEAKER = 4,
            GLOBAL_ROAD_TRAFFIC = 5,
            GLOBAL_RAILWAY_TRAFFIC = 6,
            GLOBAL_AIRCRAFT_TRAFFIC = 7,
            ASTM_CALIBRATED_SOURCE = 8,
            ASTM_NEARBY_AVERAGE = 9,
            ASTM_FLUSH = 10,
        }
    }

    public class CTwelfthSpectrumOctRes
    {
        public enum Enum
        {
            OCTAVE = 0,
            THIRD_OCTAVE = 1,
            TWELFTH_OCTAVE = 2,
        }
    }

    public class CRT60TMeas
    {
        public enum Enum
        {
            T20 = 0,
            T30 = 1,
        }
    }

    public class CNumOfSpeakerPositions
    {
        /// <summary>
        /// The value is the number of positions, so it starts at 1 rather than 0.
        /// </summary>
        public enum Enum
        {
            ONE = 1,
            TWO = 2,
        }
    }

    /// <summary>
    /// Type of one measurement average; OFF marks an unused average.
    /// </summary>
    public class CSiBaseMeasurement
    {
        /// <summary>
        /// OFF is 0, so an average slot left zero-filled counts as unused.
        /// </summary>
        public enum Enum
        {
            OFF = 0,
            L1_POS1 = 1,
            L1_POS2 = 2,
            L2_POS1 = 3,
            L2_POS2 = 4,
            B2 = 5,
            T2 = 6,
        }
    }

    public class CSiSpectrumAdaptionTerms
    {
        public enum Enum
        {
            OFF = 0,
            C_100_3150 = 1,
            C_50_3150 = 2,
            C_50_5000 = 3,
            C_100_5000 = 4,
            CTR_100_3150 = 5,
            CTR_50_3150 = 6,
            CTR_50_5000 = 7,
            CTR_100_5000 = 8,
            CI_100_2500 = 9,
            CI_50_2500 = 10,
        }
    }

    /// <summary>
    /// Result type of a result slot; SETTINGS marks a slot without a result.
    /// </summary>
    public class CSiTopMenuSelect
    {
        public enum Enum
        {
            SETTINGS = 0,
            D = 1,
            DN = 2,
            DNT = 3,
            R_PR = 4,
            GLM_DLS_2M = 5,
            GLM_DLS_2MN = 6,
            GLM_DLS_2MNT = 7,
            TM_L_PR_N = 8,
            TM_L_PR_NT = 9,
            RB_L_PR_FMAX = 10,
            RB_L_PR_FMAX_VT = 11,
            ELM_D = 12,
            ELM_R_PR_45 = 13,
            ASTM_NR = 14,
            ASTM_NNR = 15,
            ASTM_ATL = 16,
            ASTM_ISPL = 17,
            ASTM_ANISPL = 18,
            ASTM_RTNISPL = 19,
            ASTM_OINR = 20,
            ASTM_AOITL = 21,
        }
    }
}
