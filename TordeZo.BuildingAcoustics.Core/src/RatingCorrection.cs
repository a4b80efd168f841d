/*
 * Describes the spectrum adaptation terms that can be reported beside a single-number rating. Each
 * entry holds an id, label text, a subscript, an inclusive band-index range and an optional
 * reference spectrum. Three public static lists hold the airborne definitions, the impact
 * definitions, and a second impact set with Δ and l,r subscripts. Ids restart at 0 in each list.
 */
using System.Collections.Generic;

namespace TordeZo.BuildingAcoustics.Core
{
    public class RatingCorrection
    {
        public int Id { get; }
        public string Text { get; }
        public string Subscript { get; }
        public int FromIndex { get; }
        public int ToIndex { get; }
        public double[] Spectrum { get; }

        public RatingCorrection(int id, string text, string subscript, int fromIndex, int toIndex, double[] spectrum)
        {
            Id = id;
            Text = text;
            Subscript = subscript;
            FromIndex = fromIndex;
            ToIndex = toIndex;
            Spectrum = spectrum;
        }

        /// <summary>
        /// Band indices 0, 3, 18 and 20 match the 50, 100, 3150 and 5000 Hz bounds in the
        /// subscripts. The plain C entries use the 3150 or 5000 spectrum table, and all tr entries
        /// share one table.
        /// </summary>
        public static List<RatingCorrection> AirborneDefinitions = new List<RatingCorrection>
        {
            new RatingCorrection(0, "C", "100-3150", 3, 18, Const.Spectrum3150),
            new RatingCorrection(1, "C", "50-3150", 0, 18, Const.Spectrum3150),
            new RatingCorrection(2, "C", "50-5000", 0, 20, Const.Spectrum5000),
            new RatingCorrection(3, "C", "100-5000", 3, 20, Const.Spectrum5000),
            new RatingCorrection(4, "C", "tr,100-3150", 3, 18, Const.SpectrumCtr),
            new RatingCorrection(5, "C", "tr,50-3150", 0, 18, Const.SpectrumCtr),
            new RatingCorrection(6, "C", "tr,50-5000", 0, 20, Const.SpectrumCtr),
            new RatingCorrection(7, "C", "tr,100-5000", 3, 20, Const.SpectrumCtr)
        };

        /// <summary>
        /// The impact entries carry a null spectrum; index 17 is the 2500 Hz upper bound.
        /// </summary>
        public static List<RatingCorrection> ImpactDefinitions = new List<RatingCorrection>
        {
            new RatingCorrection(0, "C", "I,100-2500", 3, 17, null),
            new RatingCorrection(1, "C", "I,50-2500", 0, 17, null)
        };

        public static List<RatingCorrection> ImpactDefinitionsDeltaL = new List<RatingCorrection>
        {
            new RatingCorrection(0, "C", "I,Δ", 3, 17, null),
            new RatingCorrection(1, "C", "l,r", 3, 17, null)
        };
    }
}
