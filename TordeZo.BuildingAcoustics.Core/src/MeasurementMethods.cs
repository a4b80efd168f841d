/*
 * Classifies the eight listed measurement methods: element or global, and loudspeaker, road,
 * railway or aircraft source. It also says which methods give single-event levels and builds a
 * description and a two-letter code for each. Every switch throws ArgumentOutOfRangeException for
 * any other value, so a new enum value needs a case in each of them.
 */
using System;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class MeasurementMethods
    {
        /// <summary>
        /// Joins the source text with the microphone position text. Element methods use the
        /// flush-mounted microphone text and global methods the 2 m text. For example,
        /// GlobalRoadTraffic gives the global road traffic text followed by the 2 m text.
        /// </summary>
        public static string GetDescription(MeasurementMethod measurementMethod)
        {
            switch (measurementMethod)
            {
                case MeasurementMethod.ElementLoudspeaker:
                    return Properties.Resources.Enum_MeasurementMethod_ElementLoudspeaker + Properties.Resources.Enum_MeasurementMethod_FlushMountedMicrophone;
                case MeasurementMethod.ElementRoadTraffic:
                    return Properties.Resources.Enum_MeasurementMethod_ElementRoadTraffic + Properties.Resources.Enum_MeasurementMethod_FlushMountedMicrophone;
                case MeasurementMethod.ElementRailwayTraffic:
                    return Properties.Resources.Enum_MeasurementMethod_ElementRailwayTraffic + Properties.Resources.Enum_MeasurementMethod_FlushMountedMicrophone;
                case MeasurementMethod.ElementAircraftTraffic:
                    return Properties.Resources.Enum_MeasurementMethod_ElementAircraftTraffic + Properties.Resources.Enum_MeasurementMethod_FlushMountedMicrophone;
                case MeasurementMethod.GlobalLoudspeaker:
                    return Properties.Resources.Enum_MeasurementMethod_GlobalLoudspeaker + Properties.Resources.Enum_MeasurementMethod_MicrophoneAt2m;
                case MeasurementMethod.GlobalRoadTraffic:
                    return Properties.Resources.Enum_MeasurementMethod_GlobalRoadTraffic + Properties.Resources.Enum_MeasurementMethod_MicrophoneAt2m;
                case MeasurementMethod.GlobalRailwayTraffic:
                    return Properties.Resources.Enum_MeasurementMethod_GlobalRailwayTraffic + Properties.Resources.Enum_MeasurementMethod_MicrophoneAt2m;
                case MeasurementMethod.GlobalAircraftTraffic:
                    return Properties.Resources.Enum_MeasurementMethod_GlobalAircraftTraffic + Properties.Resources.Enum_MeasurementMethod_MicrophoneAt2m;
                // Values outside the eight cases, such as an integer cast to the enum, end up
                // here.
                default:
                    throw new ArgumentOutOfRangeException(nameof(measurementMethod), measurementMethod, null);
            }
        }

        /// <summary>
        /// Element and global forms of the same source share one code, so the code names the source
        /// but not element versus global; both road traffic methods give "tr".
        /// </summary>
        public static string ToTwoLetters(this MeasurementMethod measurementMethod)
        {
            switch (measurementMethod)
            {
                case MeasurementMethod.ElementLoudspeaker:
                case MeasurementMethod.GlobalLoudspeaker:
                    return "ls";
                case MeasurementMethod.ElementRoadTraffic:
                case MeasurementMethod.GlobalRoadTraffic:
                    return "tr";
                case MeasurementMethod.ElementRailwayTraffic:
                case MeasurementMethod.GlobalRailwayTraffic:
                    return "rt";
                case MeasurementMethod.ElementAircraftTraffic:
                case MeasurementMethod.GlobalAircraftTraffic:
                    return "at";
                default:
                    throw new ArgumentOutOfRangeException(nameof(measurementMethod), measurementMethod, null);
            }
        }

        /// <summary>
        /// True for the four Element methods, false for the four Global ones.
        /// </summary>
        public static bool IsElement(this MeasurementMethod measurementMethod)
        {
            switch (measurementMethod)
            {
                case MeasurementMethod.ElementLoudspeaker:
                case MeasurementMethod.ElementRoadTraffic:
                case MeasurementMethod.ElementRailwayTraffic:
                case MeasurementMethod.ElementAircraftTraffic:
                    return true;

                case MeasurementMethod.GlobalLoudspeaker:
                case MeasurementMethod.GlobalRoadTraffic:
                case MeasurementMethod.GlobalRailwayTraffic:
                case MeasurementMethod.GlobalAircraftTraffic:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException(nameof(measurementMethod), measurementMethod, null);
            }
        }

        /// <summary>
        /// Railway and aircraft traffic count as single-event levels in both element and global
        /// form; loudspeaker and road traffic do not.
        /// </summary>
        public static bool IsSingleEventLevel(this MeasurementMethod measurementMethod)
        {
            switch (measurementMethod)
            {
                case MeasurementMethod.ElementLoudspeaker:
                case MeasurementMethod.ElementRoadTraffic:
                case MeasurementMethod.GlobalLoudspeaker:
                case MeasurementMethod.GlobalRoadTraffic:
                    return false;
                case MeasurementMethod.ElementRailwayTraffic:
                case MeasurementMethod.ElementAircraftTraffic:
                case MeasurementMethod.GlobalRailwayTraffic:
                case MeasurementMethod.GlobalAircraftTraffic:
                    return true;
                default:
                    throw new ArgumentOutOfRangeException(nameof(measurementMethod), measurementMethod, null);
            }
        }

        /// <summary>
        /// True only for the two loudspeaker methods.
        /// </summary>
        public static bool IsLoudspeaker(this MeasurementMethod measurementMethod)
        {
            switch (measurementMethod)
            {
                case MeasurementMethod.ElementLoudspeaker:
                case MeasurementMethod.GlobalLoudspeaker:
                    return true;
                case MeasurementMethod.ElementRoadTraffic:
                case MeasurementMethod.ElementRailwayTraffic:
                case MeasurementMethod.ElementAircraftTraffic:
                case MeasurementMethod.GlobalRoadTraffic:
                case MeasurementMethod.GlobalRailwayTraffic:
                case MeasurementMethod.GlobalAircraftTraffic:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException(nameof(measurementMethod), measurementMethod, null);
            }
        }

        /// <summary>
        /// True only for element and global road traffic.
        /// </summary>
        public static bool IsRoadTraffic(this MeasurementMethod measurementMethod)
        {
            switch (measurementMethod)
            {
                case MeasurementMethod.ElementRoadTraffic:
                case MeasurementMethod.GlobalRoadTraffic:
                    return true;
                case MeasurementMethod.ElementLoudspeaker:                
                case MeasurementMethod.ElementRailwayTraffic:
                case MeasurementMethod.ElementAircraftTraffic:
                case MeasurementMethod.GlobalLoudspeaker:                
                case MeasurementMethod.GlobalRailwayTraffic:
                case MeasurementMethod.GlobalAircraftTraffic:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException(nameof(measurementMethod), measurementMethod, null);
            }
        }
    }
}
