/*
 * Base for partitions measured in a receiving room. The constructor collects the enabled
 * background (B2) and reverberation time (T2) spectra at position 0, combines each, and derives
 * the equivalent absorption area from the averaged T2 and the room volume. CheckIfEnoughData uses
 * the enabled result groups to decide whether a missing T2 is fatal or only reported. The Get
 * methods add average nodes whose children include disabled measurements.
 */
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core
{
    internal abstract class B2T2Partition : Partition
    {
        protected List<double[]> B2 { get; }
        protected List<double[]> T2 { get; }
        
        protected double[] AvgB2 { get; set; }
        protected double[] AvgT2 { get; set; }
        protected double[] Eas { get; set; }
        protected double ReceivingRoomVolume;
        protected bool T2IsNecessary;
        protected bool T2IsUsed;

        internal B2T2Partition(ProjectSettings settings, IList<Measurement> measurements, double receivingRoomVolume,
            int maxFrequencyIndex = N) : base(settings, measurements)
        {
            ReceivingRoomVolume = receivingRoomVolume;
            // T2IsNecessary is true only when no enabled result is a simple difference, which
            // includes the case where none is enabled. T2IsUsed is true when at least one enabled
            // result is not a simple difference.
            T2IsNecessary = !Settings.ResultEnabledList.Any(x => x.IsEnabled && Groups.IsSimpleDifference(x.Group));
            T2IsUsed = Settings.ResultEnabledList.Any(x => x.IsEnabled && !Groups.IsSimpleDifference(x.Group));

            B2 = EnabledMeasurements(Group.B2, 0);
            T2 = EnabledMeasurements(Group.T2, 0);
            AvgB2 = Aggregate(B2);
            // T2 is averaged only up to maxFrequencyIndex, while B2 goes through Aggregate.
            AvgT2 = Average(T2, maxFrequencyIndex);
            Eas = EquivalentAbsorptionSurface(AvgT2, ReceivingRoomVolume);
        }

        protected override void CheckIfEnoughData()
        {
            if (Measurements.Count == 0)
            {
                IsValid = false;
                return;
            }

            // For example, with one enabled simple-difference result and one enabled other result,
            // T2 is not necessary but is used. A missing T2 is then recorded as a missing block
            // while the data stays valid.
            if (T2.Count == 0 && T2IsNecessary)
            {
                AddMissingBlock(new Block(Group.T2, 0));
                IsValid = false;
                return;
            }

            if (T2.Count == 0 && T2IsUsed)
            {
                AddMissingBlock(new Block(Group.T2, 0));
            }

            if (!T2IsUsed)
            {
                return;
            }

            
            // When T2 is used, a zero in any band of any enabled T2 spectrum invalidates the data
            // and adds a warning.
            if (T2.Any(t2 => t2.Any(value => value == 0)))
            {
                AddWarning(Properties.Resources.Warning_ZeroValuesInRT60);
                IsValid = false;
            }
        }
        
        protected void GetB2Calculations()
        {
            var measurements = EvenDisabledMeasurements(Group.B2, 0);
            if (!measurements.Any())
            {
                return;
            }

            var calculation = new Calculation(CalculationType.Average,
                new Block(Group.B2, 0), AvgB2, Mapping, "", 45, MeasurementMethod.ElementLoudspeaker);
            Calculations.Add(calculation);
            calculation.Children.AddRange(measurements);
        }


        protected void GetT2Calculations()
        {
            var measurements = EvenDisabledMeasurements(Group.T2, 0);
            if (!measurements.Any())
            {
                return;
            }

            var calculation = new Calculation(CalculationType.Average,
                new Block(Group.T2, 0), AvgT2, Mapping, "", 45, MeasurementMethod.ElementLoudspeaker);
            Calculations.Add(calculation);
            calculation.Children.AddRange(measurements);
        }
    }
}
