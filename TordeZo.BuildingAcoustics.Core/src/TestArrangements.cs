/*
 * Gives the localized description for each of the three test arrangements: the full-size test
 * opening and the two reduced-size element kinds. Any other value throws
 * ArgumentOutOfRangeException, so a new arrangement needs its own case here.
 */
using System;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class TestArrangements
    {
        public static string GetDescription(TestArrangement testArrangement)
        {
            return testArrangement switch
            {
                TestArrangement.FullSizeTestOpening => Resources.Enum_TestArrangement_FullSizeTestOpening,
                TestArrangement.ReducedSizeBuildingElement => Resources.Enum_TestArrangement_ReducedSizeBuildingElement,
                TestArrangement.ReducedSizeTechnicalElement =>
                    Resources.Enum_TestArrangement_ReducedSizeTechnicalElement,
                _ => throw new ArgumentOutOfRangeException(nameof(testArrangement), testArrangement, null)
            };
        }
    }
}
