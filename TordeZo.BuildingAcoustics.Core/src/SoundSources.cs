/*
 * Gives the localized description for a sound source. TappingMachine and RubberBall each have
 * resource text, and any other value throws ArgumentOutOfRangeException, so a new sound source
 * needs its own case here.
 */
using System;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class SoundSources
    {
        public static string GetDescription(SoundSource soundSource)
        {
            return soundSource switch
            {
                SoundSource.TappingMachine => Resources.Enum_SoundSource_TappingMachine,
                SoundSource.RubberBall => Resources.Enum_SoundSource_RubberBall,
                _ => throw new ArgumentOutOfRangeException(nameof(soundSource), soundSource, null)
            };
        }
    }
}
