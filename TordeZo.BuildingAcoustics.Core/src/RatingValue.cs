/*
 * Holds one bindable rating result for a group, angle and measurement method, and builds its
 * display name with subscript markup. Group, Angle and MeasurementMethod are fixed at
 * construction, and only Value can change later, through SetProperty. RatingNameWithSubscript
 * picks the name by group: a fixed name for some groups, an added "_{w}" suffix, a lookup in
 * Groups.NamesWithSubscript with "i" replaced, or a filled-in template with ",w" inserted.
 */
using TordeZo.BuildingAcoustics.Core.Mvvm;
using System;

namespace TordeZo.BuildingAcoustics.Core
{
    public class RatingValue : BindableBase
    {
        public Group Group { get; }

        public int Angle { get; }
        public MeasurementMethod MeasurementMethod { get; }

        private double _value;

        public double Value { get => _value; set => SetProperty(ref _value, value); }

        public RatingValue(Group group, int angle, MeasurementMethod measurementMethod, double value)
        {
            Group = group;
            Angle = angle;
            MeasurementMethod = measurementMethod;
            // The field is set directly, so construction bypasses SetProperty and raises no change
            // notification.
            _value = value;
        }

        public string RatingNameWithSubscript
        {
            get
            {
                switch (Group)
                {
                    case Group.NR:
                        return "NIC";
                    case Group.NNR:
                        return "NNIC";
                    case Group.ATL:
                        return "ASTC";
                    case Group.ISPL:
                        return "ISR";
                    case Group.ANISPL:
                        return "AIIC";
                    case Group.RTNISPL:
                        return "NISR";
                    case Group.OINR:
                        return "OINIC";
                    case Group.AOITL:
                        return "AOITC";
                    case Group.G:
                        return "G_{A}";

                    case Group.D:
                    case Group.RPrime:
                    case Group.R:
                    case Group.DeltaL:
                        return Const.Prime(Group.ToString()) + "_{w}";

                    case Group.LPrimeiCommaFmaxCommaVCommaT:
                    case Group.LiCommaFmax:
                    case Group.LiCommaFmaxCommaVCommaT:
                    case Group.LPrimeiCommaFmax:
                        // Replace changes every "i" in the looked-up name, not only the first one.
                        return Groups.NamesWithSubscript[Group].Replace("i", "iA");

                    default:
                        if (Groups.NamesWithSubscript.ContainsKey(Group))
                        {
                            var name = Const.SubstitutePlaceholder(Groups.NamesWithSubscript[Group], MeasurementMethod, Angle);
                            // The text goes in before the last character, so a name ending in "}"
                            // such as "A_{n}" becomes "A_{n,w}".
                            return name.Insert(name.Length - 1, ",w");
                        }
                        // A group with no dictionary entry gets its primed enum name and no ",w"
                        // part.
                        return Const.Prime(Group.ToString());
                }
            }
        }
    }
}
