using System.Collections.Generic;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core
{
    /// <summary>
    /// What the groups mean: their display names, report titles, units and the result groups
    /// each standard yields.
    /// </summary>
    public static class Groups
    {
        /// <summary>
        /// The measured groups a user can give a nickname.
        /// </summary>
        public static readonly List<Group> Mapped = new List<Group>
        {
            Group.L1, Group.L2, Group.B2, Group.T2, Group.C1, Group.C2, Group.BC2
        };

        /// <summary>
        /// Names with subscripts in braces; Const.SubstitutePlaceholder fills in the method and the
        /// angle.
        /// </summary>
        public static readonly Dictionary<Group, string> NamesWithSubscript = new Dictionary<Group, string>
        {
            { Group.DnT, "D_{nT}" },
            { Group.Dn, "D_{n}" },
            { Group.LPrimenT, "L'_{nT}" },
            { Group.LPrimen, "L'_{n}" },
            { Group.DlsComma2m, "D_{" + Const.MethodPlaceholder + ",2m}" },
            { Group.DlsComma2mComman, "D_{" + Const.MethodPlaceholder + ",2m,n}" },
            { Group.DlsComma2mCommanT, "D_{" + Const.MethodPlaceholder + ",2m,nT}" },
            { Group.RPrime45Degree, "R'_{" + Const.AnglePlaceholder + "°}" },
            { Group.DnCommae, "D_{n,e}" },
            { Group.Ln, "L_{n}" },
            { Group.DeltaL, "ΔL" },
            { Group.LPrimeiCommaFmaxCommaVCommaT, "L'_{i,Fmax,V,T}" },
            { Group.D2m, "D_{2m}" },
            { Group.D2mComman, "D_{2m,n}" },
            { Group.D2mCommanT, "D_{2m,nT}" },
            { Group.LiCommaFmax, "L_{i,Fmax}" },
            { Group.DeltaLr, "ΔL_{r}" },
            { Group.LnComma0, "L_{n,0}" },
            { Group.LiCommaFmaxComma0, "L_{i,Fmax,0}" },
            { Group.LiCommaFmaxCommaVCommaT, "L_{i,Fmax,V,T}" },
            { Group.LPrimeiCommaFmax, "L'_{i,Fmax}" },
            { Group.DnCommaeCommaM, "D_{n,e,M}" },
            { Group.RPrimemax, "R'_{max}" },
            { Group.RPrimeF, "R'_{F}" },
            { Group.DnCommaeCommaF, "D_{n,e,F}" },
            { Group.D45DegreeCommanT, "D_{" + Const.AnglePlaceholder + "°,nT}" },
            { Group.RPrimeM, "R'_{M}" },
        };

        /// <summary>
        /// The report title of each result group.
        /// </summary>
        public static readonly Dictionary<Group, string> ResultsTitles = new Dictionary<Group, string>
        {
            { Group.D, Resources.Report_Title_D },
            { Group.DnT, Resources.Report_Title_DnT },
            { Group.Dn, Resources.Report_Title_Dn },
            { Group.RPrime, Resources.Report_Title_RPrime },
            { Group.LPrimenT, Resources.Report_Title_LnT },
            { Group.LPrimen, Resources.Report_Title_Ln },
            { Group.NR, Resources.Report_Title_Nr },
            { Group.NNR, Resources.Report_Title_Nnr },
            { Group.ATL, Resources.Report_Title_Atl },
            { Group.ISPL, Resources.Report_Title_Ispl },
            { Group.ANISPL, Resources.Report_Title_Anispl },
            { Group.RTNISPL, Resources.Report_Title_Rtnispl },
            { Group.DlsComma2m, Resources.Report_Title_D },
            { Group.DlsComma2mComman, Resources.Report_Title_Dn },
            { Group.DlsComma2mCommanT, Resources.Report_Title_DnT },
            { Group.RPrime45Degree, Resources.Report_Title_RPrime },
            { Group.OINR, Resources.Report_Title_OINR },
            { Group.AOITL, Resources.Report_Title_AOITL },
            { Group.DnCommae, Resources.Report_Title_DnCommae },
            { Group.R, Resources.Report_Title_R },
            { Group.Ln, Resources.Report_Title_Ln },
            { Group.LPrimeiCommaFmaxCommaVCommaT, Resources.Report_Title_LPrimeiCommaFmaxCommaVCommaT },
            { Group.DeltaL, Resources.Report_Title_DeltaL },
            { Group.D2m, Resources.Report_Title_D },
            { Group.D2mComman, Resources.Report_Title_Dn },
            { Group.D2mCommanT, Resources.Report_Title_DnT },
            { Group.G, Resources.Report_Title_G },
            { Group.LiCommaFmax, Resources.Report_Title_LiCommaFmax },
            { Group.DeltaLr, Resources.Report_Title_DeltaL },
            { Group.LnComma0, Resources.Report_Title_Ln },
            { Group.LiCommaFmaxComma0, Resources.Report_Title_LiCommaFmax },
            { Group.LiCommaFmaxCommaVCommaT, Resources.Report_Title_LPrimeiCommaFmaxCommaVCommaT },
            { Group.LPrimeiCommaFmax, Resources.Report_Title_LiCommaFmax },
            { Group.DnCommaeCommaM, Resources.Report_Title_DnCommae },
            { Group.RPrimemax, Resources.Report_Title_RPrime },
            { Group.RPrimeF, Resources.Report_Title_RPrime },
            { Group.DnCommaeCommaF, Resources.Report_Title_DnCommae },
            { Group.D45DegreeCommanT, Resources.Report_Title_DnT },
            { Group.RPrimeM, Resources.Report_Title_RPrime },
        };

        /// <summary>
        /// The result groups of a standard, in display order; each is one that the partition
        /// PartitionFactory picks for these settings can compute.
        /// </summary>
        public static List<Group> GetResults(StandardFamily family, StandardPart part, SoundSource source, TestArrangement arrangement, MeasurementMethod method)
        {
            // The part is switched first and the family only inside it, so a family's lists depend
            // on the part. Any part other than Airborne or Impact takes the last branch.
            switch (part)
            {
                case StandardPart.Airborne:
                    switch (family)
                    {
                        case StandardFamily.Astm:
                            return new List<Group> { Group.NR, Group.NNR, Group.ATL };
                        case StandardFamily.Iso10140:
                            // For ISO 10140 only a reduced-size technical element yields Dn,e.
                            // Every other arrangement yields R. Iso140AirbornePartition may later
                            // move either result to a flanking-limited group.
                            return arrangement == TestArrangement.ReducedSizeTechnicalElement
                                ? new List<Group> { Group.DnCommae }
                                : new List<Group> { Group.R };
                        case StandardFamily.BB93:
                            return new List<Group> { Group.DnT };
                        // Every family without its own case gets the four field results D, DnT, Dn
                        // and R'.
                        default:
                            return new List<Group> { Group.D, Group.DnT, Group.Dn, Group.RPrime };
                    }
                case StandardPart.Impact:
                    switch (family)
                    {
                        case StandardFamily.Astm:
                            return new List<Group> { Group.ISPL, Group.ANISPL, Group.RTNISPL };
                        case StandardFamily.Iso10140:
                            // The rubber-ball list needs both family support for this part and a
                            // rubber-ball source. Otherwise Ln and ΔL are returned, even when the
                            // source is RubberBall.
                            return family.SupportsRubberBall(part) && source == SoundSource.RubberBall
                                ? new List<Group> { Group.LiCommaFmax, Group.LiCommaFmaxCommaVCommaT, Group.DeltaLr }
                                : new List<Group> { Group.Ln, Group.DeltaL };
                        case StandardFamily.BB93:
                            return new List<Group> { Group.LPrimenT };
                        default:
                            // As for ISO 10140, a rubber-ball source is ignored unless the family
                            // supports it for this part.
                            return family.SupportsRubberBall(part) && source == SoundSource.RubberBall
                                ? new List<Group> { Group.LPrimeiCommaFmax, Group.LPrimeiCommaFmaxCommaVCommaT }
                                : new List<Group> { Group.LPrimenT, Group.LPrimen };
                    }
                // For any other part, Astm and Nen5077 return fixed lists whatever the method. The
                // inner switch has no default, so other families fall through to the method checks
                // below.
                default:
                    switch (family)
                    {
                        case StandardFamily.Astm:
                            return new List<Group> { Group.OINR, Group.AOITL };
                        case StandardFamily.Nen5077:
                            return new List<Group> { Group.G };
                    }

                    // These two family-and-method pairs are tested before the generic element
                    // rule, so they take precedence over it.
                    if (family == StandardFamily.Din4109 && method == MeasurementMethod.GlobalLoudspeaker)
                        return new List<Group> { Group.DlsComma2m, Group.DlsComma2mComman, Group.DlsComma2mCommanT, Group.RPrime45Degree };
                    if (family == StandardFamily.Sia181_2020 && method == MeasurementMethod.ElementLoudspeaker)
                        return new List<Group> { Group.D, Group.D45DegreeCommanT, Group.RPrime45Degree };
                    if (family.SupportsMeasurementMethod(part) && method.IsElement())
                        return new List<Group> { Group.D, Group.RPrime45Degree };
                    // Fallback for every family and method not matched above.
                    return new List<Group> { Group.DlsComma2m, Group.DlsComma2mComman, Group.DlsComma2mCommanT };
            }
        }

        /// <summary>
        /// Improvements of a reference floor, rated against a reference level.
        /// </summary>
        public static bool IsDelta(Group group) => group == Group.DeltaL || group == Group.DeltaLr;

        /// <summary>
        /// Results that need no reverberation time.
        /// </summary>
        public static bool IsSimpleDifference(Group group)
        {
            // ΔL_r is listed but ΔL is not, so the two delta groups are treated differently here.
            switch (group)
            {
                case Group.D:
                case Group.DlsComma2m:
                case Group.D2m:
                case Group.NR:
                case Group.OINR:
                case Group.ISPL:
                case Group.LiCommaFmax:
                case Group.LPrimeiCommaFmax:
                case Group.DeltaLr:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Groups of the blocks that are imported from another project.
        /// </summary>
        public static bool IsSpecialImport(Group group)
        {
            // A group counts as a special import only if it equals the Group of one of these
            // blocks. A new imported reference block must be added here to be treated the same
            // way.
            return group == Blocks.AirborneDifference.Group || group == Blocks.ReferenceLevel.Group
                || group == Blocks.ReferenceLiCommaFmax.Group || group == Blocks.ReferenceRPrimemax.Group
                || group == Blocks.ReferenceRPrimeF.Group || group == Blocks.ReferenceDnCommaeCommaF.Group
                || group == Blocks.ReferenceRPrime.Group;
        }

        /// <summary>
        /// Unit, Rounding and Format must agree. T2 is the only group in seconds with two decimals;
        /// all others are dB with one.
        /// </summary>
        public static string Unit(Group group) => group == Group.T2 ? "s" : "dB";

        /// <summary>
        /// Matches the decimals of Format, e.g. 0.456 s gives 0.46 and 52.34 dB gives 52.3.
        /// </summary>
        public static int Rounding(Group group) => group == Group.T2 ? 2 : 1;

        public static string Format(Group group) => group == Group.T2 ? "0.00" : "0.0";
    }
}
