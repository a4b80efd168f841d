using TordeZo.BuildingAcoustics.Core.Properties;
using Xunit;

namespace TordeZo.BuildingAcoustics.Core.Tests;

/// <summary>
/// One hand-worked rating per partition class and per family branch that changes the result, and
/// the branches the calculations rest on. Unless a row says otherwise: one position, L1 = 100 dB,
/// V = 31.25 m³ and T = 0.5 s, so A = 0.16·V/T = 10 m², and S = 10 m².
///
/// ISO 717-1 with a flat spectrum X: at the shift X − 52 the deficiencies of the reference curve
/// are 1+2+3+4·5 = 26 ≤ 32 dB and one dB more gives 35, so a flat X rates X; between whole values
/// the rounding of each deficiency to 0.1 dB decides (worked per row).
/// ISO 717-2 with a flat L: with t = L − rating the curve offsets {2·6, 1, 0, −1, −2, −3, −6, −9,
/// −12, −15, −18} give deficiencies of 35 at t = −5 and 30 at t = −6, so a flat L rates L + 6.
/// </summary>
public class PartitionRuleTests
{
    internal static double[] Flat(double value) => StandardsCalculateTests.Spectrum(_ => value);

    private static double[] Except(double value, int band, double other) => StandardsCalculateTests.Spectrum(i => i == band ? other : value);

    internal static Partition Calc(StandardFamily family, StandardPart part, IEnumerable<(Group Group, int Position, double[] Data)> measurements,
        SoundSource source = SoundSource.TappingMachine, MeasurementMethod method = MeasurementMethod.ElementLoudspeaker,
        double volume = 31.25, double area = 10, int positions = 1, Action<ProjectSettings> set = null)
    {
        var settings = new ProjectSettings
        {
            Mapping = Mapping.CreateDefault(),
            Positions = positions,
            Tmfmax = 0.8,
            T0 = 0.8,
            ResultEnabledList = ResultEnabled.CreateDefault(family, part, source, TestArrangement.FullSizeTestOpening, method),
        };
        set?.Invoke(settings);
        var list = measurements.Select(m => new Measurement($"{m.Group}", settings.Mapping, new Block(m.Group, m.Position), m.Data, "A1")).ToList();
        var partition = PartitionFactory.CreatePartition(family, part, source, TestArrangement.FullSizeTestOpening, method, list, settings, volume, volume, area, 45);
        partition.Calculate();
        return partition;
    }

    [Theory]
    // ISO 16283-2: L'nT = 50 − 10·lg(0.5/0.5) = 50 → 56.
    [InlineData(StandardFamily.Iso16283, Group.LPrimenT, 0.5, 56)]
    // ISO 140-7: A = 0.16·31.25/1.0 = 5 m², L'n = 50 + 10·lg(5/10) = 46.99; at 53 (t = −6.01) the
    // deficiencies are 3.0+6.0+9.0+12.0 = 30, at 52 they are 1+4+7+10+13 = 35 → 53.
    [InlineData(StandardFamily.Iso140, Group.LPrimen, 1.0, 53)]
    // BB93 standardises to Tmf = 0.8 s: L'nT = 50 − 10·lg(1.6/0.8) = 46.99 → 53.
    [InlineData(StandardFamily.BB93, Group.LPrimenT, 1.6, 53)]
    // NEN 5077 standardises to T0 = 0.8 s: L'nT = 50 − 10·lg(3.2/0.8) = 43.98; at 50 (t = −6.02):
    // 3.0+6.0+9.0+12.0 = 30, at 49: 35 → 50.
    [InlineData(StandardFamily.Nen5077, Group.LPrimenT, 3.2, 50)]
    public void TappingMachinePartitionsRateTheirFamilyResult(StandardFamily family, Group group, double t, double rating)
    {
        var partition = Calc(family, StandardPart.Impact, [(Group.L2, 1, Flat(50)), (Group.T2, 0, Flat(t))]);

        Assert.Equal(rating, partition.Rating[group]);
    }

