/*
 * Computes airborne and facade insulation per measurement position and combines the positions into
 * one result per group. The constructor builds position-keyed dictionaries: enabled L1 and corner
 * C1 spectra, their average and maximum, and a low-frequency-corrected source average when corner
 * support is on. It also forms the level difference Diff to the receiving-room AvgL2C from the
 * base. Calculate evaluates every result group per position, aggregates across positions, and
 * applies family-, part- and method-specific dB adjustments plus an optional door flanking
 * correction for R'. It then fits the airborne contour for the rating and corrections, and
 * overrides the NEN 5077 facade G rating. GetCalculationsFromPartition builds per-position L1, C1,
 * L2, C2 and D trees, then B2, BC2, T2 and flanking.
 */
using System;  
using System.Collections.Generic; 
using System.Linq;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core;

internal class Iso16283AirbornePartition : Iso16283ImpactPartition
{
    /// <summary> Area of common partition in m²</summary>
    protected double AreaOfCommonPartition;
    /// <summary> Room volume of source room  in m³</summary>
    protected double SourceRoomVolume;
    /// <summary> Reference level</summary>
    protected double[] RefL { get; }
    /// <summary> Measured angle of measured RPrime 45° from normal</summary>
    protected int AngleOfIncidence;
    /// <summary> Measurement method</summary>
    protected MeasurementMethod MeasurementMethod;
    /// <summary> Intermediate result before flanking calculation</summary>
    protected Calculation ResultBeforeFlankingCorrection { get; private set; }
    /// <summary> Intermediate result after flanking calculation</summary>
    protected Calculation ResultAfterFlankingCorrection { get; private set; }
    /// <summary> L1 values per position</summary>
    protected Dictionary<int, List<double[]>> L1 { get; } = new();
    /// <summary> Corner measurements in emitting room per position</summary>
    protected Dictionary<int, List<double[]>> C1 { get; } = new();
    /// <summary> Average level in emitting room per position</summary>
    protected Dictionary<int, double[]> AvgL1 { get; } = new();
    /// <summary> Maximum of corner measurements in emitting room per position</summary>
    protected Dictionary<int, double[]> MaxC1 { get; } = new();
    /// <summary> Average level in emitting room with low frequency correction per position</summary>
    protected Dictionary<int, double[]> AvgL1C { get; } = new();
    /// <summary> Level difference per position</summary>
    protected Dictionary<int, double[]> Diff { get; } = new();

    private readonly StandardFamily _standardFamily;
    private readonly StandardPart _standardPart;

