/*
 * Collects up to four calculated sound insulation results, each tagged with the top-menu selection
 * it is shown under, and turns them into one fixed-size byte buffer. FromCalculationResults clears
 * the four slots. It then fills one slot per group in the result dictionary: it maps the group to
 * a display selection through one of two static tables and copies the rounded band values, the
 * optional shifted reference, the rounded rating and the optional spectrum adaption terms.
 * ToBuffer then writes all four slots, in array order, into a buffer of
 * CDotNetSvrSIRCalcResults.Size bytes. Any exception while filling is caught and reported as a
 * false return.
 */
#pragma warning disable 8600
#pragma warning disable 8633

using System;
using System.Collections.Generic;
using System.Linq;
using TordeZo.BuildingAcoustics.Core;
using Sir.Server.GeneratedCode.Enums;
using static Sir.Server.GeneratedCode.Structs;

namespace Sir.Server
{
    /// <summary>
    /// Container for 4 <seealso cref="SIRCalcResult"/> objects used to store calculated results
    /// and convert them into a byte buffer.
    /// </summary>
    internal class SIRCalcResults
    {
        /// <summary>
        /// Always exactly four slots, created once in the constructor and reused; Clear and
        /// FromCalculationResults overwrite them in place rather than replacing the objects.
        /// </summary>
        private SIRCalcResult[] _results;

        /// <summary>
        /// Constructor.
        /// Create 4 <seealso cref="SIRCalcResult"/> objects.
        /// </summary>
        internal SIRCalcResults()
        {
            _results = new SIRCalcResult[4];
            for (int i = 0; i < 4; i++)
            {
                // Every slot is created up front, so the other methods can index all four without
                // null checks.
                _results[i] = new SIRCalcResult();
            }
        }

        /// <summary>
        /// Clear all four (empty) results.
        /// </summary>
        internal void Clear()
        {
            for (int i = 0; i < 4; i++)
            {
                // Clears every slot, not just the filled ones, so a later fill with fewer groups
                // leaves no stale data in the unused slots.
                _results[i].Clear();
            }
        }

        /// <summary>
        /// returns the Result requested from the internal array of 4 results.
        /// </summary>
        /// <param name="tms">Requested result</param>
        /// <returns>Returns the Result CDotNetSvrSIRCalcResult</returns>
        private CDotNetSvrSIRCalcResult? GetResult(CSiTopMenuSelect.Enum tms)
        {
            // Scans the slots in order and returns the first match. Several groups map to the same
            // selection (RPrime and RPrimeM both map to R_PR), so two slots can share a type, and
            // the lower index wins.
            for (int i = 0; i < 4; i++)
            {
                if (_results[i].ResultType == tms)
                {
                    return _results[i].Result;
                }
            }

            // No slot carries the requested selection.
            return null;
        }

