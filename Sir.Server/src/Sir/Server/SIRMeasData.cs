using System;
using System.Collections.Generic;
using Sir.Server.GeneratedCode.Enums;
using static Sir.Server.GeneratedCode.Structs;
using BA = TordeZo.BuildingAcoustics.Core;

namespace Sir.Server
{
    /// <summary>
    /// Reads the device's CDotNetSvrSIRMeasData record and lists its averages as library blocks.
    /// </summary>
    internal class SIRMeasData
    {
        /// <summary>
        /// Block of each measurement type: source and receiving room levels at the speaker
        /// position, background noise and reverberation time at position 0, as the partitions
        /// read them.
        /// </summary>
        private static readonly Dictionary<CSiBaseMeasurement.Enum, BA.Block> MapMeasurementToBlock = new()
        {
            { CSiBaseMeasurement.Enum.L1_POS1, new BA.Block(BA.Group.L1, 1) },
            { CSiBaseMeasurement.Enum.L1_POS2, new BA.Block(BA.Group.L1, 2) },
            { CSiBaseMeasurement.Enum.L2_POS1, new BA.Block(BA.Group.L2, 1) },
            { CSiBaseMeasurement.Enum.L2_POS2, new BA.Block(BA.Group.L2, 2) },
            { CSiBaseMeasurement.Enum.B2, new BA.Block(BA.Group.B2, 0) },
            { CSiBaseMeasurement.Enum.T2, new BA.Block(BA.Group.T2, 0) },
        };

        private CDotNetSvrSIRMeasData _measData = new CDotNetSvrSIRMeasData();

        /// <summary>
        /// Reads Count() averages of 88 bytes each: the measurement type, then 21 band values, in
        /// host byte order. False for a payload shorter than the record or an unknown type.
        /// </summary>
        public bool FromBuffer(byte[] payload)
        {
            if (payload == null || payload.Length < CDotNetSvrSIRMeasData.Size)
            {
                return false;
            }

            var data = new CDotNetSvrSIRMeasData._SData();
            int offset = 0;
            for (int i = 0; i < CDotNetSvrSIRMeasData.Count(); i++)
            {
                var average = new CDotNetSvrSIRMeasAverage._SData();
                average.MeasurementType = (CSiBaseMeasurement.Enum)BitConverter.ToInt32(payload, offset);
                if (!System.Enum.IsDefined(average.MeasurementType))
                {
                    return false;
                }
                for (int k = 0; k < 21; k++)
                {
                    average.MeasurementValues[k] = BitConverter.ToSingle(payload, offset + sizeof(int) + k * sizeof(float));
                }
                data.MeasurementAverages[i] = average;
                offset += CDotNetSvrSIRMeasAverage.Size;
            }

            _measData.SData = data;
            return true;
        }

        /// <summary>
        /// One entry per average whose type is not OFF, in the order of the record.
        /// </summary>
        public List<(BA.Block, float[])> ToMeasList()
        {
            var list = new List<(BA.Block, float[])>();
            foreach (var average in _measData.SData.MeasurementAverages)
            {
                if (average.MeasurementType != CSiBaseMeasurement.Enum.OFF)
                {
                    list.Add((MapMeasurementToBlock[average.MeasurementType], average.MeasurementValues));
                }
            }

            return list;
        }
    }
}