    internal Iso16283AirbornePartition(ProjectSettings settings, IList<Measurement> measurements,
        double areaOfCommonPartition, double sourceRoomVolume, double receivingRoomVolume, int angleOfIncidence, MeasurementMethod measurementMethod,
        StandardFamily standardFamily, StandardPart part) : base(settings, measurements,
        receivingRoomVolume, standardFamily, Standards.SupportsCorner(standardFamily, part, SoundSource.TappingMachine, measurementMethod))
    {
        AreaOfCommonPartition = areaOfCommonPartition;
        SourceRoomVolume = sourceRoomVolume;
        AngleOfIncidence = angleOfIncidence;
        MeasurementMethod = measurementMethod;
        _standardFamily = standardFamily;
        _standardPart = part;

        foreach (var pos in Positions)
        {
            // Every position gets an entry, possibly an empty list, so later lookups by position
            // never miss a key.
            L1[pos] = EnabledMeasurements(Group.L1, pos);
            C1[pos] = EnabledMeasurements(Group.C1, pos);
        }
        #pragma warning disable CS0618 // Type or member is obsolete
        var l = EnabledMeasurements(Blocks.ReferenceRPrime.Group);
        #pragma warning restore CS0618 // Type or member is obsolete
        // RefL is used for the door flanking correction only when exactly one enabled reference R'
        // measurement exists.
        RefL = l.Count == 1 ? l[0] : null;
        foreach (var pos in Positions)
        {
            AvgL1[pos] = Aggregate(L1[pos]);
            MaxC1[pos] = Max(C1[pos]);
            // Without corner support AvgL1C is the plain average, so Diff then ignores C1
            // entirely.
            AvgL1C[pos] = SupportsCorner ? ApplyCornerCorrection(AvgL1[pos], MaxC1[pos], SourceRoomVolume) : AvgL1[pos];
            // Diff depends on AvgL2C prepared by the base constructor for the same positions.
            Diff[pos] = Difference(AvgL1C[pos], AvgL2C[pos]);
        }

        Timestamps[0] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public override void Calculate()
    {
        Timestamps[1] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        CheckIfEnoughData();
        // Invalid input still appends the input calculation trees but leaves no results.
        if (!IsValid)
        {
            GetCalculationsFromPartition();
            return;
        }

        // Collects, for each group, one spectrum per position in Positions order for the
        // aggregation below.
        var temp = new Dictionary<Group, List<double[]>>();
        foreach (var pos in Positions)
        {
            foreach (var group in ResultGroups)
            {
                if (!temp.ContainsKey(group))
                    temp[group] = new List<double[]>();
                temp[group].Add(ResultFunction(Diff[pos], group));
            }
        }
        if (_standardPart == StandardPart.Airborne)
        {
            // All positions must pass the 8 dB flatness check on their source-room average,
            // otherwise a warning is added.
            if (!CheckFlatness(8d))
            {
                AddWarning(string.Format(Resources.Warning_FlatnessCheckFailed, 8d));
            }
        }

        foreach (var group in ResultGroups)
        {
            // Only G gets an offset, -Crp + Clp from the settings; every other group is aggregated
            // with 0.
            var r = AggregateResult(temp[group], -1, group == Group.G ? -Settings.Crp + Settings.Clp : 0);
            if (r is null)
                continue;

            // The following adjustments are applied cumulatively in this order to the aggregated
            // spectrum r, before flanking correction and rating.
            if (_standardFamily == StandardFamily.Din4109 &&
                _standardPart == StandardPart.Airborne &&
                Settings.Din4109Method == Din4109Method.BoundaryScan)
            {
                r = Add(r, -3);
            }

            if (Standards.SupportsMeasurementMethod(_standardFamily, _standardPart))
            {
                // Where the standard supports a measurement method, R'45° measured without a
                // loudspeaker is lowered by 1.5 dB in every band.
                if (group == Group.RPrime45Degree && !MeasurementMethods.IsLoudspeaker(MeasurementMethod))
                {
                    r = Add(r, -1.5);
                }
            }

            // For DIN 4109 facade with a global loudspeaker, R'45° is raised by 3 dB; the -1.5 dB
            // above does not apply, because that is a loudspeaker method.
            if (_standardFamily == StandardFamily.Din4109 &&
                _standardPart == StandardPart.Facade &&
                MeasurementMethod == MeasurementMethod.GlobalLoudspeaker)
            {
                if (group == Group.RPrime45Degree)
                {
                    r = Add(r, 3);
                }
            }

            if (_standardFamily == StandardFamily.Sia181_2020 && _standardPart == StandardPart.Facade)
            {
                if (group == Group.D45DegreeCommanT)
                    r = Add(r, -1.5);
            }

            // Door flanking correction applies only to R', only with a reference, and only where
            // the standard supports door measurements.
            if (RefL != null && Standards.SupportsDoorMeasurement(_standardFamily, _standardPart))
            {
                if (group == Group.RPrime)
                {
                    // The snapshot is made before correction, and its block uses position 0 with a
                    // prefixed title to keep it apart from the corrected R'.
                    ResultBeforeFlankingCorrection = new Calculation(CalculationType.BeforeFlanking,
                        new Block(Group.RPrime, 0), r, Mapping, "", 45);
                    ResultBeforeFlankingCorrection.Series.Title = Resources.Text_BeforeFlankingCorrection +
                                                                  ResultBeforeFlankingCorrection.Series.Title;
                    r = FlankingCorrection(r, RefL);
                    ResultAfterFlankingCorrection =
                        new Calculation(CalculationType.AfterFlanking, new Block(Group.RPrime), r, Mapping, "", 45);
                }
            }

            // Any flanking-corrected spectrum is what gets stored and rated.
            Result[group] = r;
            var uncertainty = Settings.Uncertainty ? 0.1 : 1;
            // The contour is shifted in 0.1 dB steps with uncertainty output, otherwise in whole
            // dB; the rating is the contour at index 10 plus that shift.
            var deltaL = AirborneCalculateShift(Result[group], 0, 10, uncertainty, Const.AirborneReferenceContour);
            ShiftedReference[group] = Add(Const.AirborneReferenceContour, deltaL);
            Rating[group] = Round(Const.AirborneReferenceContour[10] + deltaL, 1);
            RatingCorrections[group] = new StringValue[RatingCorrection.AirborneDefinitions.Count];

            foreach (var definition in RatingCorrection.AirborneDefinitions)
            {
                double arg = 0;
                for (var i = definition.FromIndex; i <= definition.ToIndex; i++)
                {
                    arg += Pow10Div10(definition.Spectrum[i] - Round(Result[group][i], 1));
                }

                // The 10·lg term is rounded to 0.1 dB (uncertainty) or whole dB before the final
                // rounding; for example, a rating of 50 and -52.3 give round(-50 + 52) = 2 in
                // whole-dB mode.
                RatingCorrections[group][definition.Id] = new StringValue(definition.Text, definition.Subscript,
                    Round(-Rating[group] - Round(TenLog10(arg, 1), Settings.Uncertainty ? 1 : 0), 0));
            }
            
            // For NEN 5077 facade G the contour-based rating is replaced, while ShiftedReference
            // and RatingCorrections keep their contour-based values.
            if (_standardFamily == StandardFamily.Nen5077 && _standardPart == StandardPart.Facade && group == Group.G)
            {
                var definition = RatingCorrection.AirborneDefinitions[4];
                double arg = 0;
                for (var i = definition.FromIndex; i <= definition.ToIndex; i++)
                {
                    arg += Pow10Div10(definition.Spectrum[i] - Result[group][i]);
                }
                // Uses unrounded band results; for example, a 10·lg sum of -28.46 gives 28 in
                // whole-dB mode and 28.5 with uncertainty.
                Rating[group] = -Round(TenLog10(arg, 1), Settings.Uncertainty ? 1 : 0);
            }
        }
        GetCalculationsFromPartition();
        Timestamps[2] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    private void GetCalculationsFromPartition()
    {
        // The L1 and L2 nodes returned here feed the per-position D tree, so they must be built
        // first.
        foreach (var pos in Positions)
        {
            var l1 = GetL1Calculations(pos);
            GetC1Calculations(pos);
            var l2 = GetL2Calculations(pos);
            GetC2Calculations(pos);
            GetDCalculations(pos, l1, l2);
        }
        GetB2Calculations();
        GetBC2Calculations();
        GetT2Calculations();
        GetFlankingCalculations();
    }

    protected Calculation GetL1Calculations(int pos)
    {
        // Disabled measurements are listed for display; the average itself uses only enabled ones.
        var children = EvenDisabledMeasurements(Group.L1, pos);
        if (!children.Any())
            return null;
        
        var calc = new Calculation(CalculationType.Average, new Block(Group.L1, pos), AvgL1[pos], Mapping, "", 45);
        Calculations.Add(calc);
        calc.Children.AddRange(children);

        var lastCalc = calc;
        // Corner nodes appear only for source rooms below 24.5 m³ that have a corner maximum.
        if (SourceRoomVolume < 24.5 && MaxC1[pos] is not null)
        {
            calc.Children.Add(new Calculation(CalculationType.Max, new Block(Group.C1, pos), MaxC1[pos], Mapping, "", 45));

            // The low-frequency node is added only when the correction changed the data, and it
            // then becomes the returned final L1.
            if (CorrectionApplied(lastCalc.Data, AvgL1C[pos]))
            {
                lastCalc = new Calculation(CalculationType.LowFrequency, new Block(Group.C1, pos), AvgL1C[pos], Mapping, "", 45);
                calc.Children.Add(lastCalc);
            }
        }

        return lastCalc;
    }

    protected void GetC1Calculations(int pos)
    {
        // Corner measurements get their own tree only for source rooms below 24.5 m³.
        if (SourceRoomVolume >= 24.5)
            return;
        
        var children = EvenDisabledMeasurements(Group.C1, pos);
        if (!children.Any())
            return;

        var calc = new Calculation(CalculationType.Max, new Block(Group.C1, pos), MaxC1[pos], Mapping, "", 45);
        Calculations.Add(calc);
        calc.Children.AddRange(children);
    }

    protected void GetDCalculations(int pos, Calculation l1, Calculation l2)
    {
        if (Diff[pos] is null)
            return;
        
        // One difference node per position, with copies of the final L1 and L2 results as its
        // children.
        var calc = new Calculation(CalculationType.Difference, new Block(Group.D, pos), Diff[pos], Mapping, "", 45);
        Calculations.Add(calc);
        
        calc.Children.Add(new Calculation(CalculationType.Average, l1.Block, l1.Data, Mapping, "", 45));
        calc.Children.Add(new Calculation(CalculationType.Average, l2.Block, l2.Data, Mapping, "", 45));
    }

    protected void GetFlankingCalculations()
    {
        // Only the R' door flanking path in Calculate sets this field, so other results add no
        // flanking tree.
        if (ResultAfterFlankingCorrection is null)
            return;
        if (ResultBeforeFlankingCorrection is not null)
            ResultAfterFlankingCorrection.Children.Add(ResultBeforeFlankingCorrection);
        ResultAfterFlankingCorrection.Children.Add(new Calculation(CalculationType.Reference, Blocks.ReferenceRPrime,
            RefL, Mapping, "", 45));
        Calculations.Add(ResultAfterFlankingCorrection);
    }

    protected override void CheckIfEnoughData()
    {
        if (Measurements.Count == 0)
        {
            IsValid = false;
            return;
        }
        // No enabled L1 at any position makes the partition invalid and stops the remaining
        // checks.
        if (!EnabledMeasurements(Group.L1).Any())
        {
            AddMissingBlock(new Block(Group.L1));
            IsValid = false;
            return;
        }
        foreach (var pos in Positions)
        {
            // A position without L1 only records a missing block here; it does not by itself set
            // IsValid to false.
            if (L1[pos].Count == 0)
            {
                AddMissingBlock(new Block(Group.L1, pos));
            }
        }

        if (SupportsCorner && _standardPart == StandardPart.Airborne)
        {
            foreach (var pos in Positions)
            {
                // Source rooms below 24.5 m³ need at least four corner readings per position when
                // corner support is on for the airborne part.
                if (SourceRoomVolume < 24.5 && C1[pos].Count < 4)
                {
                    AddMissingBlock(new Block(Group.C1, pos));
                }
            }
        }

        base.CheckIfEnoughData();
    }

    internal bool CheckFlatness(double delta)
    {
        // Every position must pass; with no positions the check passes trivially.
        return Positions.All(pos => CheckFlatness(AvgL1[pos], delta));
    }

    protected override double[] ResultFunction(double[] d, Group r)
    {
        switch (r)
        {
            case Group.DnT:
            case Group.DlsComma2mCommanT:
            case Group.D2mCommanT:
            case Group.G:
            case Group.D45DegreeCommanT:
                // These groups use AvgT2F and ReferenceReverberationTime, unlike the ISO 140 path.
                return Dnt(d, AvgT2F, ReferenceReverberationTime);
            case Group.Dn:
            case Group.DlsComma2mComman:
            case Group.D2mComman:
                return Dn(d, Eas, ReferenceArea);
            case Group.RPrime:
                return RPrime(d, Eas, AreaOfCommonPartition);
            case Group.RPrime45Degree:
            {
                switch (_standardFamily)
                {
                    // DIN 4109 loudspeaker measurements use the measured angle of incidence; every
                    // other case uses the fixed 45° formula.
                    case StandardFamily.Din4109 when MeasurementMethods.IsLoudspeaker(MeasurementMethod):
                        return RPrimeAngle(d, Eas, AreaOfCommonPartition, AngleOfIncidence);
                    default:
                        return RPrime45Degree(d, Eas, AreaOfCommonPartition);
                }
            }
            case Group.D:
            case Group.DlsComma2m:
            case Group.D2m:
                return D(d);
            default:
                throw new ArgumentException(nameof(Group));
        }
    }
}
