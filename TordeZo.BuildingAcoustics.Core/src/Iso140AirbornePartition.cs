/*
 * Turns source-room and receiving-room level measurements into airborne sound insulation results
 * (R, R', Dn, DnT, D and variants) with single-number ratings and spectrum corrections. It builds
 * on the impact partition, which collects the receiving-room L2, background-corrects it and
 * gathers B2 and T2. The constructor must finish before Calculate, because it precomputes AvgL1,
 * the optional Reference spectrum and Diff, the corrected level difference that Calculate rates.
 * Calculate fills the shared Result, Rating, ShiftedReference and RatingCorrections dictionaries
 * per result group. For ISO 10140 airborne R and Dn,e it may also move a result to a
 * flanking-limited group or flanking-correct it. It then appends the L1, L2, B2, T2 and flanking
 * calculation trees.
 */
using System;  
using System.Collections.Generic; 
using System.Linq;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core;

internal class Iso140AirbornePartition : Iso140ImpactPartition
{
    /// <summary> Area of common partition in m²</summary>
    protected double AreaOfCommonPartition;
    /// <summary> Room volume of source room  in m³</summary>
    protected double SourceRoomVolume;
    /// <summary> List of L1 values per measurement </summary>
    protected List<double[]> L1 { get; } = new();
    /// <summary> Average level in emitting room</summary>
    protected double[] AvgL1 { get; }
    /// <summary> Level difference between emitting room and background corrected receiving room</summary>
    protected double[] Diff { get; }
    /// <summary> Reference level</summary>
    protected double[] Reference { get; }
    /// <summary> Reference block</summary>
    protected Block ReferenceBlock { get; }
    /// <summary> Intermediate result before flanking calculation</summary>
    protected Calculation ResultBeforeFlankingCorrection { get; private set; }
    /// <summary> Intermediate result after flanking calculation</summary>
    protected Calculation ResultAfterFlankingCorrection { get; private set; }

    /// <summary>
    /// Only StandardPart.Airborne enables the flatness warning and the flanking regrouping below.
    /// </summary>
    private readonly StandardPart _standardPart;
    /// <summary>
    /// Picks the reference block in the constructor and both the flanking-limited group and the
    /// branch taken in IfFlankingChangeGroupAndCorrectResult.
    /// </summary>
    private readonly TestArrangement _testArrangement;

