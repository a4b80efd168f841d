using TordeZo.BuildingAcoustics.Core;
using Xunit;

namespace TordeZo.BuildingAcoustics.Core.Tests;

/// <summary>
/// Every family × part × source × arrangement × method × setting the library accepts, driven
/// through the desktop program's project model (MainViewModel.New + measurements + Calculate).
/// </summary>
public class StandardsCalculateTests
{
    internal record Combination(StandardFamily Family, StandardPart Part, SoundSource Source, TestArrangement Arrangement,
        MeasurementMethod Method, AstmMethod Astm, Din4109Method Din, bool SmallRooms, bool Uncertainty)
    {
        public override string ToString() =>
            $"{Family}/{Part}/{Source}/{Arrangement}/{Method}/{Astm}/{Din}/small={SmallRooms}/u={Uncertainty}";
    }

    /// <summary>
    /// The combinations Standards and PartitionFactory both accept; the per-standard switches
    /// (arrangement, method, ASTM and DIN methods) only where the standard reads them.
    /// </summary>
    internal static IEnumerable<Combination> All()
    {
        foreach (var family in Enum.GetValues<StandardFamily>())
        foreach (var part in Enum.GetValues<StandardPart>())
        {
            if (!Accepted(family, part))
                continue;
            var sources = family.SupportsRubberBall(part) ? new[] { SoundSource.TappingMachine, SoundSource.RubberBall } : new[] { SoundSource.TappingMachine };
            var arrangements = family == StandardFamily.Iso10140 && part == StandardPart.Airborne ? Enum.GetValues<TestArrangement>() : new[] { TestArrangement.FullSizeTestOpening };
            var methods = family.SupportsMeasurementMethod(part) ? Enum.GetValues<MeasurementMethod>() : new[] { MeasurementMethod.ElementLoudspeaker };
            var astm = family == StandardFamily.Astm && part == StandardPart.Facade ? Enum.GetValues<AstmMethod>() : new[] { AstmMethod.CalibratedSource };
            var din = family == StandardFamily.Din4109 && part == StandardPart.Airborne ? Enum.GetValues<Din4109Method>() : new[] { Din4109Method.MeasurementsInRoom };
            foreach (var source in sources)
            foreach (var arrangement in arrangements)
            foreach (var method in methods)
            foreach (var a in astm)
            foreach (var d in din)
            foreach (var small in new[] { false, true })
            foreach (var uncertainty in new[] { false, true })
                yield return new Combination(family, part, source, arrangement, method, a, d, small, uncertainty);
        }
    }