    [Fact]
    public void RubberBallRatesTheAWeightedMaximumFrom50To630Hz()
    {
        // ISO 16283-2: LiA,Fmax = 10·lg Σ 10^((Li,Fmax,k + Ak)/10) over 50–630 Hz. Flat 70 dB with
        // Ak = −30.2, −26.2, −22.5, −19.1, −16.1, −13.4, −10.9, −8.6, −6.6, −4.8, −3.2, −1.9:
        // 70 + 10·lg Σ 10^(Ak/10) = 70 + 2.98 = 72.98 dB. Bands above 630 Hz are blanked.
        var partition = Calc(StandardFamily.Iso16283, StandardPart.Impact, [(Group.L2, 1, Flat(70)), (Group.T2, 0, Flat(0.5))], SoundSource.RubberBall);

        Assert.Equal(72.98, partition.Rating[Group.LPrimeiCommaFmax], 2);
        Assert.True(double.IsNaN(partition.Result[Group.LPrimeiCommaFmax][12]));
    }

    [Theory]
    // ISO 140-4: R' = D + 10·lg(S/A) = 50 + 10·lg(20/10) = 53.01 → 53 (each deficiency 0.99 → 1.0).
    [InlineData(StandardFamily.Iso140, StandardPart.Airborne, MeasurementMethod.ElementLoudspeaker, Din4109Method.MeasurementsInRoom, Group.RPrime, 20, 50, 53)]
    // Approved Document E averages the positions arithmetically: D = (50 + 40)/2 = 45, DnT = 45 → 45
    // (energetically it would be 42.6).
    [InlineData(StandardFamily.DocE, StandardPart.Airborne, MeasurementMethod.ElementLoudspeaker, Din4109Method.MeasurementsInRoom, Group.DnT, 10, 60, 45)]
    // ISO 140-5 facade (DocE partition): R'45° = D + 10·lg(S/A) − 1.5 = 48.5; at 49 the deficiencies
    // are 0.5+1.5+2.5+3.5+4.5·5 = 30.5, at 50 they are 40 → 49;
    [InlineData(StandardFamily.Iso140, StandardPart.Facade, MeasurementMethod.ElementLoudspeaker, Din4109Method.MeasurementsInRoom, Group.RPrime45Degree, 10, 50, 49)]
    // a traffic element method takes a further 1.5 dB: 47 → 47, in ISO 140 and in ISO 16283.
    [InlineData(StandardFamily.Iso140, StandardPart.Facade, MeasurementMethod.ElementRoadTraffic, Din4109Method.MeasurementsInRoom, Group.RPrime45Degree, 10, 50, 47)]
    [InlineData(StandardFamily.Iso16283, StandardPart.Facade, MeasurementMethod.ElementRoadTraffic, Din4109Method.MeasurementsInRoom, Group.RPrime45Degree, 10, 50, 47)]
    // DIN 4109 global loudspeaker: R'45° = D + 10·lg(S·cos 45°/A) + 3 = 48.49 (averaged to 48.5) + 3
    // = 51.5; at 52: 0.5+1.5+2.5+3.5+4.5·5 = 30.5 → 52.
    [InlineData(StandardFamily.Din4109, StandardPart.Facade, MeasurementMethod.GlobalLoudspeaker, Din4109Method.MeasurementsInRoom, Group.RPrime45Degree, 10, 50, 52)]
    // SIA 181:2020 element loudspeaker: D45°,nT = D + 10·lg(T/0.5) − 1.5 = 48.5 → 49.
    [InlineData(StandardFamily.Sia181_2020, StandardPart.Facade, MeasurementMethod.ElementLoudspeaker, Din4109Method.MeasurementsInRoom, Group.D45DegreeCommanT, 10, 50, 49)]
    // DIN 4109 boundary scan takes 3 dB off: D = 47 → 47.
    [InlineData(StandardFamily.Din4109, StandardPart.Airborne, MeasurementMethod.ElementLoudspeaker, Din4109Method.BoundaryScan, Group.D, 10, 50, 47)]
    public void AirbornePartitionsRateTheirFamilyResult(StandardFamily family, StandardPart part, MeasurementMethod method, Din4109Method din,
        Group group, double area, double secondL2, double rating)
    {
        var partition = Calc(family, part,
            [(Group.L1, 1, Flat(100)), (Group.L1, 2, Flat(100)), (Group.L2, 1, Flat(50)), (Group.L2, 2, Flat(secondL2)), (Group.T2, 0, Flat(0.5))],
            method: method, area: area, positions: 2, set: s => s.Din4109Method = din);

        Assert.Equal(rating, partition.Rating[group]);
    }

