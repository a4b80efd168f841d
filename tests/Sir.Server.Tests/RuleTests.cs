/*
 * Checks how the result, setup and measurement-data types translate between the device's
 * fixed-size binary layouts and the library's groups and enums, without any socket or server
 * process. Results are packed into four slots of 244 bytes each, that is 61 four-byte words. A
 * setup is twelve four-byte fields. Measurement data is six records of 88 bytes. Each test builds
 * a payload or a result set directly, converts it, and reads the words back at fixed offsets.
 */
using Sir.Server.GeneratedCode.Enums;
using TordeZo.BuildingAcoustics.Core;
using Xunit;

namespace Sir.Server.Tests;

public class RuleTests
{
    /// <summary>
    /// A missing value is written as negative zero: it compares equal to 0f, and float.IsNegative
    /// tells it apart from a real 0 because of its sign bit.
    /// </summary>
    static bool IsNoValue(byte[] buffer, int offset) => BitConverter.ToSingle(buffer, offset) == 0f && float.IsNegative(BitConverter.ToSingle(buffer, offset));

    [Fact]
    public void Results_are_packed_per_slot_with_minus_zero_for_missing_values()
    {
        // There are 21 third-octave bands, and the .04 fraction shows rounding to one decimal:
        // 40.04 is expected back as 40.0.
        var values = Enumerable.Range(0, 21).Select(i => 40.04 + i).ToArray();
        values[5] = double.NaN;
        var results = new SIRCalcResults();
        // The second dictionary is left empty, so nothing is given for words 21 to 41, and they
        // are expected as negative zero.
        Assert.True(results.FromCalculationResults(
            new Dictionary<Group, double[]> { { Group.RPrime, values } },
            new Dictionary<Group, double[]>(),
            new Dictionary<Group, double> { { Group.RPrime, 52.6 } },
            new Dictionary<Group, StringValue[]> { { Group.RPrime, new[] { new StringValue("C", "tr,50-3150", -3.7) } } },
            false));
        byte[] buffer = results.ToBuffer()!;

        // Four slots of 244 bytes. Within a slot, words 0–20 are the bands, 21–41 the shifted
        // reference, 42 the rating and 60 the result type.
        Assert.Equal(4 * 244, buffer.Length);
        Assert.Equal(40.0f, BitConverter.ToSingle(buffer, 0));
        Assert.True(IsNoValue(buffer, 5 * 4));
        Assert.True(IsNoValue(buffer, 21 * 4)); // no shifted reference given
        // The rating is rounded to whole decibels: 52.6 becomes 53.
        Assert.Equal(53f, BitConverter.ToSingle(buffer, 42 * 4));
        // The adaptation term -3.7 arrives as the integer -3, with its fraction dropped toward
        // zero.
        Assert.Equal(-3, BitConverter.ToInt32(buffer, 43 * 4));
        // The term's text "tr,50-3150" selects the CTR_50_3150 enum value.
        Assert.Equal((int)CSiSpectrumAdaptionTerms.Enum.CTR_50_3150, BitConverter.ToInt32(buffer, 51 * 4));
        Assert.Equal(1, BitConverter.ToInt32(buffer, 59 * 4));
        Assert.Equal((int)CSiTopMenuSelect.Enum.R_PR, BitConverter.ToInt32(buffer, 60 * 4));
        // The unused slots say "no result": SETTINGS, -0 bands and -0 rating.
        Assert.Equal((int)CSiTopMenuSelect.Enum.SETTINGS, BitConverter.ToInt32(buffer, 244 + 60 * 4));
        Assert.True(IsNoValue(buffer, 244) && IsNoValue(buffer, 244 + 42 * 4));
    }

    /// <summary>
    /// Each row gives a result dictionary, the rubber-ball flag, the group that gets a rating, and
    /// the result type expected in word 60. The same LPrimen group maps to a different type
    /// depending on the flag.
    /// </summary>
    public static TheoryData<Dictionary<Group, double[]>, bool, Group, CSiTopMenuSelect.Enum> Maps => new()
    {
        { new() { { Group.LPrimen, new double[21] } }, false, Group.LPrimen, CSiTopMenuSelect.Enum.TM_L_PR_N },
        { new() { { Group.LPrimen, new double[21] } }, true, Group.LPrimen, CSiTopMenuSelect.Enum.RB_L_PR_FMAX },
        { new() { { Group.D45DegreeCommanT, new double[21] } }, false, Group.D45DegreeCommanT, CSiTopMenuSelect.Enum.ELM_D },
    };

    [Theory]
    [MemberData(nameof(Maps))]
    public void Result_type_comes_from_the_chosen_map(Dictionary<Group, double[]> result, bool rubberBall, Group group, CSiTopMenuSelect.Enum type)
    {
        var results = new SIRCalcResults();
        Assert.True(results.FromCalculationResults(result, new(), new() { { group, 60 } }, new(), rubberBall));
        Assert.Equal((int)type, BitConverter.ToInt32(results.ToBuffer()!, 60 * 4));
    }

