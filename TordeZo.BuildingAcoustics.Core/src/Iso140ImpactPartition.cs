/*
 * Turns receiving-room impact sound levels into Ln, L'n and L'nT spectra and ratings, and serves
 * as the base of the ISO 140 airborne partition. The constructor averages enabled L2 spectra from
 * all positions, background-corrects the average with B2 and picks up an optional reference level
 * RefL. Calculate maps the corrected level through ResultFunction, fits the impact reference
 * contour and fills Result, ShiftedReference, Rating and RatingCorrections. For ΔL the improvement
 * RefL minus Ln is rated against a reference floor instead. Afterwards it appends the L2, B2, T2
 * and ΔL calculation trees.
 */
using System;  
using System.Collections.Generic; 
using System.Linq;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core;

internal class Iso140ImpactPartition : B2T2Partition
{
    /// <summary> Norm family </summary>
    protected readonly StandardFamily StandardFamily;
    /// <summary> List of L2 values per measurement </summary>
    protected List<double[]> L2 { get; } = new();
    /// <summary> Average level in receiving room </summary>
    protected double[] AvgL2 { get; }
    /// <summary> Average level corrected by background noise </summary>
    protected double[] BgCorrAvgL2 { get; }
    /// <summary> Flag if reference Level is needed to calculate a result </summary>
    protected bool RefLIsUsed { get; }
    /// <summary> Reference level </summary>
    protected double[] RefL { get; }

