/*
 * Turns an InputRange value into its localized display text.
 */
using System;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class InputRanges
    {
        public static string InputRangeToString(InputRange inputRange)
        {
            // A value other than High, Mid or Low throws ArgumentOutOfRangeException rather than
            // returning text.
            return inputRange switch
            {
                InputRange.High => Properties.Resources.Enum_InputRange_High,
                InputRange.Mid => Properties.Resources.Enum_InputRange_Mid,
                InputRange.Low => Properties.Resources.Enum_InputRange_Low,
                _ => throw new ArgumentOutOfRangeException(nameof(inputRange), inputRange, null)
            };
        }
    }
}