    [Fact]
    public void Every_result_group_of_every_accepted_standard_is_mapped()
    {
        // Runs every combination of the four enums and both flag values, using one fixed test
        // arrangement. FromCalculationResults must return true for every group that
        // Groups.GetResults can produce.
        foreach (var family in Enum.GetValues<StandardFamily>())
        foreach (var part in Enum.GetValues<StandardPart>())
        foreach (var source in Enum.GetValues<SoundSource>())
        foreach (var method in Enum.GetValues<MeasurementMethod>())
        foreach (var rubberBall in new[] { false, true })
        {
            var groups = Groups.GetResults(family, part, source, TestArrangement.FullSizeTestOpening, method);
            var results = new SIRCalcResults();
            Assert.True(results.FromCalculationResults(groups.ToDictionary(g => g, g => new double[21]), new(),
                groups.ToDictionary(g => g, g => 50.0), new(), rubberBall), $"{family} {part} {source} {method}");
        }
    }

    /// <summary>
    /// A valid setup is twelve 4-byte fields (48 bytes), so 47 bytes is too short. Byte 0 starts
    /// the standard field and byte 12 starts the fourth field, the facade method. The last field,
    /// at byte 44, holds the speaker positions.
    /// </summary>
    public static TheoryData<byte[]> UnreadableSetups => new()
    {
        new byte[47],
        new byte[48].Select((b, i) => i == 0 ? (byte)99 : b).ToArray(),       // unknown standard
        new byte[48].Select((b, i) => i == 12 ? (byte)99 : b).ToArray(),      // unknown facade method
        new byte[48],                                                            // speaker positions 0
    };

    [Theory]
    [MemberData(nameof(UnreadableSetups))]
    public void Setup_refuses_payloads_it_cannot_read(byte[] payload)
    {
        Assert.False(new SIRCalcSetup().FromByteArray(payload));
    }

    [Fact]
    public void Setup_maps_the_device_values_to_the_library()
    {
        // Fields 4–7 are zero here, but field 6 (byte 24) is then overwritten with the float
        // receiving-room volume. The expected tuple also shows that ASTM_FLUSH yields both
        // AstmMethod.Flush and the element-loudspeaker method.
        var payload = new int[] { (int)CSiStandard.Enum.ASTM, (int)CSiPartitionType.Enum.FACADE, (int)CSiImpactSource.Enum.RUBBER_BALL,
            (int)CSiFacadeMethod.Enum.ASTM_FLUSH, 0, 0, 0, 0, (int)CRT60TMeas.Enum.T30, 0, 20, (int)CNumOfSpeakerPositions.Enum.TWO }
            .SelectMany(BitConverter.GetBytes).ToArray();
        BitConverter.GetBytes(45.5f).CopyTo(payload, 24);
        var setup = new SIRCalcSetup();
        Assert.True(setup.FromByteArray(payload));
        Assert.Equal((StandardFamily.Astm, StandardPart.Facade, SoundSource.RubberBall, AstmMethod.Flush, MeasurementMethod.ElementLoudspeaker, Rt60Method.T30, 45.5f, 2),
            (setup.StandardFamily, setup.StandardPart, setup.SoundSource, setup.AstmMethod, setup.MeasurementMethod, setup.RT60Method, setup.ReceivingRoomVolume, setup.NumOfSpeakerPos));
    }

    /// <summary>
    /// Measurement data is six 88-byte records: a type word followed by 21 float bands. The first
    /// row is one byte short; the second puts the unknown type 99 into record 1.
    /// </summary>
    [Theory]
    [InlineData(6 * 88 - 1, 0)]
    [InlineData(6 * 88, 99)]
    public void Measurement_data_refuses_payloads_it_cannot_read(int length, int type)
    {
        var payload = new byte[length];
        BitConverter.GetBytes(type).CopyTo(payload, 88);
        Assert.False(new SIRMeasData().FromBuffer(payload));
    }

    [Fact]
    public void Measurement_data_lists_the_averages_that_are_not_OFF_as_blocks()
    {
        // Records 0, 2, 3 and 4 stay zero, and only the two typed records come back as blocks, in
        // record order.
        var payload = new byte[6 * 88];
        BitConverter.GetBytes((int)CSiBaseMeasurement.Enum.L2_POS2).CopyTo(payload, 88);
        // This is the 21st band of record 1: 88 + 4 + 20·4.
        BitConverter.GetBytes(61.5f).CopyTo(payload, 88 + 4 + 20 * 4);
        BitConverter.GetBytes((int)CSiBaseMeasurement.Enum.T2).CopyTo(payload, 5 * 88);
        var data = new SIRMeasData();
        Assert.True(data.FromBuffer(payload));
        var list = data.ToMeasList();
        // L2_POS2 becomes position 2 of L2. T2 carries no position and gets 0.
        Assert.Equal(new[] { (Group.L2, 2), (Group.T2, 0) }, list.Select(x => (x.Item1.Group, x.Item1.Position)));
        Assert.Equal(61.5f, list[0].Item2[20]);
    }
}