    [Theory]
    // ASTM E413 (NIC from NR = D): the contour (−16 … +4 around 500 Hz, 125–4000 Hz) may lie 32 dB in
    // total and 8 dB in any band above D. D = 60 dB with a dip to 45 dB at 1000 Hz (contour +3):
    // the 8 dB rule gives NIC + 3 − 45 ≤ 8, NIC ≤ 50, where the total is 8 → 50.
    [InlineData(StandardPart.Airborne, AstmMethod.CalibratedSource, Group.NR, 50)]
    // ASTM E989 (ISR from ISPL = L2 = 60 dB flat) against the contour +2 … −18 (100–3150 Hz): the
    // 8 dB rule at 3150 Hz needs its 500 Hz value ≥ 60 + 18 − 8 = 70, the total there is 2+5+8 = 15
    // → ISR = 110 − 70 = 40.
    [InlineData(StandardPart.Impact, AstmMethod.CalibratedSource, Group.ISPL, 40)]
    // ASTM E1332 (OITC from OINR = D): D = 30 dB but 10 dB at 4000 Hz; the A-weighted source spectrum
    // 80–3150 Hz sums to 99.99 dB and 4000 Hz adds 84 + 1.0 dB: 100.13 − 10·lg(10^((99.99 − 30)/10)
    // + 10^((85 − 10)/10)) = 100.13 − 76.19 = 23.94 → 24. E966's nearby-average and flush methods take
    // 2 and 5 dB off D: 22 and 19.
    [InlineData(StandardPart.Facade, AstmMethod.CalibratedSource, Group.OINR, 24)]
    [InlineData(StandardPart.Facade, AstmMethod.NearbyAverage, Group.OINR, 22)]
    [InlineData(StandardPart.Facade, AstmMethod.Flush, Group.OINR, 19)]
    public void AstmPartitionsRateByTheirContourRules(StandardPart part, AstmMethod method, Group group, double rating)
    {
        var l2 = part switch
        {
            StandardPart.Airborne => Except(40, 13, 55),
            StandardPart.Impact => Flat(60),
            _ => Except(70, 19, 90),
        };
        var partition = Calc(StandardFamily.Astm, part, [(Group.L1, 1, Flat(100)), (Group.L2, 1, l2), (Group.T2, 0, Flat(0.5))],
            set: s => s.AstmMethod = method);

        Assert.Equal(rating, partition.Rating[group]);
    }

    [Theory]
    // Airborne rows: L1 = 100 dB, L2 = 50 dB but 70 dB at 100 Hz, so D = 50 dB with 30 dB at 100 Hz:
    // X,w = 50 (the 100 Hz deficiency adds 1: 27 ≤ 32); over 100–3150 Hz Σ10^(C/10) grows from
    // 1.003 to 1.128 and Σ10^(Ctr/10) from 0.9965 to 1.9865 (1.0126 to 2.0026 from 50 Hz), so
    // C = −1, Ctr = −3 and Ctr,50-3150 = −3. Impact rows: L2 = 50 dB flat, L'nT,w = 56,
    // CI = round(50 + 10·lg 15) − 15 − 56 = −9. T0 = Tmf = 0.8 s, S = 40 m², Crp = 3, Clp = 2.
    // SIA 181: Di,tot = DnT,w + C − Cv(250 m³ → 2) = 50 − 1 − 2 = 47.
    [InlineData(StandardFamily.Sia181, StandardPart.Airborne, Group.DnT, 250, 0.5, "D_{nT,w}(C;C_{tr})", 50, "D_{i,tot} = 47 dB")]
    // SIA 181: L'tot = L'nT,w + max(CI, 0) + Cv = 56 + 0 + 2 = 58.
    [InlineData(StandardFamily.Sia181, StandardPart.Impact, Group.LPrimenT, 250, 0.5, "L'_{nT,w}(C_{I})", 56, "L'_{tot} = 58 dB")]
    // SIA 181:2020: Di,tot = 50 − 1 = 49 and Di50,tot = 50 + Ctr,50-3150 = 47.
    [InlineData(StandardFamily.Sia181_2020, StandardPart.Airborne, Group.DnT, 50, 0.5, "D_{nT,w}(C;C_{tr})", 50, " D_{i,tot} = 49 dB\nD_{i50,tot} = 47 dB")]
    // NEN 5077: DnT,A = 50 + C = 49; DnT,A,k = 49 − 10·lg(0.16·50/0.8/40) = 49 + 6.02 → 55.
    [InlineData(StandardFamily.Nen5077, StandardPart.Airborne, Group.DnT, 50, 0.8, "D_{nT,w}(C;C_{tr})", 50, " D_{nT,A} = 49 dB\nD_{nT,A,k} = 55 dB")]
    // NEN 5077: L'nT,A = 10·lg Σ(100–3150 Hz) − 15 = 50 + 12.04 − 15 = 47.04 → 47.
    [InlineData(StandardFamily.Nen5077, StandardPart.Impact, Group.LPrimenT, 50, 0.8, "L'_{nT,w}(C_{I})", 56, "L'_{nT,A} = 47 dB")]
    // NEN 5077 facade: G = DnT − Crp + Clp = 49 (29 at 100 Hz); GA = −10·lg Σ10^((Ctr − G)/10)
    // = 49 − 2.98 = 46.02 → 46; GA,k = 46 + 6.02 → 52.
    [InlineData(StandardFamily.Nen5077, StandardPart.Facade, Group.G, 50, 0.8, "G_{A}", 46, "G_{A,k} = 52 dB (C_{r,p} = 3, C_{l,p} = 2)")]
    // BB93: DnT,w(Tmf) with DnT = D + 10·lg(1.6/0.8) = 53.01 → 53, no second value.
    [InlineData(StandardFamily.BB93, StandardPart.Airborne, Group.DnT, 50, 1.6, "D_{nT,w(0.8s)}(C;C_{tr})", 53, null)]
    public void FamilyRatingValuesAndSecondRatingValues(StandardFamily family, StandardPart part, Group group, double volume, double t,
        string name, double rating, string second)
    {
        var mvm = new MainViewModel();
        mvm.New(family, part, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker,
            new ProjectSettings { Mapping = Mapping.CreateDefault(), Positions = 1, T0 = 0.8, Tmfmax = 0.8, Crp = 3, Clp = 2 });
        mvm.ReceivingRoomVolume = volume;
        void Add(Group g, int position, double[] data) => mvm.Measurements.Add(new Measurement($"{g}", mvm.Settings.Mapping, new Block(g, position), data, "A1"));
        if (part != StandardPart.Impact)
            Add(Group.L1, 1, Flat(100));
        Add(Group.L2, 1, part == StandardPart.Impact ? Flat(50) : Except(50, 3, 70));
        Add(Group.T2, 0, Flat(t));
        mvm.Calculate();
        mvm.ResultsSelection = mvm.Results.Single(r => r.Block.Group == group);

        Assert.StartsWith($"{name} = {rating} ", mvm.RatingValue);
        Assert.Equal(second, mvm.SecondRatingValue);
    }

