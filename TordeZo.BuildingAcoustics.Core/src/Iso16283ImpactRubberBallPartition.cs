/*
 * Computes rubber ball impact results limited to the bands below MaxFrequencyIndex. The
 * constructor drops any DeltaLr rating, sets BigArea to 15 for Iso10140, and averages and
 * background-corrects the enabled L2 spectra per position. It also keeps a reference spectrum only
 * when exactly one is enabled. Calculate maps each position's corrected level into the result
 * groups, aggregates them, and masks the upper bands with NaN. It rates via A-weighting, and
 * derives DeltaLr as the difference between the reference and the aggregated level before
 * rebuilding the calculation tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core;

/// <summary>
/// Partition for rubber ball impact sound.
/// </summary>
internal class Iso16283ImpactRubberBallPartition : B2T2Partition
{
    /// <summary>
    /// Band limit used by the base class, the background correction, Clip and the rating
    /// aggregation.
    /// </summary>
    private const int MaxFrequencyIndex = 12;

    protected Dictionary<int, List<double[]>> L2 { get; } = new();
    protected Dictionary<int, double[]> AvgL2 { get; } = new();
    protected Dictionary<int, double[]> AvgL2B { get; } = new();
    protected readonly StandardFamily StandardFamily;
    protected bool RefLIsUsed { get; }
    protected double[] RefL { get; }

    internal Iso16283ImpactRubberBallPartition(ProjectSettings settings, IList<Measurement> measurements, double receivingRoomVolume, StandardFamily family) : base(settings, measurements, receivingRoomVolume, MaxFrequencyIndex)
    {
        // DeltaLr receives a Result but never a Rating, and Calculate never adds one back.
        if (Rating.ContainsKey(Group.DeltaLr))
        {
            Rating.Remove(Group.DeltaLr);
        }

        StandardFamily = family;
        if (StandardFamily == StandardFamily.Iso10140)
        {
            BigArea = 15.0;
        }

        foreach (var position in Positions)
        {
            L2[position] = EnabledMeasurements(Group.L2, position);
        }

        // True when any enabled result in the settings is a delta group. It is used only to decide
        // whether a missing reference deserves a warning.
        RefLIsUsed = Settings.ResultEnabledList.Any(x => x.IsEnabled && Groups.IsDelta(x.Group));
        var tempRefL = EnabledMeasurements(Blocks.ReferenceLiCommaFmax.Group);
        // Zero or several enabled reference measurements both leave RefL null.
        RefL = tempRefL.Count == 1 ? tempRefL[0] : null;

        foreach (var pos in Positions)
        {
            AvgL2[pos] = Aggregate(L2[pos]);
            AvgL2B[pos] = BackgroundCorrection(AvgL2[pos], AvgB2, 1, MaxFrequencyIndex, true);
        }

        Timestamps[0] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Returns a new array of length N: bands 0..11 are copied from d, which must hold at least
    /// MaxFrequencyIndex entries, and the rest are set to NaN.
    /// </summary>
    private static double[] Clip(double[] d)
    {
        var r = new double[N];
        for (var i = 0; i < MaxFrequencyIndex; i++)
        {
            r[i] = d[i];
        }

        for (var i = MaxFrequencyIndex; i < N; i++)
        {
            r[i] = double.NaN;
        }

        return r;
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

        // A missing reference only produces a warning, and the calculation continues.
        if (RefLIsUsed && RefL == null)
        {
            AddWarning(Resources.Warning_MissingRefL);
        }

        var resultListListDictionary = new Dictionary<Group, List<double[]>>();
        foreach (var pos in Positions)
        {
            foreach (var resultGroup in ResultGroups)
            {
                if (!resultListListDictionary.ContainsKey(resultGroup))
                {
                    resultListListDictionary[resultGroup] = new List<double[]>();
                }

                // ResultFunction has no DeltaLr case, so DeltaLr entries are computed as
                // LiCommaFmax spectra, and their aggregate is later compared with RefL.
                resultListListDictionary[resultGroup].Add(ResultFunction(AvgL2B[pos], resultGroup == Group.DeltaLr ? Group.LiCommaFmax : resultGroup));
            }
        }

        foreach (var resultGroup in ResultGroups)
        {
            if (resultGroup != Group.DeltaLr)
            {
                var tempResult = AggregateResult(resultListListDictionary[resultGroup]);
                if (tempResult != null)
                {
                    Result[resultGroup] = Clip(tempResult);
                    // The rating is aggregated from the unclipped result plus A-weighting, up to
                    // MaxFrequencyIndex, while Result stores the clipped copy.
                    Rating[resultGroup] = AggregateResult(Add(tempResult, Const.AWeighting), MaxFrequencyIndex);
                }
                continue;
            }

            // RefL may be null here. If Difference returns null, DeltaLr gets no Result.
            var deltaLr = Difference(RefL, AggregateResult(resultListListDictionary[resultGroup]));

            if (deltaLr != null)
            {
                Result[resultGroup] = Clip(deltaLr);
            }
        }

        GetCalculationsFromPartition();
        Timestamps[2] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Unlike the impact partition, this tree has no C2 or corner nodes and ends with the delta
    /// node.
    /// </summary>
    private void GetCalculationsFromPartition()
    {
        foreach (var pos in Positions)
        {
            GetL2Calculations(pos);
        }

        GetB2Calculations();
        GetT2Calculations();
        GetDeltaCalculations();
    }

    /// <summary>
    /// Returns null when the position has no L2 measurements at all. Otherwise it returns the
    /// average node, or the background-corrected node when the correction changed the spectrum.
    /// </summary>
    protected Calculation GetL2Calculations(int pos)
    {
        var allMeasurements = EvenDisabledMeasurements(Group.L2, pos);
        if (!allMeasurements.Any())
        {
            return null;
        }
        var calculation = new Calculation(CalculationType.Average, new Block(Group.L2, pos), AvgL2[pos], Mapping);
        Calculations.Add(calculation);
        calculation.Children.AddRange(allMeasurements);
        var lastL2Calculation = calculation;

        if (AvgB2 != null)
        {
            calculation.Children.Add(new Calculation(CalculationType.Average, new Block(Group.B2, 0), AvgB2, Mapping));

            if (CorrectionApplied(lastL2Calculation.Data, AvgL2B[pos]))
            {
                lastL2Calculation = new Calculation(CalculationType.Background, new Block(Group.L2, pos), AvgL2B[pos], Mapping);
                calculation.Children.Add(lastL2Calculation);
            }
        }
        return lastL2Calculation;
    }

    /// <summary>
    /// Built only when both the LiCommaFmax and DeltaLr results exist and a reference is set. Both
    /// children carry the clipped measured level and the reference spectrum.
    /// </summary>
    protected void GetDeltaCalculations()
    {
        if (!(Result.ContainsKey(Group.LiCommaFmax) && Result.ContainsKey(Group.DeltaLr) && RefL != null))
        {
            return;
        }

        var calcDeltaLr = new Calculation(CalculationType.Delta, new Block(Group.DeltaLr, 0), Result[Group.DeltaLr], Mapping);
        calcDeltaLr.Children.Add(new Calculation(CalculationType.Level, new Block(Group.LiCommaFmax, 0), Result[Group.LiCommaFmax], Mapping)); // L_i,Fmax
        calcDeltaLr.Children.Add(new Calculation(CalculationType.Reference, Blocks.ReferenceLiCommaFmax, RefL, Mapping));                      // L_0,i,Fmax
        Calculations.Add(calcDeltaLr);
    }

    /// <summary>
    /// An empty measurement list makes the data invalid with no block flagged. With no enabled L2
    /// anywhere, position 0 is flagged and the data is invalid. Otherwise each position lacking L2
    /// is flagged before the base check runs.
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

        base.CheckIfEnoughData();
    }

    /// <summary>
    /// Both V,T groups are computed from AvgT2 and the receiving room volume. LiCommaFmax and
    /// LPrimeiCommaFmax return the corrected level unchanged, and any other group throws.
    /// </summary>
    protected virtual double[] ResultFunction(double[] d, Group resultGroup)
    {
        switch (resultGroup)
        {
            case Group.LPrimeiCommaFmaxCommaVCommaT:
            case Group.LiCommaFmaxCommaVCommaT: return LPrimeiCommaFmaxCommaVCommaT(d, AvgT2, ReceivingRoomVolume);
            case Group.LiCommaFmax:
            case Group.LPrimeiCommaFmax: return d;
            default: throw new ArgumentException("Group");
        }
    }
}