    private static bool Accepted(StandardFamily family, StandardPart part)
    {
        try
        {
            Standards.GetStandard(family, part, true);
            PartitionFactory.CreatePartition(family, part, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker,
                new List<Measurement>(), new ProjectSettings { Mapping = Mapping.CreateDefault(), ResultEnabledList = new List<ResultEnabled>() }, 50, 50, 10, 45);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    internal static double[] Spectrum(Func<int, double> f) => Enumerable.Range(0, 21).Select(f).ToArray();

    /// <summary>
    /// A new project for the combination with complete measurements: L1/L2 per position, B2, T2,
    /// C1/C2/BC2 in small rooms where corners are supported, and the reference the standard reads.
    /// </summary>
    internal static MainViewModel Project(Combination c, bool withT2 = true)
    {
        var mvm = new MainViewModel();
        var settings = new ProjectSettings
        {
            Mapping = Mapping.CreateDefault(),
            Positions = 2,
            Uncertainty = c.Uncertainty,
            AstmMethod = c.Astm,
            Din4109Method = c.Din,
            T0 = 0.8,
            Tmfmax = 0.6,
            Crp = 3,
            Clp = 2,
        };
        mvm.New(c.Family, c.Part, c.Source, c.Arrangement, c.Method, settings);
        mvm.SourceRoomVolume = c.SmallRooms ? 20 : 60;
        mvm.ReceivingRoomVolume = c.SmallRooms ? 20 : 60;

        var corner = c.Family.SupportsCorner(c.Part, mvm.SoundSource, mvm.MeasurementMethod);
        var rubberBall = mvm.SoundSource == SoundSource.RubberBall;
        void Add(Group group, int position, double[] data) =>
            mvm.Measurements.Add(new Measurement($"{group}-{position}", mvm.Settings.Mapping, new Block(group, position), data, "A1"));

        var l2 = c.Part == StandardPart.Impact
            ? Spectrum(i => (rubberBall ? 80 : 70) - 0.5 * i)
            : Spectrum(i => 70 - 1.5 * i);
        for (var pos = 1; pos <= mvm.Settings.Positions; pos++)
        {
            if (c.Part != StandardPart.Impact)
                Add(Group.L1, pos, Spectrum(i => 100 + (pos - 1) * 0.5));
            Add(Group.L2, pos, Spectrum(i => l2[i] + (pos - 1) * 0.4));
            for (var k = 0; k < 4 && corner && c.SmallRooms; k++)
            {
                if (c.Part != StandardPart.Impact)
                    Add(Group.C1, pos, Spectrum(i => 102 + k));
                Add(Group.C2, pos, Spectrum(i => l2[i] + 2 + k));
            }
        }
        if (corner && c.SmallRooms)
            Add(Group.BC2, 0, Spectrum(_ => 15));
        Add(Group.B2, 0, Spectrum(_ => 15));
        if (withT2)
            Add(Group.T2, 0, Spectrum(i => 0.9 - 0.01 * i));
        if (c.Family == StandardFamily.Din4109 && c.Part == StandardPart.Impact)
            Add(Group.L1, 0, Spectrum(_ => 100));

        // The reference (or airborne difference) the standard reads, as the special import stores it.
        if (!string.IsNullOrEmpty(mvm.SpecialImportMenuHeader))
            mvm.AddSpecialImportMeasurement(Spectrum(i => c.Part == StandardPart.Impact ? (rubberBall ? 85 : 80) : 60 + i), "R1");

        mvm.Calculate();
        return mvm;
    }

    internal static bool HasSecondRating(StandardFamily family, Group group) => family switch
    {
        StandardFamily.Sia181 => group is Group.DnT or Group.LPrimenT or Group.DlsComma2mCommanT,
        StandardFamily.Sia181_2020 => group is Group.DnT or Group.LPrimenT or Group.DlsComma2mCommanT or Group.D45DegreeCommanT,
        StandardFamily.Nen5077 => group is Group.DnT or Group.LPrimenT or Group.G,
        _ => group == Group.DeltaL,
    };

    [Fact]
    public void EveryCombinationCalculatesARatingForEachEnabledResult()
    {
        var failures = new List<string>();
        var count = 0;
        foreach (var c in All())
        {
            count++;
            try
            {
                var mvm = Project(c);
                var enabled = mvm.Settings.ResultEnabledList.Where(x => x.IsEnabled).Select(x => x.Group).ToList();
                var expected = Groups.GetResults(c.Family, c.Part, mvm.SoundSource, c.Arrangement, mvm.MeasurementMethod);
                if (!enabled.SequenceEqual(expected))
                    failures.Add($"{c}: enabled {string.Join(",", enabled)}");
                if (mvm.Results.Count != enabled.Count)
                    failures.Add($"{c}: {mvm.Results.Count} results for {enabled.Count} groups; {mvm.Message}");
                // DeltaLr gets a spectrum result only and never a single-number rating.
                var rated = enabled.Where(g => g != Group.DeltaLr).ToList();
                if (mvm.RatingValues.Count != rated.Count || mvm.RatingValues.Any(r => double.IsNaN(r.Value)))
                    failures.Add($"{c}: ratings {string.Join(", ", mvm.RatingValues.Select(r => $"{r.Group}={r.Value}"))}; {mvm.Message}");
                if (string.IsNullOrEmpty(mvm.RatingValuesString) || mvm.RatingValuesString.Contains("---"))
                    failures.Add($"{c}: RatingValuesString '{mvm.RatingValuesString}'");
                foreach (var result in mvm.Results.ToList())
                {
                    mvm.ResultsSelection = result;
                    var group = result.Block.Group;
                    if (string.IsNullOrEmpty(mvm.RatingValue) != (group == Group.DeltaLr))
                        failures.Add($"{c}: RatingValue '{mvm.RatingValue}' for {group}");
                    if (mvm.DataTable.Count != mvm.MaxFrequencyIndex)
                        failures.Add($"{c}: DataTable {mvm.DataTable.Count} rows for {group}");
                    var correctionsExpected = c.Family != StandardFamily.Astm && mvm.ImportLevel != ImportLevel.Max;
                    if (correctionsExpected && mvm.RatingCorrections.Count == 0)
                        failures.Add($"{c}: no RatingCorrections for {group}");
                    if (HasSecondRating(c.Family, group) != !string.IsNullOrEmpty(mvm.SecondRatingValue))
                        failures.Add($"{c}: SecondRatingValue '{mvm.SecondRatingValue}' for {group}");
                    if (mvm.RatingCorrections.Any(x => double.IsNaN(x.Value)))
                        failures.Add($"{c}: NaN rating correction for {group}");
                    var names = new[] { result.BlockNameWithSubscript, Groups.ResultsTitles[group], mvm.RatingValue ?? "" };
                    if (names.Any(n => n.Contains("Comma") || n.Contains("Delta") || n.Contains("Prime")))
                        failures.Add($"{c}: raw group name in '{string.Join("', '", names)}'");
                }
                foreach (var r in mvm.Settings.ResultEnabledList.Concat(mvm.RatingValues.Select(v => new ResultEnabled(v.Group, true))))
                    if (r.ResultNameWithSubscript.Contains("Comma") || r.ResultNameWithSubscript.Contains("Delta"))
                        failures.Add($"{c}: raw result name {r.ResultNameWithSubscript}");

                // A block left out is named in Message.
                var withoutT2 = Project(c, withT2: false);
                if (!withoutT2.Message.Contains(new Block(Group.T2).GetName(withoutT2.Settings.Mapping)))
                    failures.Add($"{c}: without T2 the message is '{withoutT2.Message}'");
            }
            catch (Exception e)
            {
                failures.Add($"{c}: {e.GetType().Name} {e.Message} {e.StackTrace?.Split('\n').FirstOrDefault()}");
            }
        }

        Assert.True(count > 300, $"only {count} combinations");
        Assert.True(failures.Count == 0, $"{failures.Count} failures:\n" + string.Join("\n", failures.Take(80)));
    }

    [Theory]
    // Each list is what ApplicationSettings keeps per standard and DataModel.Deserialize migrates to.
    [InlineData(StandardFamily.Iso16283, StandardPart.Airborne, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "D,DnT,Dn,RPrime")]
    [InlineData(StandardFamily.Iso16283, StandardPart.Facade, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "D,RPrime45Degree")]
    [InlineData(StandardFamily.Sia181_2020, StandardPart.Facade, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "D,D45DegreeCommanT,RPrime45Degree")]
    [InlineData(StandardFamily.Sia181_2020, StandardPart.Facade, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementRoadTraffic, "D,RPrime45Degree")]
    [InlineData(StandardFamily.Iso140, StandardPart.Facade, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.GlobalRoadTraffic, "DlsComma2m,DlsComma2mComman,DlsComma2mCommanT")]
    [InlineData(StandardFamily.Din4109, StandardPart.Facade, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.GlobalLoudspeaker, "DlsComma2m,DlsComma2mComman,DlsComma2mCommanT,RPrime45Degree")]
    [InlineData(StandardFamily.Gbt19889_2020, StandardPart.Facade, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "DlsComma2m,DlsComma2mComman,DlsComma2mCommanT")]
    [InlineData(StandardFamily.Nen5077, StandardPart.Facade, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "G")]
    [InlineData(StandardFamily.Astm, StandardPart.Facade, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "OINR,AOITL")]
    [InlineData(StandardFamily.Iso10140, StandardPart.Airborne, SoundSource.TappingMachine, TestArrangement.ReducedSizeBuildingElement, MeasurementMethod.ElementLoudspeaker, "R")]
    [InlineData(StandardFamily.Iso10140, StandardPart.Airborne, SoundSource.TappingMachine, TestArrangement.ReducedSizeTechnicalElement, MeasurementMethod.ElementLoudspeaker, "DnCommae")]
    [InlineData(StandardFamily.Iso10140, StandardPart.Impact, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "Ln,DeltaL")]
    [InlineData(StandardFamily.Iso10140, StandardPart.Impact, SoundSource.RubberBall, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "LiCommaFmax,LiCommaFmaxCommaVCommaT,DeltaLr")]
    [InlineData(StandardFamily.Gbt19889_2020, StandardPart.Impact, SoundSource.RubberBall, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "LPrimeiCommaFmax,LPrimeiCommaFmaxCommaVCommaT")]
    [InlineData(StandardFamily.Iso140, StandardPart.Impact, SoundSource.RubberBall, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "LPrimenT,LPrimen")]
    [InlineData(StandardFamily.BB93, StandardPart.Impact, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker, "LPrimenT")]
    public void ResultListsPerStandard(StandardFamily family, StandardPart part, SoundSource source, TestArrangement arrangement, MeasurementMethod method, string expected)
    {
        Assert.Equal(expected, string.Join(",", Groups.GetResults(family, part, source, arrangement, method)));
    }

    // ---- the reference chains: a project's result imported as the next project's reference ----

    /// <summary>
    /// One-position project with receiving room V = 31.25 m³, T = 0.5 s (A = 0.16·V/T = 10 m²) and
    /// S = 10 m², so that R = Dn,e = D and Ln = L'nT = L2 band by band.
    /// </summary>
    internal static MainViewModel Lab(StandardFamily family, StandardPart part, double l2, SoundSource source = SoundSource.TappingMachine,
        TestArrangement arrangement = TestArrangement.FullSizeTestOpening, double? l1 = 100, double? b2 = null)
    {
        var mvm = new MainViewModel();
        mvm.New(family, part, source, arrangement, MeasurementMethod.ElementLoudspeaker,
            new ProjectSettings { Mapping = Mapping.CreateDefault(), Positions = 1 });
        mvm.ReceivingRoomVolume = 31.25;
        mvm.AreaOfCommonPartition = 10;
        void Add(Group group, int position, double value) =>
            mvm.Measurements.Add(new Measurement($"{group}", mvm.Settings.Mapping, new Block(group, position), Spectrum(_ => value), "A1"));
        if (l1 != null)
            Add(Group.L1, part == StandardPart.Impact ? 0 : 1, l1.Value);
        Add(Group.L2, 1, l2);
        if (b2 != null)
            Add(Group.B2, 0, b2.Value);
        Add(Group.T2, 0, 0.5);
        mvm.Calculate();
        return mvm;
    }

    private static void Import(MainViewModel from, MainViewModel to)
    {
        Assert.True(to.SpecialImportProjectIsCompatible(from));
        var result = to.SpecialImportGetResult(from);
        Assert.NotNull(result);
        to.AddSpecialImportMeasurement(result.Data, "REF");
    }

    private static double Rating(MainViewModel mvm, Group group) => mvm.RatingValues.Single(r => r.Group == group).Value;

    [Theory]
    // Without a reference each arrangement stores its measured, flanking-limited result under the
    // group the next project reads: R' / R'M / Dn,e,M. The reference project (D = 70 dB) then limits
    // a measurement of D = 50 dB (20 dB below, ≥ 15 and ≥ 10: kept) or D = 60 dB (10 dB below):
    // full size: not ≥ 15 dB below in every band, so it is reported as R' (flat 60 → R'w = 60);
    // reduced building element: 6 ≤ 10 < 15, so R = −10·lg(10^−6 − 10^−7) = 60.46 dB; rated flat
    //   60.46: at 61 the deficiencies 0.5+1.5+2.5+3.5+4.5·5 = 30.5 ≤ 32, at 62 they are 40: Rw = 61;
    // technical element: the limit is 10 dB, so 10 dB below is kept: Dn,e = 60, Dn,e,w = 60.
    [InlineData(TestArrangement.FullSizeTestOpening, Group.RPrime, 50, Group.R, 50.0, 50)]
    [InlineData(TestArrangement.FullSizeTestOpening, Group.RPrime, 60, Group.RPrime, 60.0, 60)]
    [InlineData(TestArrangement.ReducedSizeBuildingElement, Group.RPrimeM, 50, Group.R, 50.0, 50)]
    [InlineData(TestArrangement.ReducedSizeBuildingElement, Group.RPrimeM, 60, Group.R, 60.46, 61)]
    [InlineData(TestArrangement.ReducedSizeTechnicalElement, Group.DnCommaeCommaM, 60, Group.DnCommae, 60.0, 60)]
    public void Iso10140AirborneReferenceChainAppliesTheFlankingRule(TestArrangement arrangement, Group limitedGroup,
        double difference, Group group, double band, double rating)
    {
        var reference = Lab(StandardFamily.Iso10140, StandardPart.Airborne, 100 - 70, arrangement: arrangement);
        Assert.Equal(new[] { limitedGroup }, reference.Results.Select(r => r.Block.Group));
        Assert.Equal(70, Rating(reference, limitedGroup));

        var element = Lab(StandardFamily.Iso10140, StandardPart.Airborne, 100 - difference, arrangement: arrangement);
        Import(reference, element);

        var result = Assert.Single(element.Results);
        Assert.Equal(group, result.Block.Group);
        Assert.Equal(band, result.Data[10], 2);
        Assert.Equal(rating, Rating(element, group));
    }

    [Fact]
    public void Iso10140TappingChainRatesTheImprovementOnTheReferenceFloor()
    {
        // Bare floor Ln = 70 dB; with covering 50 dB, so ΔL = 20 dB in every band. ISO 717-2:
        // Ln,r = Ln,r,0 − ΔL is the reference floor (rated 78 dB: shifted +18 its deficiencies are
        // 3+6+9+12 = 30 ≤ 32, at +17 they are 35) lowered by 20, rated 58: ΔLw = 78 − 58 = 20 dB.
        // CI,Δ = −11 − CI,r with CI,r = round(82.25 − 20) − 15 − 58 = −11, so ΔLlin = ΔLw + 0 = 20.
        var bare = Lab(StandardFamily.Iso10140, StandardPart.Impact, 70, l1: null);
        Assert.Equal(76, Rating(bare, Group.Ln)); // flat X rates X + 6 (see PartitionRuleTests)

        var covered = Lab(StandardFamily.Iso10140, StandardPart.Impact, 50, l1: null);
        Assert.Contains(Properties.Resources.Warning_MissingRefL, covered.Message);
        Import(bare, covered);

        Assert.Equal(20, Rating(covered, Group.DeltaL));
        covered.ResultsSelection = covered.Results.Single(r => r.Block.Group == Group.DeltaL);
        Assert.Equal("ΔL_{lin} = 20 dB", covered.SecondRatingValue);
        Assert.Equal(70, covered.ReferenceLevel.Data[10]);
    }

    [Fact]
    public void Iso10140RubberBallChainShowsTheReductionSpectrumWithoutARating()
    {
        // Li,Fmax of 80 dB without and 70 dB with the covering: ΔLr = 10 dB in each band from
        // 50 Hz to 630 Hz. DeltaLr gets a spectrum result only and never a single-number rating.
        var bare = Lab(StandardFamily.Iso10140, StandardPart.Impact, 80, SoundSource.RubberBall, l1: null);
        var covered = Lab(StandardFamily.Iso10140, StandardPart.Impact, 70, SoundSource.RubberBall, l1: null);
        Import(bare, covered);

        var reduction = covered.Results.Single(r => r.Block.Group == Group.DeltaLr);
        Assert.Equal(10, reduction.Data[0], 6);
        Assert.Equal(10, reduction.Data[11], 6);
        Assert.DoesNotContain(covered.RatingValues, r => r.Group == Group.DeltaLr);
        Assert.DoesNotContain("Δ", covered.RatingValuesString);
        covered.ResultsSelection = reduction;
        Assert.Null(covered.RatingValue);
    }

    [Fact]
    public void Din4109ImpactChainAddsTheAirborneLeakToTheBackground()
    {
        // The DIN 4109 airborne project gives D = 100 − 45 = 55 dB. In the impact project the
        // source-room level L1 = 100 dB leaks through as 100 − 55 = 45 dB, so the background is
        // 10·lg(10^2 + 10^4.5) = 45.0 dB and L2 = 50 dB is only 5.0 dB above it (≤ 6): the band
        // takes 50 − 1.3 = 48.7 dB. T = 0.5 s gives L'nT = 48.7: at 55 the deficiencies
        // (t = −6.3) are 2.7+5.7+8.7+11.7 = 28.8 ≤ 32, at 54 they are 33.5, so L'nT,w = 55
        // (56 with the plain background of 20 dB).
        var airborne = Lab(StandardFamily.Din4109, StandardPart.Airborne, 45);
        var impact = Lab(StandardFamily.Din4109, StandardPart.Impact, 50, l1: 100, b2: 20);
        Assert.Contains(Blocks.AirborneDifference.GetName(impact.Settings.Mapping), impact.Message);
        Assert.Empty(impact.Results);

        Import(airborne, impact);

        Assert.Equal(48.7, impact.Results.Single(r => r.Block.Group == Group.LPrimenT).Data[10], 6);
        Assert.Equal(55, Rating(impact, Group.LPrimenT));
    }
}