    [Theory]
    // Receiving room of 20 m³ (< 24.5): the three lowest bands take the energetic mean of the corner
    // maximum once and the room average twice, 10·lg((10^5.6 + 2·10^5)/3) = 53.00 dB, and the mean of
    // their reverberation times (1.0 + 0.5 + 0.6)/3 = 0.7 s: L'nT = 53.00 − 10·lg(0.7/0.5) = 51.5 dB
    // in 50 and 63 Hz. In 60 m³ neither applies: 50 − 10·lg(1.0/0.5) = 47.0 and 50.0 dB.
    [InlineData(20, 51.5, 51.5)]
    [InlineData(60, 47.0, 50.0)]
    public void SmallRoomsTakeCornerAndLowFrequencyCorrections(double volume, double band50, double band63)
    {
        var corners = Enumerable.Range(0, 4).Select(_ => (Group.C2, 1, Flat(56)));
        var partition = Calc(StandardFamily.Iso16283, StandardPart.Impact,
            [(Group.L2, 1, Flat(50)), .. corners, (Group.T2, 0, StandardsCalculateTests.Spectrum(i => i switch { 0 => 1.0, 2 => 0.6, _ => 0.5 }))],
            volume: volume);

        Assert.Equal(band50, partition.Result[Group.LPrimenT][0]);
        Assert.Equal(band63, partition.Result[Group.LPrimenT][1]);
    }

    [Theory]
    // R' = 50 dB of a door against the imported reference R' of the wall: 5 dB margin (< 6) gives
    // 50 + 1.3 and a flag; 10 dB: −10·lg(10^−5 − 10^−6) = 50.46; 15 dB or more: kept.
    [InlineData(5, 51.3, true)]
    [InlineData(10, 50.46, false)]
    [InlineData(15, 50.0, false)]
    public void FlankingCorrectionFollowsTheReferenceMargin(double margin, double expected, bool flagged)
    {
        var partition = Calc(StandardFamily.Iso16283, StandardPart.Airborne,
            [(Group.L1, 1, Flat(100)), (Group.L2, 1, Flat(50)), (Group.T2, 0, Flat(0.5)), (Blocks.ReferenceRPrime.Group, 0, Flat(50 + margin))]);

        Assert.Equal(expected, partition.Result[Group.RPrime][10], 2);
        Assert.Equal(flagged, partition.FlankingFlags[10]);
        Assert.Equal(50.0, partition.Result[Group.D][10]);
    }

