using System;
using Sir.Server.GeneratedCode.Enums;
using static Sir.Server.GeneratedCode.Structs;

namespace Sir.Server
{
    /// <summary>
    /// The setup and data messages CalculateAtStartup sends through HandleMessage, so the first
    /// calculation of the device does not wait for the calculation code to load.
    /// </summary>
    internal static class Const
    {
        /// <summary>
        /// ISO 16283 airborne, T20, one speaker position, 50 m³ rooms, 10 m² partition.
        /// </summary>
        internal static Message SetupMessage
        {
            get
            {
                byte[] payload = new byte[CDotNetSvrSIRCalcSetup.Size];
                int[] fields = { (int)CSiStandard.Enum.ISO_16283, (int)CSiPartitionType.Enum.AIRBORNE,
                    (int)CSiImpactSource.Enum.TAPPING_MACHINE, (int)CSiFacadeMethod.Enum.ELEMENT_LOUDSPEAKER,
                    (int)CTwelfthSpectrumOctRes.Enum.THIRD_OCTAVE };
                for (int i = 0; i < fields.Length; i++)
                {
                    BitConverter.GetBytes(fields[i]).CopyTo(payload, i * 4);
                }
                BitConverter.GetBytes(50.0F).CopyTo(payload, 20);
                BitConverter.GetBytes(50.0F).CopyTo(payload, 24);
                BitConverter.GetBytes(10.0F).CopyTo(payload, 28);
                BitConverter.GetBytes((int)CRT60TMeas.Enum.T20).CopyTo(payload, 32);
                BitConverter.GetBytes(0U).CopyTo(payload, 36);
                BitConverter.GetBytes(20U).CopyTo(payload, 40);
                BitConverter.GetBytes((int)CNumOfSpeakerPositions.Enum.ONE).CopyTo(payload, 44);
                return new Message(0, false, CParams.Enum.DOTNETSVR_SIR_CALC_SETUP, payload);
            }
        }

        /// <summary>
        /// Flat spectra: 90 dB in the source room, 50 dB in the receiving room, 20 dB background
        /// and 0.5 s reverberation time; the remaining averages are OFF.
        /// </summary>
        internal static Message CalcMessage
        {
            get
            {
                byte[] payload = new byte[CDotNetSvrSIRMeasData.Size];
                var averages = new (CSiBaseMeasurement.Enum, float)[] {
                    (CSiBaseMeasurement.Enum.L1_POS1, 90.0F), (CSiBaseMeasurement.Enum.L2_POS1, 50.0F),
                    (CSiBaseMeasurement.Enum.B2, 20.0F), (CSiBaseMeasurement.Enum.T2, 0.5F) };
                for (int i = 0; i < averages.Length; i++)
                {
                    int offset = i * CDotNetSvrSIRMeasAverage.Size;
                    BitConverter.GetBytes((int)averages[i].Item1).CopyTo(payload, offset);
                    byte[] value = BitConverter.GetBytes(averages[i].Item2);
                    for (int k = 0; k < 21; k++)
                    {
                        value.CopyTo(payload, offset + 4 + k * 4);
                    }
                }
                return new Message(0, false, CParams.Enum.DOTNETSVR_SIR_CALC_REQUEST, payload);
            }
        }
    }
}
