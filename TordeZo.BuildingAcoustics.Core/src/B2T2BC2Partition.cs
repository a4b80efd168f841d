/*
 * Extends the receiving-room partition with BC2 measurements and a low-frequency correction of
 * reverberation time. The constructor takes the per-band maximum of the enabled BC2 spectra and
 * corrects the averaged T2. It then recomputes Eas from the corrected values, replacing the base
 * class's result. Its calculation-tree methods hide the base versions with the same names, and add
 * the BC2 node and the low-frequency T2 node only for receiving rooms below 24.5.
 */
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core
{
    internal abstract class B2T2BC2Partition : B2T2Partition
    {
        protected List<double[]> BC2 { get; }
        protected double[] MaxBC2 { get; }
        protected double[] AvgT2F { get; }

        internal B2T2BC2Partition(ProjectSettings settings, IList<Measurement> measurements,
            double receivingRoomVolume) : base(settings, measurements, receivingRoomVolume, maxFrequencyIndex: N)
        {
            BC2 = EnabledMeasurements(Group.BC2, 0);
            // BC2 is combined by taking the maximum in each band rather than the average used for
            // B2 and T2.
            MaxBC2 = Max(BC2);
            AvgT2F = ApplyLowFreqCorrection(AvgT2, ReceivingRoomVolume);
            // This overwrites the Eas that the base constructor computed from the uncorrected
            // AvgT2.
            Eas = EquivalentAbsorptionSurface(AvgT2F, ReceivingRoomVolume);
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

        protected void GetBC2Calculations()
        {
            // Rooms of 24.5 or more get no BC2 node at all, even when BC2 measurements exist.
            if (ReceivingRoomVolume < 24.5)
            {
                var measurements = EvenDisabledMeasurements(Group.BC2, 0);
                if (!measurements.Any())
                {
                    return;
                }

                var calculation = new Calculation(CalculationType.Max,
                    new Block(Group.BC2, 0), MaxBC2, Mapping, "", 45, MeasurementMethod.ElementLoudspeaker);
                Calculations.Add(calculation);
                calculation.Children.AddRange(measurements);
            }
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
            
            // Large rooms show only the plain T2 average, and small rooms also get the corrected
            // AvgT2F as a child.
            if (ReceivingRoomVolume >= 24.5)
            {
                return;
            }
            
            if (AvgT2F == null)
            {
                return;
            }

            calculation.Children.Add(new Calculation(CalculationType.LowFrequency,
                new Block(Group.T2, 0), AvgT2F, Mapping, "", 45, MeasurementMethod.ElementLoudspeaker));
        }
    }
}
