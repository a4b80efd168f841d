/*
 * Maps each of the three ASTM methods to its localized display text; any other enum value throws
 * ArgumentOutOfRangeException.
 */
using System;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class AstmMethods
    {
        public static string GetDescription(AstmMethod astmMethod)
        {
            return astmMethod switch
            {
                AstmMethod.CalibratedSource => Properties.Resources.Enum_AstmMethod_CalibratedSource,
                AstmMethod.NearbyAverage => Properties.Resources.Enum_AstmMethod_NearbyAverage,
                AstmMethod.Flush => Properties.Resources.Enum_AstmMethod_Flush,
                _ => throw new ArgumentOutOfRangeException(nameof(astmMethod), astmMethod, null)
            };
        }
    }
}