        /// <summary>
        /// Checks whether the internal array is empty.
        /// </summary>
        /// <returns>True: if array is empty, false: not empty.</returns>
        internal bool isEmpty()
        {
            // Stays true only when all four slots report IsEmpty; the first non-empty slot ends
            // the scan.
            bool result = true;

            for (int i = 0; i < 4; i++)
            {
                if (!_results[i].IsEmpty)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Fills and converts the internal array into a byte array.
        /// </summary>
        /// <returns>Returns filled byte array.</returns>
        internal byte[]? ToBuffer()
        {
            // The buffer size comes from the fixed struct size, not from how many slots were
            // filled, so unused slots are written in their cleared state.
            byte[] buffer = new byte[CDotNetSvrSIRCalcResults.Size];
            int index = 0;

            for (int i = 0; i < 4; i++)
            {
                // Each slot writes at the shared index and advances it, so slot i+1 starts where
                // slot i ended; the order of the slots is the order in the buffer.
                if (!_results[i].ToBuffer(buffer, ref index))
                {
                    // One failed slot discards the whole buffer rather than returning a partly
                    // written one.
                    return null;
                }
            }

            return buffer;
        }


        /// <summary>
        /// Maps the calculation groups to the displayed top menu selection.
        /// </summary>
        private static Dictionary<Group, CSiTopMenuSelect.Enum> MapGroupToSiTopMenuSelect = new Dictionary<Group, CSiTopMenuSelect.Enum>() 
        {
            // 1) Airborne Sound Insulation
            { Group.D,          /* 6 */ CSiTopMenuSelect.Enum.D },           // level difference
            { Group.Dn,         /* 8 */ CSiTopMenuSelect.Enum.DN },          // adapted level difference
            { Group.DnT,        /* 7 */ CSiTopMenuSelect.Enum.DNT },         // standardized adapted level difference

            { Group.RPrime,     /* 9 */ CSiTopMenuSelect.Enum.R_PR },        // apparent sound reduction index

            // 2) Airborne Sound Insulation for Simplified Method
            { Group.D2m,        /* 32 */ CSiTopMenuSelect.Enum.GLM_DLS_2M },
            { Group.D2mComman,  /* 33 */ CSiTopMenuSelect.Enum.GLM_DLS_2MN },
            { Group.D2mCommanT, /* 34 */ CSiTopMenuSelect.Enum.GLM_DLS_2MNT },

            { Group.RPrimeM,    /* 47 */ CSiTopMenuSelect.Enum.R_PR },        // apparent sound reduction index

            { Group.DlsComma2m, /* 21 */ CSiTopMenuSelect.Enum.GLM_DLS_2M },
            { Group.DlsComma2mComman, /* 22 */ CSiTopMenuSelect.Enum.GLM_DLS_2MN },
            { Group.DlsComma2mCommanT, /* 23 */ CSiTopMenuSelect.Enum.GLM_DLS_2MNT },

            { Group.LPrimen,    /* 13 */ CSiTopMenuSelect.Enum.TM_L_PR_N },   // normalized impact sound level
            { Group.LPrimenT,   /* 12 */ CSiTopMenuSelect.Enum.TM_L_PR_NT },  // standardized normalized impact sound level

            { Group.LPrimeiCommaFmax, /* 41 */ CSiTopMenuSelect.Enum.RB_L_PR_FMAX },    // apparent normalized impact sound level
            { Group.LPrimeiCommaFmaxCommaVCommaT, /* 30 */ CSiTopMenuSelect.Enum.RB_L_PR_FMAX_VT }, // apparent standardized normalized impact sound level

            { Group.D45DegreeCommanT, /* 46 */ CSiTopMenuSelect.Enum.ELM_D },

            { Group.RPrime45Degree, /* 24 */ CSiTopMenuSelect.Enum.ELM_R_PR_45 },

            { Group.R,          /* 28 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.DnCommae,   /* 27 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.Ln,         /* 29 */ CSiTopMenuSelect.Enum.SETTINGS },

            { Group.NR,         /* 15 */ CSiTopMenuSelect.Enum.ASTM_NR },
            { Group.NNR,        /* 16 */ CSiTopMenuSelect.Enum.ASTM_NNR },
            { Group.ATL,        /* 17 */ CSiTopMenuSelect.Enum.ASTM_ATL },
            { Group.ISPL,       /* 18 */ CSiTopMenuSelect.Enum.ASTM_ISPL },
            { Group.ANISPL,     /* 19 */ CSiTopMenuSelect.Enum.ASTM_ANISPL },
            { Group.RTNISPL,    /* 20 */ CSiTopMenuSelect.Enum.ASTM_RTNISPL },

            { Group.OINR,       /* 25 */ CSiTopMenuSelect.Enum.ASTM_OINR },
            { Group.AOITL,      /* 26 */ CSiTopMenuSelect.Enum.ASTM_AOITL },

            { Group.DeltaL,          /* 31 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.G,               /* 35 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.LiCommaFmax,     /* 36 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.DeltaLr,         /* 37 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.LnComma0,        /* 38 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.LiCommaFmaxComma0, /* 39 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.LiCommaFmaxCommaVCommaT, /* 40 */ CSiTopMenuSelect.Enum.SETTINGS },

            { Group.DnCommaeCommaM,  /* 42 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.RPrimemax,       /* 43 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.RPrimeF,         /* 44 */ CSiTopMenuSelect.Enum.SETTINGS },
            { Group.DnCommaeCommaF,  /* 45 */ CSiTopMenuSelect.Enum.SETTINGS },
        };

        /// <summary>
        /// Used when useRubberBallMap is true. Groups absent from both tables make the lookup in
        /// FromCalculationResults throw, which turns into a false return.
        /// </summary>
        private static Dictionary<Group, CSiTopMenuSelect.Enum> MapGroupToSiTopMenuSelect_RubberBall = new Dictionary<Group, CSiTopMenuSelect.Enum>() {
// 1) Airborne Sound Insulation
{ Group.D,          /* 6 */ CSiTopMenuSelect.Enum.D },           // level difference
{ Group.Dn,         /* 8 */ CSiTopMenuSelect.Enum.DN },          // adapted level difference
{ Group.DnT,        /* 7 */ CSiTopMenuSelect.Enum.DNT },         // standardized adapted level difference

{ Group.RPrime,     /* 9 */ CSiTopMenuSelect.Enum.R_PR },         // apparent sound reduction index

// 2) Airborne Sound Insulation for Simplified Method
{ Group.D2m,        /* 32 */ CSiTopMenuSelect.Enum.GLM_DLS_2M },
{ Group.D2mComman,  /* 33 */ CSiTopMenuSelect.Enum.GLM_DLS_2MN },
{ Group.D2mCommanT, /* 34 */ CSiTopMenuSelect.Enum.GLM_DLS_2MNT },

{ Group.RPrimeM,    /* 47 */ CSiTopMenuSelect.Enum.R_PR },         // apparent sound reduction index

{ Group.DlsComma2m, /* 21 */ CSiTopMenuSelect.Enum.GLM_DLS_2M },
{ Group.DlsComma2mComman, /* 22 */ CSiTopMenuSelect.Enum.GLM_DLS_2MN },
{ Group.DlsComma2mCommanT, /* 23 */ CSiTopMenuSelect.Enum.GLM_DLS_2MNT },

{ Group.LPrimen,    /* 13 */ CSiTopMenuSelect.Enum.RB_L_PR_FMAX },    // normalized impact sound level
{ Group.LPrimenT,   /* 12 */ CSiTopMenuSelect.Enum.RB_L_PR_FMAX_VT },   // standardized normalized impact sound level

{ Group.LPrimeiCommaFmax, /* 41 */ CSiTopMenuSelect.Enum.RB_L_PR_FMAX },    // apparent normalized impact sound level
{ Group.LPrimeiCommaFmaxCommaVCommaT, /* 30 */ CSiTopMenuSelect.Enum.RB_L_PR_FMAX_VT },   // apparent standardized normalized impact sound level

{ Group.D45DegreeCommanT, /* 46 */ CSiTopMenuSelect.Enum.ELM_D },
{ Group.RPrime45Degree, /* 24 */ CSiTopMenuSelect.Enum.ELM_R_PR_45 },

{ Group.R,          /* 28 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.DnCommae,   /* 27 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.Ln,         /* 29 */ CSiTopMenuSelect.Enum.SETTINGS },

{ Group.NR,         /* 15 */ CSiTopMenuSelect.Enum.ASTM_NR },
{ Group.NNR,        /* 16 */ CSiTopMenuSelect.Enum.ASTM_NNR },
{ Group.ATL,        /* 17 */ CSiTopMenuSelect.Enum.ASTM_ATL },
{ Group.ISPL,       /* 18 */ CSiTopMenuSelect.Enum.ASTM_ISPL },
{ Group.ANISPL,     /* 19 */ CSiTopMenuSelect.Enum.ASTM_ANISPL },
{ Group.RTNISPL,    /* 20 */ CSiTopMenuSelect.Enum.ASTM_RTNISPL },

{ Group.OINR,       /* 25 */ CSiTopMenuSelect.Enum.ASTM_OINR },
{ Group.AOITL,      /* 26 */ CSiTopMenuSelect.Enum.ASTM_AOITL },

{ Group.DeltaL,          /* 31 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.G,               /* 35 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.LiCommaFmax,     /* 36 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.DeltaLr,         /* 37 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.LnComma0,        /* 38 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.LiCommaFmaxComma0, /* 39 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.LiCommaFmaxCommaVCommaT, /* 40 */ CSiTopMenuSelect.Enum.SETTINGS },

{ Group.DnCommaeCommaM,  /* 42 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.RPrimemax,       /* 43 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.RPrimeF,         /* 44 */ CSiTopMenuSelect.Enum.SETTINGS },
{ Group.DnCommaeCommaF,  /* 45 */ CSiTopMenuSelect.Enum.SETTINGS },
        };

        /// <summary>
        /// Keys are matched exactly against the Subscript text of each adaption term; a subscript
        /// not listed here throws KeyNotFoundException, which FromCalculationResults catches and
        /// turns into false. The entries "I," and "l,r" reuse the CI_100_2500 and CI_50_2500 types.
        /// </summary>
        private static Dictionary<string, CSiSpectrumAdaptionTerms.Enum> MapStringValueToSpectrumAdaptionTerms = new Dictionary<string, CSiSpectrumAdaptionTerms.Enum>()
        {
{ "",               CSiSpectrumAdaptionTerms.Enum.OFF},
{ "100-3150",       CSiSpectrumAdaptionTerms.Enum.C_100_3150},
{ "50-3150",        CSiSpectrumAdaptionTerms.Enum.C_50_3150},
{ "50-5000",        CSiSpectrumAdaptionTerms.Enum.C_50_5000},
{ "100-5000",       CSiSpectrumAdaptionTerms.Enum.C_100_5000},
{ "tr,100-3150",    CSiSpectrumAdaptionTerms.Enum.CTR_100_3150},
{ "tr,50-3150",     CSiSpectrumAdaptionTerms.Enum.CTR_50_3150},
{ "tr,50-5000",     CSiSpectrumAdaptionTerms.Enum.CTR_50_5000},
{ "tr,100-5000",    CSiSpectrumAdaptionTerms.Enum.CTR_100_5000},
{ "I,100-2500",     CSiSpectrumAdaptionTerms.Enum.CI_100_2500},
{ "I,50-2500",      CSiSpectrumAdaptionTerms.Enum.CI_50_2500},
{ "I,",             CSiSpectrumAdaptionTerms.Enum.CI_100_2500}, // little bit hacky
{ "l,r",            CSiSpectrumAdaptionTerms.Enum.CI_50_2500},  // also hacky
        };

        /// <summary>
        /// Fills the slots from dictionaries keyed by calculation group. rating must hold every
        /// group in result, and shiftedReference and adaption_terms must too whenever they are
        /// non-empty; a missing key throws and yields false. After a false return, the slots filled
        /// before the failure keep their data, since nothing rolls them back.
        /// </summary>
        internal bool FromCalculationResults(Dictionary<Group, double[]> result, 
            Dictionary<Group, double[]> shiftedReference, 
            Dictionary<Group, double> rating,
            Dictionary<Group, StringValue[]> adaption_terms,
            bool useRubberBallMap)
        {
            // The rubber-ball map differs from the standard one only for Group.LPrimen and
            // Group.LPrimenT, which go to the RB_L_PR_FMAX entries instead of the TM_L_PR entries.
            var MapGroupToSiTopMenuSelect_ = useRubberBallMap ? MapGroupToSiTopMenuSelect_RubberBall : MapGroupToSiTopMenuSelect;

            try
            {
                // Starts from cleared slots so that groups from an earlier call do not survive
                // into this one.
                Clear();

                int i = 0;
                // Slots are assigned in the order the result dictionary enumerates, which fixes
                // their order in the buffer built later.
                foreach (var kvp in result)
                {
                    var group = kvp.Key;
                    // The indexer throws for a group that is not in the chosen table; the throw is
                    // caught below.
                    var displaygroup = MapGroupToSiTopMenuSelect_[group];
                    var value = kvp.Value;

                    // With a fifth group, i is 4 here and the access is outside the four-element
                    // array; the exception is caught below, so more than four groups ends in
                    // false.
                    _results[i].ResultType = displaygroup;
                    // set values: dimension of the result double[] must match with the destination 
                    for (int j = 0; j < value.Length; j++)
                    {
                        // Values are rounded to one decimal before narrowing to float, e.g. 48.26
                        // becomes 48.3. The loop runs over the source length, so a source longer
                        // than the destination array throws and is caught.
                        _results[i].Result.SData.Results[j] = (float)Math.Round(kvp.Value[j], 1);
                    }

                    // set shifted reference (if exists)
                    if (shiftedReference.Count > 0)
                    {
                        for (int j = 0; j < value.Length; j++)
                        {
                            // Unlike Results and Rating, shifted reference values are copied
                            // unrounded; the source length bound is the result array's, not the
                            // reference array's.
                            _results[i].Result.SData.ShiftedReference[j] = (float)shiftedReference[group][j];
                        }
                    }
                    // The rating is rounded to a whole number with Math.Round's default to-even
                    // rule, so 52.6 gives 53 and 52.5 gives 52.
                    _results[i].Result.SData.Rating = (float)Math.Round(rating[group], 0);

                    // set spectrum adaption terms
                    if (adaption_terms.Count > 0)
                    {
                        // The count is stored so the term arrays can be read back up to it; when
                        // adaption_terms is empty, the count keeps its cleared value.
                        _results[i].SpectrumAdaptionTermsCount = adaption_terms[group].Count();
                        for (int j = 0; j < _results[i].SpectrumAdaptionTermsCount; j++)
                        {
                            _results[i].SpectrumAdaptionTermsValues[j] = (int)adaption_terms[group][j].Value;
                            // Each term is stored as an integer value (the cast truncates, so 2.7
                            // becomes 2) plus a type looked up by subscript in
                            // MapStringValueToSpectrumAdaptionTerms.
                            _results[i].SpectrumAdaptionTermsTypes[j] = MapStringValueToSpectrumAdaptionTerms[adaption_terms[group][j].Subscript];
                        }
                    }

                    i++;
                    // After the fourth group, i is 4 and the check passes.
                    if (i > 4)
                    {
                        return false; // warning: max 4 results allowed!
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                // The exception is reported only as its message on the console; the caller sees
                // just the false return.
                Console.WriteLine("SIRCalcResults.FromCalculationResults: " + exc.Message);
                return false;
            }
        }
    }
}