    [Theory]
    // ΔL keeps a NaN rating until a reference makes it computable; ΔLr never has a rating.
    [InlineData(SoundSource.TappingMachine, Group.DeltaL, true)]
    [InlineData(SoundSource.RubberBall, Group.DeltaLr, false)]
    public void MissingReferenceWarnsAndLeavesTheImprovementUnrated(SoundSource source, Group delta, bool hasRating)
    {
        var partition = Calc(StandardFamily.Iso10140, StandardPart.Impact, [(Group.L2, 1, Flat(60)), (Group.T2, 0, Flat(0.5))], source);

        Assert.Contains(Resources.Warning_MissingRefL, partition.GetMessage());
        Assert.False(partition.Result.ContainsKey(delta));
        Assert.Equal(hasRating, partition.Rating.ContainsKey(delta));
        Assert.True(!hasRating || double.IsNaN(partition.Rating[delta]));
        Assert.Equal(partition.Rating.Count - (hasRating ? 1 : 0), partition.Result.Count);
    }

    [Theory]
    // A zero reverberation time (here at 50 Hz) invalidates the project; a NaN band is skipped with a
    // warning, only that band is missing and the rating over 100–3150 Hz (flat 50 dB → 56) stands.
    [InlineData(0.0, false)]
    [InlineData(double.NaN, true)]
    public void ZeroOrNaNReverberationTimes(double value, bool rated)
    {
        var partition = Calc(StandardFamily.Iso16283, StandardPart.Impact, [(Group.L2, 1, Flat(50)), (Group.T2, 0, Except(0.5, 0, value))]);

        Assert.Contains(rated ? Resources.Warning_NaNValuesInRT60 : Resources.Warning_ZeroValuesInRT60, partition.GetMessage());
        Assert.Equal(rated, partition.Result.ContainsKey(Group.LPrimenT));
        if (rated)
        {
            Assert.True(double.IsNaN(partition.Result[Group.LPrimenT][0]));
            Assert.Equal(56, partition.Rating[Group.LPrimenT]);
        }
    }

    [Theory]
    // Flat D = 50 dB. Without uncertainty the curve moves in whole dB: Dw = 50 with C = Ctr = 0. With
    // it the curve moves in 0.1 dB: at −1.4 the deficiencies 0.6+1.6+2.6+3.6+4.6·5 = 31.4 ≤ 32, at −1.3
    // 32.3: Dw = 52 − 1.4 = 50.6, shown ± 0.9 dB, and without ± in receiving rooms under 24.5 m³.
    [InlineData(false, 50, "D_{w}(C;C_{tr}) = 50 (0; 0) dB")]
    [InlineData(true, 50, "D_{w} = 50.6 dB ± 0.9 dB")]
    [InlineData(true, 20, "D_{w} = 50.6 dB")]
    public void UncertaintyChangesTheRatingStepAndItsDisplay(bool uncertainty, double volume, string expected)
    {
        var mvm = new MainViewModel();
        mvm.New(StandardFamily.Iso16283, StandardPart.Airborne, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening,
            MeasurementMethod.ElementLoudspeaker, new ProjectSettings { Mapping = Mapping.CreateDefault(), Positions = 1, Uncertainty = uncertainty });
        mvm.ReceivingRoomVolume = volume;
        mvm.Measurements.Add(new Measurement("L1", mvm.Settings.Mapping, new Block(Group.L1, 1), Flat(100), "A1"));
        mvm.Measurements.Add(new Measurement("L2", mvm.Settings.Mapping, new Block(Group.L2, 1), Flat(50), "A1"));
        mvm.Measurements.Add(new Measurement("T2", mvm.Settings.Mapping, new Block(Group.T2, 0), Flat(0.5), "A1"));
        mvm.Calculate();
        mvm.ResultsSelection = mvm.Results.Single(r => r.Block.Group == Group.D);

        Assert.Equal(expected, mvm.RatingValue);
    }

    [Fact]
    // IEC 61672-1: C-weighting is −1.3 dB at 5000 Hz, so an LCeq of 50 dB is 51.3 dB Z.
    public void CWeightedColumnsAreConvertedWithIec61672() => Assert.Equal(51.3, Const.ConvertToZWeighting("LCeq", 20, 50), 6);
}
