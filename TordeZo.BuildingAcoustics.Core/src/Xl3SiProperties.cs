/*
 * Groups the settings that select and size a partition calculation. It holds the same kinds of
 * values that PartitionFactory.CreatePartition takes, plus a source-position count and an ASTM
 * method choice.
 */
namespace TordeZo.BuildingAcoustics.Core
{
    internal class Xl3SiProperties
    {
        internal StandardFamily StandardFamily { get; set; }
        internal StandardPart StandardPart { get; set; }
        internal int SourcePositions { get; set; }
        internal SoundSource ImpactSource { get; set; }
        internal MeasurementMethod MeasurementMethod { get; set; }
        internal AstmMethod AstmMethod { get; set; }
        internal double AreaOfCommonPartition { get; set; }
        internal double ReceivingRoomVolume { get; set; }
        internal double SourceRoomVolume { get; set; }
        internal int AngleOfIncidence { get; set; }
        internal Unit Unit { get; set; }
    }
}
