/*
 * Builds impact sound results for each receiving position. The constructor collects the enabled L2
 * and C2 spectra per position. It averages L2 and takes the C2 maximum, background-corrects both,
 * and, with corner support, merges them through a corner correction into AvgL2C. Calculate first
 * checks the data, then maps every position's AvgL2C into each result group, aggregates across
 * positions and shifts the impact reference contour to get a rating plus correction terms. Valid
 * or not, both paths end by rebuilding the calculation tree, and Timestamps records construction,
 * start and finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core;

/// <summary>
/// Partition for impact sound.
/// </summary>
internal class Iso16283ImpactPartition : B2T2BC2Partition
{
    /// <summary>
    /// Enabled measurement spectra per position, filled once in the constructor and later tested
    /// for emptiness in CheckIfEnoughData.
    /// </summary>
    protected Dictionary<int, List<double[]>> L2 { get; } = new();
    protected Dictionary<int, List<double[]>> C2 { get; } = new();
    protected Dictionary<int, double[]> AvgL2 { get; } = new();
    protected Dictionary<int, double[]> MaxC2 { get; } = new();
    /// <summary>
    /// Each derived map depends on the one before it: average or maximum, then background
    /// correction, then corner correction. AvgL2C is what ResultFunction receives, and it equals
    /// AvgL2B when SupportsCorner is false.
    /// </summary>
    protected Dictionary<int, double[]> AvgL2B { get; } = new();
    protected Dictionary<int, double[]> MaxC2B { get; } = new();
    protected Dictionary<int, double[]> AvgL2C { get; } = new();
    protected readonly double ReferenceReverberationTime;
    protected readonly bool SupportsCorner;

    internal Iso16283ImpactPartition(ProjectSettings settings, IList<Measurement> measurements, double receivingRoomVolume, StandardFamily standardFamily, bool supportsCorner)
        : base(settings, measurements, receivingRoomVolume)
    {
        // Nen5077 takes settings.T0, BB93 takes settings.Tmfmax, and every other family falls back
        // to ReferenceReverberationTimeDefault. LPriment later normalises against this value.
        ReferenceReverberationTime = standardFamily switch
        {
            StandardFamily.Nen5077 => settings.T0,
            StandardFamily.BB93 => settings.Tmfmax,
            _ => ReferenceReverberationTimeDefault
        };

        SupportsCorner = supportsCorner;

        foreach (var position in Positions)
        {
            L2[position] = EnabledMeasurements(Group.L2, position);
            C2[position] = EnabledMeasurements(Group.C2, position);
        }

        // This runs as a separate loop after every position's L2 and C2 lists have been filled.
        foreach (var pos in Positions)
        {
            AvgL2[pos] = Aggregate(L2[pos]);
            MaxC2[pos] = Max(C2[pos]);
            // L2 is corrected against the averaged background AvgB2 (flagging all bands), while
            // corner maxima use MaxBC2 (never flagged).
            AvgL2B[pos] = BackgroundCorrection(AvgL2[pos], AvgB2, 1, N, true);
            MaxC2B[pos] = BackgroundCorrection(MaxC2[pos], MaxBC2, 1, 0, true);
            AvgL2C[pos] = SupportsCorner ? ApplyCornerCorrection(AvgL2B[pos], MaxC2B[pos], ReceivingRoomVolume) : AvgL2B[pos];
        }

        Timestamps[0] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public override void Calculate()
    {
        Timestamps[1] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // When the data is insufficient, no result is computed, but the calculation tree is still
        // built so the inputs remain visible. Timestamps[2] is then left unset.
        CheckIfEnoughData();
        if (!IsValid)
        {
            GetCalculationsFromPartition();
            return;
        }

        // Keyed by result group, with one spectrum per position, in the order of Positions.
        var resultListListDictionary = new Dictionary<Group, List<double[]>>();
        foreach (var pos in Positions)
        {
            foreach (var resultGroup in ResultGroups)
            {
                if (!resultListListDictionary.ContainsKey(resultGroup))
                {
                    resultListListDictionary[resultGroup] = new List<double[]>();
                }
                resultListListDictionary[resultGroup].Add(ResultFunction(AvgL2C[pos], resultGroup));
            }
        }

        foreach (var resultGroup in ResultGroups)
        {
            // If AggregateResult yields null, the group gets no Result, ShiftedReference, Rating
            // or corrections.
            var tempResult = AggregateResult(resultListListDictionary[resultGroup]);
            if (tempResult != null)
            {
                Result[resultGroup] = tempResult;

                // The tolerance is 0.1 with Settings.Uncertainty and 1 otherwise, and it is passed
                // as both tolerance arguments.
                var similarityTolerance = Settings.Uncertainty ? 0.1 : 1;
                var c = ImpactCalculateShift(Result[resultGroup], 0, similarityTolerance, similarityTolerance, Const.ImpactReferenceContour);

                // Compute reference contour position.
                ShiftedReference[resultGroup] = Add(Const.ImpactReferenceContour, c);
                // The rating is the reference contour value at index 10 plus the shift. For
                // example, a contour value of 60 with c = -3 gives 57.
                Rating[resultGroup] = Round(Const.ImpactReferenceContour[10] + c);
                // Sized by the number of definitions and indexed by each definition's Id, so every
                // Id must lie in 0..Count-1.
                RatingCorrections[resultGroup] = new StringValue[RatingCorrection.ImpactDefinitions.Count];
                foreach (var ratingCorrection in RatingCorrection.ImpactDefinitions)
                {
                    var sum = 0.0;
                    for (var fi = ratingCorrection.FromIndex; fi <= ratingCorrection.ToIndex; fi++)
                    {
                        // Each band in the inclusive index range is rounded before the energetic
                        // sum 10^(L/10). For example, two bands at 50 dB sum to 2e5.
                        sum += Pow10Div10(Round(Result[resultGroup][fi]));
                    }

                    // Continuing that example, TenLog10(2e5) ≈ 53.01, which rounds to 53. With a
                    // rating of 40, the correction is 53 - 15 - 40 = -2.
                    var correction = Round(TenLog10(sum), 0) - 15 - Rating[resultGroup];
                    RatingCorrections[resultGroup][ratingCorrection.Id] = new(ratingCorrection.Text, ratingCorrection.Subscript, Round(correction, 0));
                }
            }
        }

        GetCalculationsFromPartition();
        Timestamps[2] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Adds L2 and C2 nodes for every position, then the shared background, corner background and
    /// reverberation nodes.
    /// </summary>
    private void GetCalculationsFromPartition()
    {
        foreach (var pos in Positions)
        {
            GetL2Calculations(pos);
            GetC2Calculations(pos);
        }

        GetB2Calculations();
        GetBC2Calculations();
        GetT2Calculations();
    }

    /// <summary>
    /// Returns the last step of the L2 chain: the average, then the background-corrected spectrum,
    /// then the corner-corrected spectrum, each added only if it changed the data. It returns null
    /// when the position has no L2 measurements, even disabled ones. Disabled measurements are
    /// still attached as children.
    /// </summary>
    protected Calculation GetL2Calculations(int pos)
    {
        var allMeasurements = EvenDisabledMeasurements(Group.L2, pos);
        if (!allMeasurements.Any())
        {
            return null;
        }

        var calculation = new Calculation(CalculationType.Average, new(Group.L2, pos), AvgL2[pos], Mapping);
        Calculations.Add(calculation);
        calculation.Children.AddRange(allMeasurements);
        var lastL2Calculation = calculation;

        if (AvgB2 != null)
        {
            calculation.Children.Add(new Calculation(CalculationType.Average, new(Group.B2, 0), AvgB2, Mapping));

            if (CorrectionApplied(lastL2Calculation.Data, AvgL2B[pos]))
            {
                lastL2Calculation = new Calculation(CalculationType.Background, new(Group.L2, pos), AvgL2B[pos], Mapping);
                calculation.Children.Add(lastL2Calculation);
            }
        }

        // The corner step is compared against the current last step, which is the
        // background-corrected node if one was added and the plain average otherwise.
        if (ReceivingRoomVolume < 24.5 && MaxC2B[pos] != null)
        {
            calculation.Children.Add(new Calculation(CalculationType.Max, new(Group.C2, pos), MaxC2B[pos], Mapping));
            if (CorrectionApplied(lastL2Calculation.Data, AvgL2C[pos]))
            {
                lastL2Calculation = new Calculation(CalculationType.LowFrequency, new(Group.C2, pos), AvgL2C[pos], Mapping);
                calculation.Children.Add(lastL2Calculation);
            }
        }

        return lastL2Calculation;
    }

    /// <summary>
    /// Only rooms with a volume below 24.5 get a C2 node: the maximum over all measurements, a
    /// background-max child when the correction changed it, and the corner background maximum.
    /// </summary>
    protected void GetC2Calculations(int pos)
    {
        if (ReceivingRoomVolume < 24.5)
        {
            var allMeasurements = EvenDisabledMeasurements(Group.C2, pos);
            if (!allMeasurements.Any())
            {
                return;
            }

            var calc = new Calculation(CalculationType.Max, new(Group.C2, pos), MaxC2[pos], Mapping);
            Calculations.Add(calc);
            calc.Children.AddRange(allMeasurements);
            if (CorrectionApplied(MaxC2[pos], MaxC2B[pos]))
            {
                calc.Children.Add(new Calculation(CalculationType.BackgroundMax, new(Group.C2, pos), MaxC2B[pos], Mapping));
            }

            if (MaxBC2 != null)
            {
                calc.Children.Add(new Calculation(CalculationType.Max, new(Group.BC2, 0), MaxBC2, Mapping));
            }
        }
    }

    /// <summary>
    /// With no measurements at all, the data is invalid without any missing block. With no enabled
    /// L2 anywhere, a block is flagged at position 0 and the data is invalid. Otherwise each
    /// position without L2 is flagged, and with corner support in rooms below 24.5, so is each
    /// position with fewer than 4 enabled C2. The base check runs last.
    /// </summary>
    protected override void CheckIfEnoughData()
    {
        if (Measurements.Count == 0)
        {
            IsValid = false;
            return;
        }

        if (!EnabledMeasurements(Group.L2).Any())
        {
            AddMissingBlock(new(Group.L2, 0));
            IsValid = false;
            return;
        }

        foreach (var pos in Positions)
        {
            if (L2[pos].Count == 0)
            {
                AddMissingBlock(new(Group.L2, pos));
            }
        }

        if (SupportsCorner)
        {
            foreach (var pos in Positions)
            {
                if (ReceivingRoomVolume < 24.5 && C2[pos].Count < 4)
                {
                    AddMissingBlock(new(Group.C2, pos));
                }
            }
        }

        base.CheckIfEnoughData();
    }

    /// <summary>
    /// LPrimenT is computed with AvgT2F and the reference reverberation time, and LPrimen with Eas
    /// and ReferenceArea. Any other group throws, so ResultGroups must hold only these groups
    /// unless a derived class overrides this method.
    /// </summary>
    protected virtual double[] ResultFunction(double[] d, Group resultGroup)
    {
        switch (resultGroup)
        {
            case Group.LPrimenT: return LPriment(d, AvgT2F, ReferenceReverberationTime);
            case Group.LPrimen: return LPrimen(d, Eas, ReferenceArea);
            default: throw new ArgumentException("Group");
        }
    }
}
