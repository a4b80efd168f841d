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
    }
}
