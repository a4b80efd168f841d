/*
 * Computes ASTM airborne or facade insulation results from source-room L1 levels and the
 * receiving-room data handled by the impact partition it extends. The constructor averages the
 * enabled L1 measurements over all positions and redoes the L2 background correction with this
 * part's settings. It then forms the level difference, which for facade measurements is lowered
 * unless the calibrated-source method is chosen. Calculate validates the data, turns the
 * difference into a spectrum and a single-number rating for each result group, and always rebuilds
 * the calculation tree, even when the data is invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core
{
    internal class AstmAirbornePartition : AstmImpactPartition
    {
        protected double[] AvgL1 { get; }
        protected List<double[]> L1 { get; } = new List<double[]>();
        protected double[] Diff { get; }
        protected double AreaOfCommonPartition;
        protected double SourceRoomVolume;
        protected int AngleOfIncidence;
        private readonly StandardPart _standardPart;

        internal AstmAirbornePartition(ProjectSettings settings, IList<Measurement> measurements,
            double areaOfCommonPartition, double sourceRoomVolume, double receivingRoomVolume,
            int angleOfIncidence, StandardPart part) : base(settings, measurements, receivingRoomVolume)
        {
            _standardPart = part;
            // The base constructor has already run with UseBigArea false, SmallArea 5 and
            // CorrectionConstant 2, so these lines replace those defaults for this part.
            UseBigArea = _standardPart != StandardPart.Airborne;
            SmallArea = _standardPart == StandardPart.Airborne ? 6 : 5;
            CorrectionConstant = _standardPart == StandardPart.Airborne ? 1.26 : 2;

            AreaOfCommonPartition = areaOfCommonPartition;
            SourceRoomVolume = sourceRoomVolume;
            AngleOfIncidence = angleOfIncidence;
            
            foreach (var position in Positions)
            {
                // L1 holds every enabled spectrum from every position; AvgL1 aggregates all of
                // them at once rather than averaging per position first.
                L1.AddRange(EnabledMeasurements(Group.L1, position));
            }
            AvgL1 = Aggregate(L1);

            // The base constructor corrected L2 with UseBigArea still false, so the correction is
            // repeated here with the value for this part. The difference must be formed from this
            // new result.
            BgCorrAvgL2 = BackgroundCorrection(AvgL2, AvgB2, digits: -1, maxFrequencyIndex: 21, UseBigArea);
            Diff = Difference(AvgL1, BgCorrAvgL2);

            if (_standardPart == StandardPart.Facade && Settings.AstmMethod != AstmMethod.CalibratedSource)
            {
                // For facades the difference is lowered by a fixed amount: NearbyAverage subtracts
                // 2, and any other non-calibrated method, such as Flush, subtracts 5.
                Diff = Add(Diff, Settings.AstmMethod == AstmMethod.NearbyAverage ? -2 : -5);
            }

            // This overwrites the construction timestamp that the base constructor set moments
            // earlier.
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

            var referenceContour = _standardPart == StandardPart.Airborne ? Const.AstmAirborneReferenceContour : Const.AstmFacadeReferenceContour;
            foreach (var group in ResultGroups)
            {
                var result = ResultFunction(Diff, group);
                if (result != null)
                {
                    // Spectra are rounded to whole decibels before rating, so the contour fit sees
                    // integer band values.
                    Result[group] = Round(result, 0);

                    if (_standardPart == StandardPart.Airborne)
                    {
                        // Starting at 0, the contour is lowered in steps of 10 until the limits
                        // hold, then raised in steps of 1. For example, 0 fails, -10 passes, -9
                        // and -8 pass, -7 fails, and the shift ends at -8. The rating is then the
                        // contour value at index 10 plus that shift.
                        var shift = CalculateShift(Result[group], 0, 10, 1, referenceContour);
                        ShiftedReference[group] = Add(referenceContour, shift);
                        Rating[group] = Round(referenceContour[10] + shift, 1);
                    }
                    else
                    {
                        // Facade ratings come from AstmRating on the unrounded result. The shift
                        // is then derived back from the rating, so the shifted contour passes
                        // through the rating at index 10.
                        Rating[group] = Round(AstmRating(result, referenceContour), 0);
                        var shift = Rating[group] - referenceContour[10];
                        ShiftedReference[group] = Add(referenceContour, shift);
                    }
                }
            }

            GetCalculationsFromPartition();
            Timestamps[2] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        
        /// <summary>
        /// This hides the base class's private method of the same name, so L1 is added to the tree
        /// before the inherited L2, B2 and T2 entries.
        /// </summary>
        private void GetCalculationsFromPartition()
        {
            GetL1Calculations();
            GetL2Calculations();
            GetB2Calculations();
            GetT2Calculations();
        }

        /// <summary>
        /// Children include disabled measurements so the tree shows every L1 file, while the node's
        /// data is AvgL1, built only from enabled ones. It returns null when there are no L1
        /// measurements at all.
        /// </summary>
        protected Calculation GetL1Calculations()
        {
            var measurements = new List<Measurement>();
            foreach (var position in Positions)
            {
                measurements.AddRange(EvenDisabledMeasurements(Group.L1, position));
            }

            if (!measurements.Any())
            {
                return null;
            }

            var calculation = new Calculation(CalculationType.Average,
                new Block(Group.L1, 0), AvgL1, Mapping, "", 45, MeasurementMethod.ElementLoudspeaker);
            Calculations.Add(calculation);
            calculation.Children.AddRange(measurements);
            return calculation;
        }

        /// <summary>
        /// Data is invalid when there are no measurements or no enabled L1. A missing L1 is also
        /// recorded as a missing block, and the L2 and T2 checks run only after L1 passes.
        /// </summary>
        protected override void CheckIfEnoughData()
        {
            if (Measurements.Count == 0)
            {
                IsValid = false;
                return;
            }

            if (L1.Count == 0)
            {
                AddMissingBlock(new Block(Group.L1, 0));
                IsValid = false;
                return;
            }

            base.CheckIfEnoughData();
        }

        /// <summary>
        /// Any group not listed throws. NR and OINR both return the plain level difference.
        /// </summary>
        protected override double[] ResultFunction(double[] d, Group r)
        {
            return r switch
            {
                Group.NNR => Dnt(d, AvgT2, ReferenceReverberationTimeDefault),
                Group.ATL => RPrime(d, Eas, AreaOfCommonPartition),
                Group.AOITL => Aoitl(d, Eas, AreaOfCommonPartition, AngleOfIncidence),
                Group.NR => D(d),
                Group.OINR => D(d),
                _ => throw new ArgumentException("Group")
            };
        }
        
        private static double CalculateShift(double[] d, double start, double bigStep, double smallStep, double[] referenceContour)
        {
            // A NaN in any rated band from 4 to 19 makes the whole shift NaN, and so also the
            // rating and the shifted contour.
            if (Enumerable.Range(0, d.Length).Where(i => i >= 4 && i <= 19).Any(i => double.IsNaN(d[i])))
            {
                return double.NaN;
            }

            var shift = start;
            while (Deficiency(d, shift, referenceContour) > ShiftThreshold || !MaxDeficiencyLessOrEqualThan8(d, shift, referenceContour))
            {
                shift -= bigStep;
            }

            while (Deficiency(d, shift, referenceContour) <= ShiftThreshold && MaxDeficiencyLessOrEqualThan8(d, shift, referenceContour))
            {
                shift += smallStep;
            }
            
            // When reaching this point, the deficiency limits are exceeded, so the last step is undone. 
            shift -= smallStep;
            return shift;
        }
        
        /// <summary>
        /// Sums, over bands 4 to 19, how far the shifted contour lies above the measured value,
        /// counting only positive gaps after rounding each to 0.1. For example, contour plus shift
        /// 50 against a value of 48.26 adds Round(1.74, 1) = 1.7.
        /// </summary>
        private static double Deficiency(double[] d, double shift, double[] referenceContour)
        {
            var deficiency = 0.0;
            for (var i = 4; i <= 19; i++)
            {
                deficiency += Math.Max(Round(referenceContour[i] + shift - d[i], 1), 0);
            }

            return deficiency;
        }

        /// <summary>
        /// Fails as soon as any single band's rounded gap exceeds 8, independent of the summed
        /// deficiency.
        /// </summary>
        private static bool MaxDeficiencyLessOrEqualThan8(double[] d, double shift, double[] referenceContour)
        {
            for (var i = 4; i <= 19; i++)
            {
                if (Round(referenceContour[i] + shift - d[i], 1) > 8)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
