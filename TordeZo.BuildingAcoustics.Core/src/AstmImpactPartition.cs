/*
 * Computes ASTM impact sound ratings from receiving-room L2 levels, and serves as the base that
 * the airborne partition extends. The constructor averages the enabled L2 measurements over all
 * positions and corrects them for background noise B2. It also recomputes the absorption area,
 * rounded to three significant figures. Calculate validates the data, maps the corrected level to
 * a spectrum for each result group, fits the impact reference contour by shifting it, and then
 * always builds the L2, B2 and T2 calculation tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core
{
    internal class AstmImpactPartition : B2T2Partition
    {
        protected double[] AvgL2 { get; }
        protected List<double[]> L2 { get; } = new List<double[]>();
        protected double[] BgCorrAvgL2;
        /// <summary>
        /// UseBigArea is passed to BackgroundCorrection. Derived classes change it and must
        /// recompute BgCorrAvgL2 afterwards, since this constructor uses the value it has at that
        /// moment.
        /// </summary>
        protected bool UseBigArea;


        internal AstmImpactPartition(ProjectSettings settings, IList<Measurement> measurements, double receivingRoomVolume) :
            base(settings, measurements, receivingRoomVolume, maxFrequencyIndex: 21)
        {
            // These are the impact defaults; a derived constructor runs after this one and can
            // overwrite them.
            UseBigArea = false;
            SmallArea = 5;
            CorrectionConstant = 2;
            
            foreach (int position in Positions)
            {
                L2.AddRange(EnabledMeasurements(Group.L2, position));
            }
            AvgL2 = Aggregate(L2);
            // Levels are not rounded before the subtraction (digits -1), and bands below index 21 can be flagged.
            BgCorrAvgL2 = BackgroundCorrection(AvgL2, AvgB2, digits: -1, maxFrequencyIndex: 21, UseBigArea);
            // This replaces the Eas computed in B2T2Partition with a value rounded to three
            // significant figures, which ANISPL uses.
            Eas = ThreeSignificantFigures(EquivalentAbsorptionSurface(AvgT2, ReceivingRoomVolume));
            Timestamps[0] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public override void Calculate()
        {
            Timestamps[1] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            CheckIfEnoughData();
            if (!IsValid)
            {
                GetCalculationsFromPartition();
                return;
            }
            
            foreach (var group in ResultGroups)
            {
                var result = ResultFunction(BgCorrAvgL2, group);
                if (result != null)
                {
                    Result[group] = Round(result, 0);
                    // Both steps are 1. For example, the shift rises 0, 1, 2 until the limits
                    // hold, then falls until a limit breaks, and the last step is undone. The
                    // rating is 110 minus the final shift, so a shift of -3 gives 113.
                    var shift = CalculateShift(Result[group], 0, 1, 1, Const.AstmImpactReferenceContour);
                    ShiftedReference[group] = Add(Const.AstmImpactReferenceContour, shift);
                    Rating[group] = Round(110 - shift, 1);
                }
            }

            GetCalculationsFromPartition();
            Timestamps[2] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        
        private void GetCalculationsFromPartition()
        {
            GetL2Calculations();
            GetB2Calculations();
            GetT2Calculations();
        }
        
        /// <summary>
        /// Returns the top node for L2: the background-corrected node when a correction was
        /// applied, otherwise the plain average. The B2 average is attached as a child only when
        /// background spectra exist.
        /// </summary>
        protected Calculation GetL2Calculations()
        {
            var measurements = new List<Measurement>();
            foreach (var position in Positions)
            {
                measurements.AddRange(EvenDisabledMeasurements(Group.L2, position));
            }

            if (!measurements.Any())
            {
                return null;
            }

            var calculation = new Calculation(CalculationType.Average,
                new Block(Group.L2, 0), AvgL2, Mapping, "", 45, MeasurementMethod.ElementLoudspeaker);
            Calculations.Add(calculation);
            calculation.Children.AddRange(measurements);
            Calculation parentCalc = calculation;

            if (BgCorrAvgL2 != null && B2.Any())
            {
                calculation.Children.Add(new Calculation(CalculationType.Average,
                    new Block(Group.B2, 0), AvgB2, Mapping, "", 45, MeasurementMethod.ElementLoudspeaker));
                
                // The corrected node is added only when CorrectionApplied reports a difference
                // between the averaged and the corrected L2 data.
                if (CorrectionApplied(parentCalc.Data, BgCorrAvgL2))
                {
                    parentCalc = new Calculation(CalculationType.Background, new Block(Group.L2, 0), BgCorrAvgL2, Mapping, "", 45, MeasurementMethod.ElementLoudspeaker);
                    calculation.Children.Add(parentCalc);
                }
            }

            return parentCalc;
        }
        
        /// <summary>
        /// Data is invalid when there are no measurements or no enabled L2. A missing L2 is
        /// recorded as a missing block before the base class's T2 checks run.
        /// </summary>
        protected override void CheckIfEnoughData()
        {
            if (Measurements.Count == 0)
            {
                IsValid = false;
                return;
            }

            if (L2.Count == 0)
            {
                AddMissingBlock(new Block(Group.L2, 0));
                IsValid = false;
                return;
            }

            base.CheckIfEnoughData();
        }

        /// <summary>
        /// ISPL is the background-corrected level itself; the other groups normalise it by
        /// absorption area or by reverberation time. Any group not listed throws.
        /// </summary>
        protected virtual double[] ResultFunction(double[] d, Group r)
        {
            return r switch
            {
                Group.ISPL => d,
                Group.ANISPL => LPrimen(d, Eas, ReferenceArea),
                Group.RTNISPL => LPriment(d, AvgT2, ReferenceReverberationTimeDefault),
                _ => throw new ArgumentException("Group")
            };
        }

        private static double CalculateShift(double[] d, double start, double bigStep, double smallStep, double[] referenceContour)
        {
            // Only bands 3 to 18 are rated here, one band lower than in the airborne fit; a NaN in
            // any of them makes the shift NaN.
            if (Enumerable.Range(0, d.Length).Where(i => i >= 3 && i <= 18).Any(i => double.IsNaN(d[i])))
            {
                return double.NaN;
            }

            // Here a larger shift raises the contour and reduces the deficiency. The first loop
            // therefore steps upward until the limits hold, and the second steps back down.
            var shift = start;
            while (Deficiency(d, shift, referenceContour) > ShiftThreshold || !MaxDeficiencyLessOrEqualThan8(d, shift, referenceContour))
            {
                shift += bigStep;
            }

            while (Deficiency(d, shift, referenceContour) <= ShiftThreshold && MaxDeficiencyLessOrEqualThan8(d, shift, referenceContour))
            {
                shift -= smallStep;
            }
            
            // When reaching this point, the deficiency limits are exceeded, so the last step is undone. 
            shift += smallStep;
            return shift;
        }
        
        /// <summary>
        /// Sums, over bands 3 to 18, how far the measured value lies above the shifted contour,
        /// counting only positive gaps after rounding each to 0.1.
        /// </summary>
        private static double Deficiency(double[] d, double shift, double[] referenceContour)
        {
            var deficiency = 0.0;
            for (var i = 3; i <= 18; i++)
            {
                deficiency += Math.Max(Round(d[i] - referenceContour[i] - shift, 1), 0);
            }

            return deficiency;
        }

        private static bool MaxDeficiencyLessOrEqualThan8(double[] d, double shift, double[] referenceContour)
        {
            for (var i = 3; i <= 18; i++)
            {
                if (Round(d[i] - referenceContour[i] - shift, 1) > 8)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
