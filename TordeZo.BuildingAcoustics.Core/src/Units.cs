using System;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class Units
    {
        /// <summary>
        /// Only meters and feet are mapped; any other value throws.
        /// </summary>
        public static string GetAbbreviation(Unit unit)
        {
            return unit switch
            {
                Unit.Meters => "m",
                Unit.Feet => "ft",
                _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null)
            };
        }

        /// <summary>
        /// A volume given in the unit, in m³: the unit of the 24.5 m³ small-room limit. Feet are
        /// turned into SI as PartitionFactory does.
        /// </summary>
        public static double ToCubicMeters(Unit unit, double volume)
        {
            return unit == Unit.Feet ? volume * Math.Pow(0.3048, 3) : volume;
        }
    }
}
