using TordeZo.BuildingAcoustics.Core;
using TordeZo.BuildingAcoustics.Core.Properties;
using Xunit;

namespace TordeZo.BuildingAcoustics.Core.Tests;

public class LibraryTests
{
    private static double[] Flat(double value) => PartitionRuleTests.Flat(value);

    /// <summary>
    /// An ISO 16283-1 airborne project with two positions, receiving room 50 m³, area 10 m².
    /// </summary>
    private static Partition Airborne(params (Group Group, int Position, double[] Data)[] measurements) =>
        PartitionRuleTests.Calc(StandardFamily.Iso16283, StandardPart.Airborne, measurements, volume: 50, positions: 2);

    private static Partition Airborne(double[] l1Second, double[] b2, double[] t2) => Airborne(
        (Group.L1, 1, Flat(100)), (Group.L1, 2, l1Second), (Group.L2, 1, Flat(50)), (Group.L2, 2, Flat(50)),
        (Group.B2, 0, b2), (Group.T2, 0, t2));

    [Fact]
    public void Iso16283AirborneRatesDnTwAsWorkedOutFromIso717()
    {
        // D = 100 − 50 = 50 dB in every band; T = 1 s gives DnT = 50 + 10·lg(1/0.5) = 53.0 dB.
        // Shift +1: the deficiencies (reference + 1 − 53.0) above zero are 1, 2, 3 and 4 × 5 = 26 ≤ 32;
        // shift +2 gives 1+2+3+4+5×5 = 35 > 32. DnT,w = 52 + 1 = 53.
        var partition = Airborne(Flat(100), Flat(30), Flat(1.0));

        Assert.Equal(53, partition.Rating[Group.DnT]);
        Assert.Equal(53.0, partition.Result[Group.DnT][10]);
        // D,w: flat 50 dB, shift −2 gives 26 ≤ 32, shift −1 gives 35: 52 − 2 = 50.
        Assert.Equal(50, partition.Rating[Group.D]);
    }

    [Fact]
    public void SourceLevelsAreAveragedEnergetically()
    {
        // Two L1 positions of 100 and 90 dB: each position's D is averaged on −D, giving
        // −10·lg((10^−5 + 10^−4)/2) = 42.6 dB for (50, 40).
        var partition = Airborne(Flat(90), Flat(30), Flat(0.5));

        Assert.Equal(42.6, partition.Result[Group.D][10]);
    }

    [Theory]
    // ≥ 10 dB above the background: no correction. 7 dB: 10·lg(10^5 − 10^4.3) = 49.0 dB.
    // 5 dB: 1.3 dB is taken off and the band is flagged.
    [InlineData(35, 50.0, false)]
    [InlineData(43, 51.0, false)]
    [InlineData(45, 51.3, true)]
    public void BackgroundCorrectionFollowsTheLevelDifference(double background, double expectedD, bool flagged)
    {
        var partition = Airborne(Flat(100), Flat(background), Flat(0.5));

        Assert.Equal(expectedD, partition.Result[Group.D][10]);
        Assert.Equal(flagged, partition.Flags[10]);
    }

    [Fact]
    public void MissingReverberationTimeIsNamedAndOnlyTheDifferenceIsRated()
    {
        var partition = Airborne((Group.L1, 1, Flat(100)), (Group.L1, 2, Flat(100)), (Group.L2, 1, Flat(50)), (Group.L2, 2, Flat(50)));

        Assert.Equal(string.Format(Resources.Error_MissingBlock, "T2"), partition.GetMessage());
        // D needs no reverberation time, so the project stays valid for it alone.
        Assert.True(double.IsNaN(partition.Rating[Group.DnT]));
        Assert.All(partition.Result[Group.DnT], value => Assert.True(double.IsNaN(value)));
        Assert.Equal(50, partition.Rating[Group.D]);
    }
}