    internal Iso140AirbornePartition(ProjectSettings settings, IList<Measurement> measurements,
        double areaOfCommonPartition, double sourceRoomVolume, double receivingRoomVolume, StandardFamily family, 
        StandardPart part, TestArrangement testArrangement) : base(settings, measurements, receivingRoomVolume, family)
    {
        AreaOfCommonPartition = areaOfCommonPartition;
        SourceRoomVolume = sourceRoomVolume;
        _standardPart = part;
        _testArrangement = testArrangement;
        
        // Enabled L1 spectra from every position go into one flat list, so AvgL1 is a single
        // aggregate over all positions rather than one per position.
        foreach (var pos in Positions)
        {
            L1.AddRange(EnabledMeasurements(Group.L1, pos));
        }

        ReferenceBlock = _testArrangement switch
        {
            TestArrangement.FullSizeTestOpening => Blocks.ReferenceRPrimemax,
            TestArrangement.ReducedSizeBuildingElement => Blocks.ReferenceRPrimeF,
            _ => Blocks.ReferenceDnCommaeCommaF
        };

        // A reduced-size technical element lowers the flanking margin from 15 to 10.
        if (_testArrangement == TestArrangement.ReducedSizeTechnicalElement)
            FlankingBigArea = 10;
        // A reference is used only when exactly one enabled measurement of the reference group
        // exists; none or several leave Reference null, which later sends the result to the
        // flanking-limited group without correction.
        var l = EnabledMeasurements(ReferenceBlock.Group);
        Reference = l.Count == 1 ? l[0] : null;
        AvgL1 = Aggregate(L1);
        // Diff is computed once here, so any later change to L1 or L2 data needs a new instance
        // before Calculate.
        Diff = Difference(AvgL1, BgCorrAvgL2);
        // Overwrites any stamp the base constructor set, so index 0 marks the end of this
        // constructor, while indexes 1 and 2 bracket Calculate.
        Timestamps[0] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public override void Calculate()
    {
        Timestamps[1] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        CheckIfEnoughData();
        // Invalid input still appends the input calculations, but leaves no Result or Rating
        // entries.
        if (!IsValid)
        {
            GetCalculationsFromPartition();
            return;
        }

        if (_standardPart == StandardPart.Airborne)
        {
            // The flatness check runs on the source-room average with a 6 dB tolerance, and only
            // for the airborne part outside ISO 10140.
            if (StandardFamily != StandardFamily.Iso10140 && !CheckFlatness(AvgL1, 6d))
            {
                AddWarning(string.Format(Resources.Warning_FlatnessCheckFailed, 6d));
            }
        }

        foreach (var group in ResultGroups)
        {
            var r = ResultFunction(Diff, group);
            // A group with no computable result gets no entries in any of the result dictionaries.
            if (r is null)
                continue;

            // The result must be stored before the flanking step, which reads it from
            // Result[group] and may move it to another key.
            Result[group] = r;
            
            // From here on every entry uses group2, which differs from group only for ISO 10140
            // airborne R or Dn,e.
            var group2 = IfFlankingChangeGroupAndCorrectResult(group);
            // The reference contour is shifted in 0.1 dB steps when uncertainty output is on,
            // otherwise in whole dB.
            var step = Settings.Uncertainty ? 0.1 : 1;
            var shift = AirborneCalculateShift(Result[group2], 0, 10, step, Const.AirborneReferenceContour);
            ShiftedReference[group2] = Add(Const.AirborneReferenceContour, shift);
            // Example: a contour value of 52 at index 10 and a shift of -4 give a rating of 48.
            Rating[group2] = Round(Const.AirborneReferenceContour[10] + shift, 1);
            RatingCorrections[group2] = new StringValue[RatingCorrection.AirborneDefinitions.Count];

            foreach (var definition in RatingCorrection.AirborneDefinitions)
            {
                double sum = 0;
                for (var i = definition.FromIndex; i <= definition.ToIndex; i++)
                {
                    // Each band adds the power of the adaptation spectrum minus the result rounded
                    // to 0.1 dB; the loop covers only the definition's index range.
                    sum += Pow10Div10(definition.Spectrum[i] - Round(Result[group2][i], 1));
                }

                // Example: a rating of 50 and a 10·lg sum of -52.3 give round(-50 + 52.3) = 2.
                RatingCorrections[group2][definition.Id] = new StringValue(definition.Text, definition.Subscript,
                    Round(-Rating[group2] - TenLog10(sum, 1), 0));
            }
        }
        GetCalculationsFromPartition();
        Timestamps[2] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Returns the group under which the rating must be stored, and can rewrite Result and Rating
    /// on the way.
    /// </summary>
    private Group IfFlankingChangeGroupAndCorrectResult(Group group)
    {
        if (StandardFamily != StandardFamily.Iso10140 || _standardPart != StandardPart.Airborne)
            return group;
        if (group != Group.R && group != Group.DnCommae)
            return group;
        // The flanking-limited (measured, not flanking-corrected) group of each arrangement. It is
        // the group MainViewModel.SpecialImportGetResult of the next project reads as that
        // project's reference: R' (with R) for the full-size opening, R'M (with R) for a
        // reduced-size building element and Dn,e,M (with Dn,e) for a technical element. The
        // reference groups R'max, R'F and Dn,e,F are those of the imported blocks only.
        var group2 = _testArrangement switch 
        {
            TestArrangement.FullSizeTestOpening => Group.RPrime,
            TestArrangement.ReducedSizeBuildingElement => Group.RPrimeM,
            _ => Group.DnCommaeCommaM,
        };  
        // Without a reference nothing can be corrected, so the measured values are reported under
        // the flanking-limited group and the original group's entries are removed.
        if (Reference is null)
        {
            Result[group2] = Result[group];
            Result.Remove(group);
            Rating.Remove(group);
            return group2;
        }

        switch (_testArrangement)
        {
            case TestArrangement.FullSizeTestOpening:
            {
                // A full-size opening keeps its group only when the reference R'max exceeds the
                // result by at least FlankingBigArea in every band; otherwise it is reported as the
                // flanking-limited R'.
                if (Difference(Reference, Result[group]).All(x => x >= FlankingBigArea))
                {
                    // The result stays under its original group; no before-flanking snapshot is
                    // made, so the flanking tree holds only this result and the reference.
                    ResultAfterFlankingCorrection = new Calculation(CalculationType.AfterFlanking, new Block(group), Result[group], Mapping, "", 45);
                    return group;
                }

                // Removing the original key keeps Calculate from rating the same spectrum twice.
                Result[group2] = Result[group];
                Result.Remove(group);
                Rating.Remove(group);
                ResultAfterFlankingCorrection = new Calculation(CalculationType.AfterFlanking, new Block(group2),
                    Result[group2], Mapping, "", 45);
                return group2;
            }
            case TestArrangement.ReducedSizeBuildingElement:
            case TestArrangement.ReducedSizeTechnicalElement:
            {
                // The uncorrected spectrum is recorded under the flanking-limited group before the
                // correction replaces Result[group].
                ResultBeforeFlankingCorrection = new Calculation(CalculationType.BeforeFlanking, new Block(group2),
                    Result[group], Mapping, "", 45);

                Result[group] = FlankingCorrection(Result[group], Reference);
                ResultAfterFlankingCorrection = new Calculation(CalculationType.AfterFlanking, new Block(group), Result[group], Mapping, "", 45);
                return group;
            }
        }

        // Any arrangement other than the three handled above ends here with an exception.
        throw new ArgumentOutOfRangeException(nameof(TestArrangement));
    }

    /// <summary>
    /// GetFlankingCalculations comes last and depends on the flanking fields set during Calculate's
    /// loop.
    /// </summary>
    private void GetCalculationsFromPartition()
    {
        GetL1Calculations();
        GetL2Calculations();
        GetB2Calculations();
        GetT2Calculations();
        GetFlankingCalculations();
    }

    protected Calculation GetL1Calculations()
    {
        // Disabled L1 measurements are listed as children for display, although AvgL1 is built
        // only from enabled ones.
        var children = new List<Measurement>();
        foreach (var pos in Positions)
            children.AddRange(EvenDisabledMeasurements(Group.L1, pos));
        if (!children.Any())
            return null;
        
        var calc = new Calculation(CalculationType.Average, new Block(Group.L1), AvgL1, Mapping, "", 45);
        Calculations.Add(calc);
        calc.Children.AddRange(children);
        return calc;
    }
    
    protected void GetFlankingCalculations()
    {
        // Only an ISO 10140 flanking case with a reference sets this field, so every other
        // calculation adds no flanking tree.
        if (ResultAfterFlankingCorrection is null)
            return;
        if (ResultBeforeFlankingCorrection is not null)
            ResultAfterFlankingCorrection.Children.Add(ResultBeforeFlankingCorrection);
        ResultAfterFlankingCorrection.Children.Add(new Calculation(CalculationType.Reference, ReferenceBlock,
            Reference, Mapping, "", 45));
        Calculations.Add(ResultAfterFlankingCorrection);
    }

    protected override void CheckIfEnoughData()
    {
        // Without any measurements the partition is invalid without reporting a missing block.
        if (Measurements.Count == 0)
        {
            IsValid = false;
            return;
        }
        // L1 is checked before the base checks, and a missing L1 stops the remaining checks.
        if (L1.Count == 0)
        {
            AddMissingBlock(new Block(Group.L1));
            IsValid = false;
            return;
        }
        base.CheckIfEnoughData();
    }

    protected override double[] ResultFunction(double[] d, Group r)
    {
        // Normalised, standardised and apparent quantities all start from the same level
        // difference d and differ only in the correction applied here.
        switch (r)
        {
            case Group.DnT:
            case Group.DlsComma2mCommanT:
                return Dnt(d, AvgT2, ReferenceReverberationTimeDefault);
            case Group.Dn:
            case Group.DlsComma2mComman:
            case Group.DnCommae:
                return Dn(d, Eas, ReferenceArea);
            case Group.RPrime:
            case Group.R:
                return RPrime(d, Eas, AreaOfCommonPartition);
            case Group.RPrime45Degree:
                return RPrime45Degree(d, Eas, AreaOfCommonPartition);
            case Group.D:
            case Group.DlsComma2m:
                return D(d);
            default:
                throw new ArgumentException(nameof(Group));
        }
    }
}
