/*
 * Turns a standard family and part into the texts and rules other code asks for: the standard
 * designation, the rating standard, display names, a fixed sorted family list, frequency range
 * limits, report title resources and the uncertainty correction. The extension methods
 * SupportsCorner, SupportsRubberBall, SupportsMeasurementMethod and SupportsDoorMeasurement gate
 * features per family and part. ReportTitleFormat and SupportsCorner both defer to
 * SupportsRubberBall, so the rubber-ball rule lives in one place. Methods whose switch has a
 * throwing default reject unlisted values with ArgumentOutOfRangeException, while the Supports
 * methods simply answer false.
 */
using System;
using System.Collections.Generic;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class Standards
    {
        /// <summary>
        /// Builds the designation from a format holding the family, a separator and the part
        /// number, plus the localized part name in parentheses when asked. Gbt19889 joins with a
        /// dot and every other family with a hyphen. For example, Iso140 with Airborne and no
        /// description gives "ISO 140-4", Gbt19889 with Impact gives "GB/T 19889:2005.7", and Astm
        /// with Facade gives "ASTM-E966".
        /// </summary>
        public static string GetStandard(StandardFamily standardFamily, StandardPart standardPart,
            bool addPartDescription)
        {
            string separator = standardFamily == StandardFamily.Gbt19889 ? "." : "-";
            var format = addPartDescription ? "{0}" + separator + "{1} ({2})" : "{0}" + separator + "{1}";
            string family = FamilyToString(standardFamily);
            string part = PartToString(standardPart);
            switch (standardFamily)
            {
                case StandardFamily.Iso16283:
                    // The part number is the enum's underlying integer, so the number printed is
                    // whatever value StandardPart assigns to that part.
                    return string.Format(format, family, (int)standardPart, part);
                case StandardFamily.Iso140:
                case StandardFamily.Gbt19889:
                case StandardFamily.Gbt19889_2020:
                    int n = standardPart switch
                    {
                        StandardPart.Airborne => 4,
                        StandardPart.Impact => 7,
                        StandardPart.Facade => 5,
                        _ => throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null)
                    };

                    return string.Format(format, family, n, part);
                // DocE ignores both the format and the family name, returning a fixed title with
                // the part name after a dash when asked.
                case StandardFamily.DocE:
                    return "Approved Document E (2003)" + (addPartDescription ? " - " + part : string.Empty);
                case StandardFamily.Sia181:
                case StandardFamily.Din4109:
                case StandardFamily.BB93:
                case StandardFamily.Sia181_2020:
                case StandardFamily.Nen5077:
                    // These families carry no part number; the part name, when requested, follows
                    // after " - ".
                    return family + (addPartDescription ? " - " + part : string.Empty);
                case StandardFamily.Astm:
                    string designation = standardPart switch
                    {
                        StandardPart.Airborne => "E336",
                        StandardPart.Impact => "E1007",
                        StandardPart.Facade => "E966",
                        _ => throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null)
                    };

                    return string.Format(format, family, designation, part);
                case StandardFamily.Iso10140:
                    // This n is the variable declared in the Iso140 case above, because switch
                    // sections share one scope. Only airborne and impact exist here, so facade
                    // throws.
                    n = standardPart switch
                    {
                        StandardPart.Airborne => 2,
                        StandardPart.Impact => 3,
                        _ => throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null)
                    };

                    return string.Format(format, family, n, part);
                default:
                    throw new ArgumentOutOfRangeException(nameof(standardFamily), standardFamily, null);
            }
        }

        /// <summary>
        /// Only ASTM picks a rating standard per part, and the two GB/T families share one. Every
        /// other family falls through to ISO 717-2 for impact and ISO 717-1 for anything else,
        /// facade included; so does ASTM with an unlisted part.
        /// </summary>
        public static string GetRatingStandard(StandardFamily standardFamily, StandardPart standardPart)
        {
            if (standardFamily == StandardFamily.Astm)
            {
                switch (standardPart)
                {
                    case StandardPart.Airborne:
                        return "ASTM E413";
                    case StandardPart.Impact:
                        return "ASTM E989";
                    case StandardPart.Facade:
                        return "ASTM E1332";
                }
            }
            else if (standardFamily == StandardFamily.Gbt19889 || standardFamily == StandardFamily.Gbt19889_2020)
            {
                return "GB/T 50121";
            }

            return "ISO 717-" + (standardPart == StandardPart.Impact ? 2 : 1);
        }

        public static string FamilyToString(StandardFamily standardFamily)
        {
            return standardFamily switch
            {
                StandardFamily.Iso16283 => "ISO 16283",
                StandardFamily.Iso140 => "ISO 140",
                StandardFamily.DocE => "England/Wales: Approved Document E (2003)",
                StandardFamily.Astm => "ASTM",
                StandardFamily.Gbt19889 => "GB/T 19889:2005",
                StandardFamily.Gbt19889_2020 => "GB/T 19889:2022",
                StandardFamily.Sia181 => "SIA 181:2006",
                StandardFamily.Sia181_2020 => "SIA 181:2020",
                StandardFamily.Din4109 => "DIN 4109",
                StandardFamily.Iso10140 => "ISO 10140",
                StandardFamily.BB93 => "BB93",
                StandardFamily.Nen5077 => "NEN 5077:2019",
                _ => throw new ArgumentOutOfRangeException(nameof(standardFamily), standardFamily, null)
            };
        }

        public static string PartToString(StandardPart standardPart)
        {
            return standardPart switch
            {
                StandardPart.Airborne => Resources.Enum_StandardPart_Airborne,
                StandardPart.Impact => Resources.Enum_StandardPart_Impact,
                StandardPart.Facade => Resources.Enum_StandardPart_Facade,
                _ => throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null)
            };
        }

        /// <summary>
        /// A fixed list ordered alphabetically by enum name; a new family is absent from this list
        /// until it is added here.
        /// </summary>
        public static List<StandardFamily> GetSortedFamilies()
        {
            return new List<StandardFamily>
            {
                StandardFamily.Astm,
                StandardFamily.BB93,
                StandardFamily.Din4109,
                StandardFamily.DocE,
                StandardFamily.Gbt19889,
                StandardFamily.Gbt19889_2020,
                StandardFamily.Iso10140,
                StandardFamily.Iso140,
                StandardFamily.Iso16283,
                StandardFamily.Nen5077,
                StandardFamily.Sia181,
                StandardFamily.Sia181_2020,
            };
        }

        /// <summary>
        /// Every family except ASTM uses 3 to 18, whatever the part. ASTM moves the limits by part
        /// across this method and GetMaxFrequencyRange: airborne 4 to 19, impact 3 to 18 and facade
        /// 2 to 19.
        /// </summary>
        public static int GetMinFrequencyRange(StandardFamily standardFamily, StandardPart standardPart)
        {
            if (standardFamily != StandardFamily.Astm) return 3;

            return standardPart switch
            {
                StandardPart.Airborne => 4,
                StandardPart.Impact => 3,
                StandardPart.Facade => 2,
                _ => throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null)
            };
        }

        public static int GetMaxFrequencyRange(StandardFamily standardFamily, StandardPart standardPart)
        {
            if (standardFamily != StandardFamily.Astm) return 18;

            return standardPart switch
            {
                StandardPart.Airborne => 19,
                StandardPart.Facade => 19,
                StandardPart.Impact => 18,
                _ => throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null)
            };
        }

        /// <summary>
        /// The guarded Impact case must stay before the plain one, because C# takes the first
        /// matching case; this way rubber-ball titles apply only when the family supports rubber
        /// ball. For example, Din4109 impact with RubberBall gets the ordinary impact title, while
        /// Iso10140 gets the lab rubber-ball title. Facade uses one title for every family.
        /// </summary>
        public static string ReportTitleFormat(StandardFamily standardFamily, StandardPart standardPart,
            SoundSource soundSource)
        {
            switch (standardPart)
            {
                case StandardPart.Airborne:
                    return standardFamily != StandardFamily.Iso10140
                        ? Resources.Report_AirborneTitle
                        : Resources.Report_LabAirborneTitle;
                case StandardPart.Impact when standardFamily.SupportsRubberBall(standardPart) &&
                                              soundSource == SoundSource.RubberBall:
                    return standardFamily != StandardFamily.Iso10140
                        ? Resources.Report_ImpactRubberBallTitle
                        : Resources.Report_LabImpactRubberBallTitle;
                case StandardPart.Impact:
                    return standardFamily != StandardFamily.Iso10140
                        ? Resources.Report_ImpactTitle
                        : Resources.Report_LabImpactTitle;
                case StandardPart.Facade:
                    return Resources.Report_FacadeTitle;
                default:
                    throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null);
            }
        }

        public static bool SupportsCorner(this StandardFamily family, StandardPart part, SoundSource source,
            MeasurementMethod measurementMethod)
        {
            // The rubber-ball check runs first, so Iso16283 impact with RubberBall is false even
            // though the family check below would allow it.
            if (family.SupportsRubberBall(part) && source == SoundSource.RubberBall) return false;

            // && binds tighter than ||, so BB93 needs Airborne while Nen5077 is true for every
            // part.
            if (family == StandardFamily.BB93 && part == StandardPart.Airborne || family == StandardFamily.Nen5077)
                return true;

            // For these four families only facade can be refused, and then only when
            // MeasurementMethods.IsLoudspeaker is false for the method.
            if (family == StandardFamily.Iso16283 || family == StandardFamily.Din4109
                || family == StandardFamily.Sia181_2020 || family == StandardFamily.Gbt19889_2020)
                return part != StandardPart.Facade || MeasurementMethods.IsLoudspeaker(measurementMethod);

            return false;
        }

        /// <summary>
        /// True only for impact in Iso16283, Iso10140 and Gbt19889_2020; every other pair is false.
        /// </summary>
        public static bool SupportsRubberBall(this StandardFamily family, StandardPart part)
        {
            if (family == StandardFamily.Iso16283 || family == StandardFamily.Iso10140 ||
                family == StandardFamily.Gbt19889_2020)
                return part == StandardPart.Impact;

            return false;
        }

        /// <summary>
        /// True only for facade in the six listed families; other families, Gbt19889_2020 among
        /// them, answer false for any part.
        /// </summary>
        public static bool SupportsMeasurementMethod(this StandardFamily family, StandardPart part)
        {
            return family switch
            {
                StandardFamily.Iso16283 or StandardFamily.Iso140 or StandardFamily.Gbt19889 or StandardFamily.Sia181
                    or StandardFamily.Din4109 or StandardFamily.Sia181_2020 => part == StandardPart.Facade,
                _ => false
            };
        }

        public static bool SupportsDoorMeasurement(this StandardFamily family, StandardPart part)
        {
            return family switch
            {
                StandardFamily.Iso16283 => part == StandardPart.Airborne,
                StandardFamily.Din4109 => part == StandardPart.Airborne,
                StandardFamily.Sia181_2020 => part == StandardPart.Airborne,
                _ => false
            };
        }

        /// <summary>
        /// Uncertainty correction for the chosen family and part (ISO 12999-1 single-number
        /// values). Field families (situation B) give 0.9 for airborne and facade and 1.0 for
        /// impact; for ISO 10140 (laboratory, situation A) it is 1.2 for airborne; for impact it
        /// is 1.1 for delta groups and 1.5 otherwise. ASTM, whose projects never show an
        /// uncertainty, throws.
        /// </summary>
        public static double ToUncertaintyCorrectionValue(StandardFamily standardFamily, StandardPart standardPart,
            Group group)
        {
            switch (standardFamily)
            {
                case StandardFamily.Iso16283:
                case StandardFamily.Iso140:
                case StandardFamily.Gbt19889:
                case StandardFamily.DocE:
                case StandardFamily.Sia181:
                case StandardFamily.Din4109:
                case StandardFamily.BB93:
                case StandardFamily.Sia181_2020:
                case StandardFamily.Nen5077:
                case StandardFamily.Gbt19889_2020:
                    return standardPart == StandardPart.Impact ? 1.0 : 0.9;
                case StandardFamily.Iso10140:
                    // The nested conditional reads as follows: impact gives 1.1 for a delta group
                    // and 1.5 otherwise, and every other part, facade as well as airborne, gives
                    // 1.2.
                    return standardPart == StandardPart.Impact ? Groups.IsDelta(group) ? 1.1 : 1.5 : 1.2;
                default:
                    throw new ArgumentOutOfRangeException(nameof(standardFamily), standardFamily, null);
            }
        }

        /// <summary>
        /// Returns "≤" for impact and "≥" for airborne and facade.
        /// </summary>
        public static string ToBackgroundCorrectionString(this StandardPart standardPart)
        {
            return standardPart == StandardPart.Impact ? "≤" : "≥";
        }
    }
}
