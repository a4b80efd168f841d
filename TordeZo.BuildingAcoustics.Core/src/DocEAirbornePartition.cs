/*
 * Computes airborne sound insulation per measuring position from averaged source-room L1 levels
 * and background-corrected receiving-room L2 levels, then derives single-number ratings for each
 * result group. The constructor fills per-position dictionaries with the averages, the corrected
 * L2 and their level difference. Calculate checks the inputs, converts each position's difference
 * into every result quantity, combines the positions, fits the airborne reference contour and
 * computes spectrum corrections. On both the valid and the invalid path the Calculation tree is
 * rebuilt, with an L1 average, an L2 chain and a difference node per position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable
namespace TordeZo.BuildingAcoustics.Core
{
    // ReSharper disable once InconsistentNaming
    internal class DocEAirbornePartition : B2T2Partition
    {
        /// <summary>
        /// All per-position dictionaries are keyed by the position numbers in Positions and are
        /// filled only in the constructor.
        /// </summary>
        protected Dictionary<int, List<double[]>> L1 { get; } = new();
        protected Dictionary<int, List<double[]>> L2 { get; } = new();

        protected Dictionary<int, double[]> AvgL1 { get; } = new();
        protected Dictionary<int, double[]> AvgL2 { get; } = new();
        protected Dictionary<int, double[]> AvgL2B { get; } = new();
        /// <summary>
        /// Diff[pos] is the position's L1 average minus its background-corrected L2 average.
        /// </summary>
        protected Dictionary<int, double[]> Diff { get; } = new();
        protected double AreaOfCommonPartition;
        protected double SourceRoomVolume;
        protected MeasurementMethod MeasurementMethod;
        private readonly StandardFamily _standardFamily;
        private readonly StandardPart _standardPart;


        internal DocEAirbornePartition(
            ProjectSettings settings,
            IList<Measurement> measurements,
            double areaOfCommonPartition,
            double sourceRoomVolume,
            double receivingRoomVolume,
            StandardFamily standardFamily,
            StandardPart standardPart,
            MeasurementMethod measurementMethod)
            : base(settings, measurements, receivingRoomVolume, Const.AirborneFrequenciesCount)
        {
            AreaOfCommonPartition = areaOfCommonPartition;
            SourceRoomVolume = sourceRoomVolume;
            _standardFamily = standardFamily;
            _standardPart = standardPart;
            MeasurementMethod = measurementMethod;

            foreach (int pos in Positions)
            {
                // These lists hold only enabled measurements; the tree builders below read even
                // disabled ones.
                L1[pos] = EnabledMeasurements(Group.L1, pos);
                L2[pos] = EnabledMeasurements(Group.L2, pos);
            }

            // The rounding digits passed to the background correction depend on the standard family;
            // -1 means no rounding.
            var digits = _standardFamily == StandardFamily.DocE ? 1 : -1;
            foreach (int pos in Positions)
            {
                AvgL1[pos] = Partition.Aggregate(L1[pos]);
                AvgL2[pos] = Partition.Aggregate(L2[pos]);
                AvgL2B[pos] = BackgroundCorrection(AvgL2[pos], AvgB2, digits);
                // The difference uses the background-corrected L2, so changing the rounding digits
                // above also changes every result.
                Diff[pos] = Partition.Difference(AvgL1[pos], AvgL2B[pos]);
            }

            Timestamps[0] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        public override void Calculate()
        {
            Timestamps[1] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            
            CheckIfEnoughData();
            // Invalid input writes no results but still builds the tree; Timestamps[2] is set only
            // on the valid path.
            if (IsValid == false)
            {
                GetCalculationsFromPartition();
                return;
            }

            var valsBeforeRR = new Dictionary<Group, List<double[]>>();
            foreach (int pos in Positions)
            {
                foreach (var r in ResultGroups)
                {
                    if (!valsBeforeRR.ContainsKey(r))
                    {
                        valsBeforeRR[r] = new List<double[]>();
                    }

                    // The outer loop over positions keeps each group's list in position order.
                    valsBeforeRR[r].Add(ResultFunction(Diff[pos], r));
                }
            }

            // flatness check
            if (_standardPart == StandardPart.Airborne && !CheckFlatness(6))
            {
                AddWarning(string.Format(Properties.Resources.Warning_FlatnessCheckFailed, 6.0));
            }

            // calculate reference values
            foreach (var r in ResultGroups)
            {
                // DocE combines positions with Average over the airborne band count, every other
                // family uses AggregateResult, and a null outcome skips the group.
                var ltot = _standardFamily == StandardFamily.DocE ? Average(valsBeforeRR[r], Const.AirborneFrequenciesCount) : Partition.AggregateResult(valsBeforeRR[r], -1, 0.0);
                if (ltot == null)
                {
                    continue;
                }

                // The 45-degree R' result is offset by -1.5 through Partition.Add before the
                // contour fit, but only when the standard supports a measurement method and that
                // method is not a loudspeaker method.
                if (Standards.SupportsMeasurementMethod(_standardFamily,_standardPart) && r == Group.RPrime45Degree && !MeasurementMethods.IsLoudspeaker(MeasurementMethod))
                {
                    ltot = Partition.Add(ltot, -1.5);
                }
                Result[r] = ltot;

                var uncertainties = Settings.Uncertainty ? 0.1 : 1.0;
                // The contour is raised in 10 dB steps before it steps back down.
                const double increment = 10.0;
                var shift = Partition.AirborneCalculateShift(Result[r], 0.0, increment, uncertainties, Const.AirborneReferenceContour);
                ShiftedReference[r] = Partition.Add(Const.AirborneReferenceContour, shift);
                // The rating is the shifted contour value at index 10.
                Rating[r] = Partition.Round(Const.AirborneReferenceContour[10] + shift);

                // The array is indexed by each definition's Id, so Ids must fall between zero and
                // the number of definitions minus one.
                RatingCorrections[r] = new StringValue[RatingCorrection.AirborneDefinitions.Count];
                foreach (var definition in RatingCorrection.AirborneDefinitions)
                {
                    double sum = 0.0;
                    for (int i = definition.FromIndex; i <= definition.ToIndex; ++i)
                    {
                        // Each band takes the definition's spectrum value minus the rounded
                        // result, over FromIndex to ToIndex inclusive.
                        sum += Partition.Pow10Div10(definition.Spectrum[i] - Partition.Round(Result[r][i]));
                    }
                    // Example: with a rating of 50 and a TenLog10 of the sum of -52.3, the
                    // correction is round(-50 + 52.3) = 2.
                    RatingCorrections[r][definition.Id] = new StringValue(definition.Text, definition.Subscript, Partition.Round(-Rating[r] - Partition.TenLog10(sum), 0));
                }
            }

            GetCalculationsFromPartition();

            Timestamps[2] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// True only when the L1 average of every position passes the flatness check with the given
        /// delta; with no positions it is true.
        /// </summary>
        internal bool CheckFlatness(double delta) => Positions.All(pos => Partition.CheckFlatness(AvgL1[pos], delta));

        /// <summary>
        /// For each position the L1 and L2 nodes are built first, because the difference node
        /// copies their block and data; B2 and T2 follow.
        /// </summary>
        private void GetCalculationsFromPartition()
        {
            foreach (int pos in Positions)
            {

                var l1 = GetL1Calculations(pos);
                var l2 = GetL2Calculations(pos);
                GetDCalculations(pos, l1, l2);
            }

            GetB2Calculations();
            GetT2Calculations();
        }

        protected Calculation? GetL1Calculations(int pos)
        {
            var blocks = EvenDisabledMeasurements(Group.L1, pos);
            if (blocks.Any() == false)
            {
                return null;
            }

            var l1 = new Calculation(
                CalculationType.Average,
                new Block(Group.L1, pos),
                AvgL1[pos],
                Mapping);
            Calculations.Add(l1);
            l1.Children.AddRange(blocks);

            return l1;
        }
        protected Calculation? GetL2Calculations(int pos)
        {
            var blocks = EvenDisabledMeasurements(Group.L2, pos);
            if (blocks.Any() == false)
            {
                return null;
            }

            var l2 = new Calculation(
                CalculationType.Average,
                new Block(Group.L2, pos),
                AvgL2[pos],
                Mapping);
            Calculations.Add(l2);
            l2.Children.AddRange(blocks);
            Calculation lastChild = l2;
            // The background stage is shown only when a corrected spectrum exists and B2
            // measurements were loaded, and it is added only when CorrectionApplied holds between
            // the plain and the corrected L2.
            if (AvgL2B[pos] != null && B2.Any())
            {
                l2.Children.Add(new Calculation(
                    CalculationType.Average,
                    new Block(Group.B2),
                    AvgB2,
                    Mapping));
                if (CorrectionApplied(lastChild.Data, AvgL2B[pos]))
                {
                    lastChild = new Calculation(
                        CalculationType.Background,
                        new Block(Group.L2, pos),
                        AvgL2B[pos],
                        Mapping);
                    l2.Children.Add(lastChild);
                }
            }
                
            // Returns the background stage if one was added, otherwise the L2 average itself.
            return lastChild;
        }
        /// <summary>
        /// Skips positions with no difference; otherwise both l1 and l2 must be non-null, because
        /// their block and data are copied into the difference node's children.
        /// </summary>
        protected void GetDCalculations(int pos, Calculation? l1, Calculation? l2)
        {
            if (Diff[pos] == null)
            {
                return;
            }

            var l = new Calculation(
                CalculationType.Difference,
                new Block(Group.D, pos),
                Diff[pos],
                Mapping);
            Calculations.Add(l);
            l.Children.Add(new Calculation(CalculationType.Average, l1!.Block, l1.Data, Mapping));
            l.Children.Add(new Calculation(CalculationType.Average, l2!.Block, l2.Data, Mapping));
        }

        /// <summary>
        /// No measurements at all invalidates without reporting missing blocks, and no enabled L1
        /// anywhere reports one missing L1 block and stops.
        /// </summary>
        protected override void CheckIfEnoughData()
        {
            if (Measurements.Count == 0)
            {
                IsValid = false;
                return;
            }

            if (EnabledMeasurements(Group.L1).Any() == false)
            {
                AddMissingBlock(new Block(Group.L1));
                IsValid = false;
                return;
            }

            // Per-position gaps are only recorded as missing blocks here; validity is then left to
            // the base check.
            foreach (int pos in Positions)
            {
                if (L1[pos].Count == 0)
                {
                    AddMissingBlock(new Block(Group.L1, pos));
                }
                if (L2[pos].Count == 0)
                {
                    AddMissingBlock(new Block(Group.L2, pos));
                }
            }

            base.CheckIfEnoughData();
        }
        /// <summary>
        /// Maps a position's level difference to the quantity of result group r, and paired groups
        /// share one formula. DnT-style groups use the averaged T2 and the default reference
        /// reverberation time, Dn-style groups use the reference area, and the R' groups use the
        /// common partition area. Any other group throws ArgumentException.
        /// </summary>
        protected double[] ResultFunction(double[] d, Group r)
        {
            return r switch
            {
                Group.DnT or Group.DlsComma2mCommanT => Partition.Dnt(d, AvgT2, ReferenceReverberationTimeDefault),
                Group.Dn or Group.DlsComma2mComman => Partition.Dn(d, Eas, ReferenceArea),
                Group.RPrime => Partition.RPrime(d, Eas, AreaOfCommonPartition),
                Group.RPrime45Degree => Partition.RPrime45Degree(d, Eas, AreaOfCommonPartition),
                Group.D or Group.DlsComma2m => Partition.D(d),
                _ => throw new ArgumentException("Group")
            };
        }
    }
}
