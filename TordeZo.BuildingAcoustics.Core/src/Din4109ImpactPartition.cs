/*
 * Computes impact sound ratings from receiving-room levels that are corrected twice: first for
 * background noise, then at low frequencies. The background itself is first adjusted using
 * source-room L1 levels and an airborne level difference. The constructor derives all averages and
 * corrected spectra up front. Calculate then checks the inputs, turns each position's corrected L2
 * into every result group, combines the positions, fits the impact reference contour and derives
 * the rating corrections. Both the valid and the invalid path end by rebuilding the Calculation
 * tree, so the inputs can be shown even when no rating is produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable
namespace TordeZo.BuildingAcoustics.Core
{
    internal class Din4109ImpactPartition : Iso16283ImpactPartition
    {
        protected List<double[]> L1 { get; }
        protected double[] AvgL1 { get; }
        protected double[]? AirborneD { get; }
        protected double[]? AvgL1D { get; }
        protected double[]? AvgB2A { get; }

        internal Din4109ImpactPartition(
            ProjectSettings settings, 
            IList<Measurement> measurements,
            double receivingRoomVolume,
            StandardFamily standardFamily) 
            : base(settings, measurements, receivingRoomVolume, standardFamily, true)
        {
            // L1 and the airborne difference are read once here; CheckIfEnoughData later requires
            // that both be present or both be absent.
            L1 = EnabledMeasurements(Group.L1);
            AvgL1 = Partition.Aggregate(L1);
            var airborneMeasurements = EnabledMeasurements(Blocks.AirborneDifference.Group);
            // Only exactly one enabled airborne-difference measurement is used; none, or two or
            // more, leave AirborneD null, which CheckIfEnoughData reports as a missing block when
            // L1 data exists.
            AirborneD = airborneMeasurements.Count == 1 ? airborneMeasurements[0] : null;
            AvgL1D = Partition.Difference(AvgL1, AirborneD);
            // AvgB2A is the B2 background adjusted by AvgL1D, and it, not AvgB2, feeds the
            // background correction below.
            AvgB2A = AirborneCorrection(AvgB2, AvgL1D);
            foreach (int pos in Positions)
            {
                // Each position's L2 is corrected against the adjusted background first, and the
                // corner correction then works on that result together with the position's C2
                // maximum and the room volume, so the two steps must stay in this order.
                AvgL2B[pos] = BackgroundCorrection(AvgL2[pos], AvgB2A, 1, 21, true);
                AvgL2C[pos] = Partition.ApplyCornerCorrection(AvgL2B[pos], MaxC2B[pos], ReceivingRoomVolume);
            }

            // Timestamps[0] marks the end of construction; Calculate writes [1] at its start and
            // [2] only on the valid path.
            Timestamps[0] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public override void Calculate()
        {
            Timestamps[1] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            
            CheckIfEnoughData();
            // On invalid data no Result or Rating is written, but the Calculation tree is still
            // built from whatever inputs exist.
            if (IsValid == false)
            {
                GetCalculationsFromPartition();
                return;
            }

            // Positions are the outer loop, so each group's list holds one spectrum per position,
            // in position order, before the positions are combined.
            var valsBeforeRR = new Dictionary<Group, List<double[]>>();
            foreach (int pos in Positions)
            {
                foreach (var r in ResultGroups)
                {
                    if (!valsBeforeRR.ContainsKey(r))
                    {
                        valsBeforeRR[r] = new List<double[]>();
                    }

                    valsBeforeRR[r].Add(ResultFunction(AvgL2C[pos], r));
                }
            }

            // calculate reference values
            foreach (var r in ResultGroups)
            {
                // A null combination skips the group entirely, so that group gets no Result,
                // ShiftedReference, Rating or rating corrections.
                var ltot = Partition.AggregateResult(valsBeforeRR[r], 1, 0.0);
                if (ltot == null)
                {
                    continue;
                }

                Result[r] = ltot;

                // The shift search steps up and back down by this one step size.
                var uncertainties = Settings.Uncertainty ? 0.1 : 1.0;
                var shift = Partition.ImpactCalculateShift(Result[r], 0.0, uncertainties, uncertainties, Const.ImpactReferenceContour);
                ShiftedReference[r] = Partition.Add(Const.ImpactReferenceContour, shift);
                // The rating is the shifted contour value at index 10 of the contour.
                Rating[r] = Partition.Round(Const.ImpactReferenceContour[10] + shift);

                const int C1Threshold = 15;
                // The array is sized by the number of definitions and filled by each definition's
                // Id, so Ids have to run from zero to Count minus one.
                RatingCorrections[r] = new StringValue[RatingCorrection.ImpactDefinitions.Count];
                foreach (var definition in RatingCorrection.ImpactDefinitions)
                {
                    double sum = 0.0;
                    // Bands FromIndex through ToIndex are included at both ends, and each band
                    // value is rounded before it enters the sum.
                    for (int i = definition.FromIndex; i <= definition.ToIndex; ++i)
                    {
                        sum += Partition.Pow10Div10(Partition.Round(Result[r][i]));
                    }

                    // Worked example: if TenLog10 of the sum rounds to 62 and the rating is 50,
                    // the correction is 62 - 15 - 50 = -3.
                    var level = Partition.Round(Partition.TenLog10(sum), 0) - C1Threshold - Rating[r];
                    RatingCorrections[r][definition.Id] = new StringValue(definition.Text, definition.Subscript, Partition.Round(level, 0));
                }
            }

            GetCalculationsFromPartition();

            Timestamps[2] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Builds nodes per position (L2, then C2), then B2, BC2 and T2, and finally L1, in the
        /// order they are appended to Calculations.
        /// </summary>
        private void GetCalculationsFromPartition()
        {
            foreach (int pos in Positions)
            {
                GetL2Calculations(pos);
                GetC2Calculations(pos);
            }

            GetB2Calculations();
            GetBC2Calculations();
            GetT2Calculations();

            GetL1Calculations();
        }

        /// <summary>
        /// Uses even disabled measurements so they still appear in the tree; with no B2
        /// measurements at all, no node is added.
        /// </summary>
        protected void GetB2Calculations()
        {
            var blocks = EvenDisabledMeasurements(Group.B2);
            if (blocks.Any() == false)
            {
                return;
            }

            var b2Average = new Calculation(
                CalculationType.Average,
                new Block(Group.B2),
                AvgB2,
                Mapping);
            Calculations.Add(b2Average);
            b2Average.Children.AddRange(blocks);
            // The attenuated airborne level and the adjusted background are shown as children only
            // when AvgL1D exists.
            if (AvgL1D != null)
            {
                b2Average.Children.Add(new Calculation(
                    CalculationType.AttenuatedAirborne,
                    new Block(Group.B2),
                    AvgL1D,
                    Mapping));
                b2Average.Children.Add(new Calculation(
                    CalculationType.Airborne,
                    new Block(Group.B2),
                    AvgB2A,
                    Mapping));
            }
        }

        /// <summary>
        /// Chains the L2 average through its correction stages. lastChild holds the latest stage,
        /// so each CorrectionApplied check compares against the previous stage's data, and a stage
        /// that fails the check is left out. Returns that last stage, or null when the position has
        /// no L2 measurements.
        /// </summary>
        protected Calculation? GetL2Calculations(int pos)
        {
            var blocks = EvenDisabledMeasurements(Group.L2, pos);
            if (blocks.Any() == false)
            {
                return null;
            }

            var parent = new Calculation(
                CalculationType.Average,
                new Block(Group.L2, pos),
                AvgL2[pos],
                Mapping);
            Calculations.Add(parent);
            parent.Children.AddRange(blocks);
            Calculation lastChild = parent;
            if (AvgB2A != null)
            {
                parent.Children.Add(new Calculation(
                    CalculationType.Average,
                    new Block(Group.B2),
                    AvgB2A,
                    Mapping));
                if (CorrectionApplied(lastChild.Data, AvgL2B[pos]))
                {
                    lastChild = new Calculation(
                        CalculationType.Background,
                        new Block(Group.L2, pos),
                        AvgL2B[pos],
                        Mapping);
                    parent.Children.Add(lastChild);
                }
            }
            // The C2 maximum and low-frequency stage are shown only for receiving rooms below 24.5
            // and when a maximum exists; if no background stage was added, the comparison is made
            // against the plain L2 average.
            if (ReceivingRoomVolume < 24.5 &&
                MaxC2B[pos] != null)
            {
                parent.Children.Add(new Calculation(
                    CalculationType.Max,
                    new Block(Group.C2, pos),
                    MaxC2B[pos],
                    Mapping));
                if (CorrectionApplied(lastChild.Data, AvgL2C[pos]))
                {
                    lastChild = new Calculation(
                        CalculationType.LowFrequency,
                        new Block(Group.C2, pos),
                        AvgL2C[pos],
                        Mapping);
                    parent.Children.Add(lastChild);
                }
            }

            return lastChild;
        }

        /// <summary>
        /// Builds the L1 average under position 0, adding the airborne difference and the
        /// attenuated airborne level as children when they are present.
        /// </summary>
        protected Calculation? GetL1Calculations()
        {
            var blocks = EvenDisabledMeasurements(Group.L1);
            if (blocks.Any() == false)
            {
                return null;
            }

            var parent = new Calculation(
                CalculationType.Average,
                new Block(Group.L1, 0),
                AvgL1,
                Mapping);
            Calculations.Add(parent);
            parent.Children.AddRange(blocks);
            if (AirborneD != null)
            {
                parent.Children.Add(new Calculation(
                    CalculationType.AirborneDifference,
                    Blocks.AirborneDifference,
                    AirborneD,
                    Mapping));
            }

            if (AvgL1D != null)
            {
                parent.Children.Add(new Calculation(
                    CalculationType.AttenuatedAirborne,
                    new Block(Group.L2, 0),
                    AvgL1D,
                    Mapping));
            }
            return parent;
        }

        /// <summary>
        /// With no measurements at all the data is invalid and no missing blocks are reported;
        /// otherwise the base checks run first, and L1 and the airborne difference must then come
        /// as a pair.
        /// </summary>
        protected override void CheckIfEnoughData()
        {
            if (Measurements.Count == 0)
            {
                IsValid = false;
                return;
            }

            base.CheckIfEnoughData();
            if (IsValid == false)
            {
                return;
            }

            // Example: L1 measured but no single airborne difference marks that block missing, the
            // reverse case marks L1 missing, and neither being present is accepted.
            if (L1.Any() && AirborneD == null)
            {
                AddMissingBlock(Blocks.AirborneDifference);
                IsValid = false;
                return;
            }

            if (L1.Any() == false && AirborneD != null)
            {
                AddMissingBlock(new Block(Group.L1));
                IsValid = false;
                return;
            }
        }
    }
}