    internal Iso140ImpactPartition(ProjectSettings settings, IList<Measurement> measurements,
        double receivingRoomVolume, StandardFamily family) : base(settings, measurements,
        receivingRoomVolume, 21)
    {
        StandardFamily = family;
        // ISO 10140 gets its own BigArea value; other families keep the base value.
        if (StandardFamily == StandardFamily.Iso10140)
            BigArea = 15;
        foreach (var pos in Positions)
        {
            L2.AddRange(EnabledMeasurements(Group.L2, pos));
        }
        // RefLIsUsed is true when any enabled result setting is a delta group, and only drives the
        // missing-RefL warning in Calculate.
        RefLIsUsed = settings.ResultEnabledList.Any(x => x.IsEnabled && Groups.IsDelta(x.Group));
        #pragma warning disable CS0618 // Type or member is obsolete
        var l = EnabledMeasurements(Blocks.ReferenceLevel.Group);
        #pragma warning restore CS0618 // Type or member is obsolete
        // RefL is used only when exactly one enabled reference-level measurement exists; otherwise
        // it is null.
        RefL = l.Count == 1 ? l[0] : null;
        AvgL2 = Aggregate(L2);
        // The background-corrected average, not the raw AvgL2, is what Calculate rates and what
        // the airborne subclass subtracts from L1.
        BgCorrAvgL2 = BackgroundCorrection(AvgL2, AvgB2, -1, 21, true);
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

        // A missing RefL only warns, and the ΔL group is then skipped when its difference cannot
        // be formed.
        if (RefLIsUsed && RefL == null)
        {
            AddWarning(Resources.Warning_MissingRefL);
        }

        var step = Settings.Uncertainty ? 0.1 : 1;
        foreach (var group in ResultGroups)
        {
            // ΔL is derived here even when Ln itself is not a selected result group.
            if (group == Group.DeltaL)
            {
                var ln = ResultFunction(BgCorrAvgL2, Group.Ln);
                var intermediateResult = Difference(RefL, ln);
                // A null difference skips ΔL entirely, so neither a result nor a rating is stored
                // for it.
                if (intermediateResult is null)
                    continue;
                Result[group] = intermediateResult;
                // The improvement is subtracted from the reference floor, and the contour fit on
                // that curve drives the ΔL rating.
                var refCon = Difference(Const.ReferenceFloorISO717, intermediateResult);
                var shift = ImpactCalculateShift(refCon, 0, step, step, Const.ImpactReferenceContour);
                var roundedRating = Round(Const.ImpactReferenceContour[10] + shift, 1);
                // Example: a fitted rating of 58 gives ΔLw = 78 - 58 = 20 in whole-dB mode, or
                // 77.6 - 58 = 19.6 with uncertainty.
                Rating[group] = (Settings.Uncertainty ? 77.6 : 78) - roundedRating;
                RatingCorrections[group] = new StringValue[RatingCorrection.ImpactDefinitionsDeltaL.Count];
                var definition = RatingCorrection.ImpactDefinitionsDeltaL[0];
                double sum = 0;
                for (var i = definition.FromIndex; i <= definition.ToIndex; i++)
                {
                    // Each band in the definition's range adds the power of refCon rounded to 0.1
                    // dB.
                    sum += Pow10Div10(Round(refCon[i], 1));
                }
                // Example: a 10·lg sum of 71.4 rounds to 71, and 71 - 15 - 58 = -2.
                var element = Round(TenLog10(sum, 1), 0) - 15 - roundedRating;
                RatingCorrections[group][definition.Id] = new StringValue(definition.Text,
                    definition.Subscript,
                    Round((Settings.Uncertainty ? -10.3 : -11) - element, 0));
                // The second ΔL correction reports the element term itself, rounded to whole dB.
                definition = RatingCorrection.ImpactDefinitionsDeltaL[1];
                RatingCorrections[group][definition.Id] = new StringValue(definition.Text,
                    definition.Subscript,
                    Round(element, 0));
            }
            else
            {
                var r = ResultFunction(BgCorrAvgL2, group);
                if (r is null)
                    continue;
                Result[group] = r;
                var shift = ImpactCalculateShift(Result[group], 0, step, step, Const.ImpactReferenceContour);
                ShiftedReference[group] = Add(Const.ImpactReferenceContour, shift);
                // The rating is the contour value at index 10 plus the shift, rounded to 0.1 dB.
                Rating[group] = Round(Const.ImpactReferenceContour[10] + shift, 1);
                RatingCorrections[group] = new StringValue[RatingCorrection.ImpactDefinitions.Count];

                foreach (var definition in RatingCorrection.ImpactDefinitions)
                {
                    double sum = 0;
                    for (var i = definition.FromIndex; i <= definition.ToIndex; i++)
                    {
                        sum += Pow10Div10(Round(Result[group][i], 1));
                    }

                    // Example: a 10·lg sum of 66.6 rounds to 67, and with a rating of 53 the
                    // correction is 67 - 15 - 53 = -1.
                    var element = Round(TenLog10(sum, 1), 0) - 15 - Rating[group];
                    RatingCorrections[group][definition.Id] = new StringValue(definition.Text,
                        definition.Subscript,
                        Round(element, 0));
                }
            }
        }

        GetCalculationsFromPartition();
        Timestamps[2] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    private void GetCalculationsFromPartition()
    {
        // GetDeltaCalculations runs last and reads the Result entries Calculate left behind.
        GetL2Calculations();
        GetB2Calculations();
        GetT2Calculations();
        GetDeltaCalculations();
    }

    protected Calculation GetL2Calculations()
    {
        var children = new List<Measurement>();
        // Disabled L2 measurements are listed for display, although AvgL2 uses only enabled ones.
        foreach (var pos in Positions)
            children.AddRange(EvenDisabledMeasurements(Group.L2, pos));

        if (!children.Any())
            return null;

        var calc = new Calculation(CalculationType.Average, new Block(Group.L2), AvgL2, Mapping, "", 45);
        Calculations.Add(calc);
        calc.Children.AddRange(children);

        var lastCalc = calc;
        // The B2 average is shown only when a corrected level exists and B2 has measurements.
        if (BgCorrAvgL2 is not null && B2.Any())
        {
            calc.Children.Add(new Calculation(CalculationType.Average, new Block(Group.B2), AvgB2, Mapping, "", 45));

            // A background node is added only when the correction changed the data, so an
            // unaffected average stays the final L2 node.
            if (CorrectionApplied(lastCalc.Data, BgCorrAvgL2))
            {
                lastCalc = new Calculation(CalculationType.Background, new Block(Group.L2), BgCorrAvgL2, Mapping, "", 45);
                calc.Children.Add(lastCalc);
            }
        }

        // Returns the last node in the chain, which is the corrected level when a correction was
        // applied, for callers that need the final L2.
        return lastCalc;
    }

    protected void GetDeltaCalculations()
    {
        // The ΔL tree appears only when Ln and ΔL were both calculated and RefL exists, so
        // choosing ΔL without Ln builds no tree.
        if (!Result.ContainsKey(Group.Ln) || !Result.ContainsKey(Group.DeltaL) || RefL is null)
            return;
        var calc = new Calculation(CalculationType.Delta, new Block(Group.DeltaL), Result[Group.DeltaL], Mapping, "", 45);
        calc.Children.Add(new Calculation(CalculationType.Level, new Block(Group.Ln), Result[Group.Ln], Mapping, "", 45));
        #pragma warning disable CS0618 // Type or member is obsolete
        calc.Children.Add(new Calculation(CalculationType.Reference, Blocks.ReferenceLevel, RefL, Mapping, "", 45));
        #pragma warning restore CS0618 // Type or member is obsolete
        Calculations.Add(calc);
    }

    protected override void CheckIfEnoughData()
    {
        if (Measurements.Count == 0)
        {
            IsValid = false;
            return;
        }
        // L2 is checked before the base checks, and a missing L2 stops the remaining checks.
        if (L2.Count == 0)
        {
            AddMissingBlock(new Block(Group.L2));
            IsValid = false;
            return;
        }
        base.CheckIfEnoughData();
    }


    /// <summary>
    /// Virtual so the airborne subclasses can map the same input to their own quantities; this base
    /// handles only the impact groups.
    /// </summary>
    protected virtual double[] ResultFunction(double[] d, Group r)
    {
        switch (r)
        {
            case Group.LPrimenT:
                return LPriment(d, AvgT2, ReferenceReverberationTimeDefault);
            case Group.LPrimen:
            case Group.Ln:
                return LPrimen(d, Eas, ReferenceArea);
            default:
                throw new ArgumentException(nameof(Group));
        }
    }
}
