using System;
using System.Collections.Generic;
using Sir.Server.GeneratedCode.Enums;
using static Sir.Server.GeneratedCode.Structs;
using BA = TordeZo.BuildingAcoustics.Core;

namespace Sir.Server
{
    /// <summary>
    /// Reads the device's CDotNetSvrSIRCalcSetup record and maps its values to the library's
    /// enums.
    /// </summary>
    internal class SIRCalcSetup
    {
        /// <summary>
        /// A device standard missing from this map makes FromByteArray return false, so a new
        /// CSiStandard value needs an entry here before the device can send it.
        /// </summary>
        private static readonly Dictionary<CSiStandard.Enum, BA.StandardFamily> MapStandard = new()
        {
            { CSiStandard.Enum.ISO_16283, BA.StandardFamily.Iso16283 },
            { CSiStandard.Enum.ISO_140, BA.StandardFamily.Iso140 },
            { CSiStandard.Enum.DOC_E, BA.StandardFamily.DocE },
            { CSiStandard.Enum.ASTM, BA.StandardFamily.Astm },
            { CSiStandard.Enum.GBT_19889, BA.StandardFamily.Gbt19889 },
            { CSiStandard.Enum.SIA_181, BA.StandardFamily.Sia181 },
            { CSiStandard.Enum.DIN_4109, BA.StandardFamily.Din4109 },
            { CSiStandard.Enum.ISO_10140, BA.StandardFamily.Iso10140 },
            { CSiStandard.Enum.BB93, BA.StandardFamily.BB93 },
            { CSiStandard.Enum.SIA_181_2020, BA.StandardFamily.Sia181_2020 },
            { CSiStandard.Enum.NEN_5077, BA.StandardFamily.Nen5077 },
            { CSiStandard.Enum.GBT_19889_2020, BA.StandardFamily.Gbt19889_2020 },
        };

        private static readonly Dictionary<CSiPartitionType.Enum, BA.StandardPart> MapPartitionType = new()
        {
            { CSiPartitionType.Enum.AIRBORNE, BA.StandardPart.Airborne },
            { CSiPartitionType.Enum.IMPACT, BA.StandardPart.Impact },
            { CSiPartitionType.Enum.FACADE, BA.StandardPart.Facade },
        };

        private static readonly Dictionary<CSiImpactSource.Enum, BA.SoundSource> MapImpactSource = new()
        {
            { CSiImpactSource.Enum.TAPPING_MACHINE, BA.SoundSource.TappingMachine },
            { CSiImpactSource.Enum.RUBBER_BALL, BA.SoundSource.RubberBall },
        };

        private static readonly Dictionary<CSiFacadeMethod.Enum, BA.MeasurementMethod> MapMeasurementMethod = new()
        {
            { CSiFacadeMethod.Enum.ELEMENT_LOUDSPEAKER, BA.MeasurementMethod.ElementLoudspeaker },
            { CSiFacadeMethod.Enum.ELEMENT_ROAD_TRAFFIC, BA.MeasurementMethod.ElementRoadTraffic },
            { CSiFacadeMethod.Enum.ELEMENT_RAILWAY_TRAFFIC, BA.MeasurementMethod.ElementRailwayTraffic },
            { CSiFacadeMethod.Enum.ELEMENT_AIRCRAFT_TRAFFIC, BA.MeasurementMethod.ElementAircraftTraffic },
            { CSiFacadeMethod.Enum.GLOBAL_LOUDSPEAKER, BA.MeasurementMethod.GlobalLoudspeaker },
            { CSiFacadeMethod.Enum.GLOBAL_ROAD_TRAFFIC, BA.MeasurementMethod.GlobalRoadTraffic },
            { CSiFacadeMethod.Enum.GLOBAL_RAILWAY_TRAFFIC, BA.MeasurementMethod.GlobalRailwayTraffic },
            { CSiFacadeMethod.Enum.GLOBAL_AIRCRAFT_TRAFFIC, BA.MeasurementMethod.GlobalAircraftTraffic },
        };

        /// <summary>
        /// Holds the ASTM values of the same CSiFacadeMethod enum that MapMeasurementMethod uses.
        /// The two maps share no key, so at most one of them matches a given value.
        /// </summary>
        private static readonly Dictionary<CSiFacadeMethod.Enum, BA.AstmMethod> MapAstmMethod = new()
        {
            { CSiFacadeMethod.Enum.ASTM_CALIBRATED_SOURCE, BA.AstmMethod.CalibratedSource },
            { CSiFacadeMethod.Enum.ASTM_NEARBY_AVERAGE, BA.AstmMethod.NearbyAverage },
            { CSiFacadeMethod.Enum.ASTM_FLUSH, BA.AstmMethod.Flush },
        };

        private static readonly Dictionary<CRT60TMeas.Enum, BA.Rt60Method> MapRt60Method = new()
        {
            { CRT60TMeas.Enum.T20, BA.Rt60Method.T20 },
            { CRT60TMeas.Enum.T30, BA.Rt60Method.T30 },
        };

        public BA.StandardFamily StandardFamily { get; private set; }
        public BA.StandardPart StandardPart { get; private set; }
        public BA.SoundSource SoundSource { get; private set; }
        public BA.AstmMethod AstmMethod { get; private set; }
        public BA.MeasurementMethod MeasurementMethod { get; private set; }
        public BA.Rt60Method RT60Method { get; private set; }
        public float ReceivingRoomVolume { get; private set; }
        public float SourceRoomVolume { get; private set; }
        public float AreaOfCommonPartition { get; private set; }
        public int NumOfSpeakerPos { get; private set; }

        public SIRCalcSetup()
        {
            Clear();
        }

        /// <summary>
        /// Sets every field to the library's defaults.
        /// </summary>
        public void Clear()
        {
            StandardFamily = default;
            // Set by name rather than to the enum default, so the part is Airborne whatever
            // numeric value that member has.
            StandardPart = BA.StandardPart.Airborne;
            SoundSource = default;
            AstmMethod = default;
            MeasurementMethod = default;
            RT60Method = default;
            ReceivingRoomVolume = 0;
            SourceRoomVolume = 0;
            AreaOfCommonPartition = 0;
            // Holds the numeric value of CNumOfSpeakerPositions.Enum.ONE, the same form
            // FromByteArray stores.
            NumOfSpeakerPos = (int)CNumOfSpeakerPositions.Enum.ONE;
        }

        /// <summary>
        /// Reads the record in host byte order, 4 bytes per field in the order of
        /// CDotNetSvrSIRCalcSetup._SData. False for a payload shorter than the record or for a
        /// value with no library counterpart; the facade method fills the ASTM method or the
        /// measurement method, and the other keeps its default.
        /// </summary>
        public bool FromByteArray(byte[] payload)
        {
            // A longer payload is accepted, and the bytes past the record are ignored.
            if (payload == null || payload.Length < CDotNetSvrSIRCalcSetup.Size)
            {
                return false;
            }

            var data = new CDotNetSvrSIRCalcSetup._SData();
            int offset = 0;
            // Twelve 4-byte fields sit at offsets 0 to 44, so Size must be at least 48 for these
            // reads to stay in range. The fields must be read in record order, since each read
            // moves the offset.
            data.Standard = (CSiStandard.Enum)BitConverter.ToInt32(payload, offset); offset += sizeof(int);
            data.PartitionType = (CSiPartitionType.Enum)BitConverter.ToInt32(payload, offset); offset += sizeof(int);
            data.ImpactSource = (CSiImpactSource.Enum)BitConverter.ToInt32(payload, offset); offset += sizeof(int);
            data.FacadeMethod = (CSiFacadeMethod.Enum)BitConverter.ToInt32(payload, offset); offset += sizeof(int);
            data.OctaveResolution = (CTwelfthSpectrumOctRes.Enum)BitConverter.ToInt32(payload, offset); offset += sizeof(int);
            // The three floats are kept as read, with no range check, so zero, negative or NaN
            // volumes and areas reach the properties unchanged.
            data.SourceRoomVolume = BitConverter.ToSingle(payload, offset); offset += sizeof(float);
            data.ReceiveRoomVolume = BitConverter.ToSingle(payload, offset); offset += sizeof(float);
            data.PartitionAreaSize = BitConverter.ToSingle(payload, offset); offset += sizeof(float);
            data.RtType = (CRT60TMeas.Enum)BitConverter.ToInt32(payload, offset); offset += sizeof(int);
            data.StartBandIndex = BitConverter.ToUInt32(payload, offset); offset += sizeof(UInt32);
            data.StopBandIndex = BitConverter.ToUInt32(payload, offset); offset += sizeof(UInt32);
            data.NumSpeakerPos = (CNumOfSpeakerPositions.Enum)BitConverter.ToInt32(payload, offset);

            // Every false return below comes before any property is written, so a rejected payload
            // leaves the previous values in place.
            if (!MapStandard.TryGetValue(data.Standard, out var family)
                || !MapPartitionType.TryGetValue(data.PartitionType, out var part)
                || !MapImpactSource.TryGetValue(data.ImpactSource, out var source)
                || !MapRt60Method.TryGetValue(data.RtType, out var rt60Method)
                || !System.Enum.IsDefined(data.NumSpeakerPos))
            {
                return false;
            }

            // Only one of AstmMethod and MeasurementMethod is written. The other keeps whatever it
            // held before this call, which is the default only after Clear or on a fresh instance.
            if (MapAstmMethod.TryGetValue(data.FacadeMethod, out var astmMethod))
            {
                AstmMethod = astmMethod;
            }
            else if (MapMeasurementMethod.TryGetValue(data.FacadeMethod, out var measurementMethod))
            {
                MeasurementMethod = measurementMethod;
            }
            else
            {
                return false;
            }

            StandardFamily = family;
            StandardPart = part;
            SoundSource = source;
            RT60Method = rt60Method;
            SourceRoomVolume = data.SourceRoomVolume;
            ReceivingRoomVolume = data.ReceiveRoomVolume;
            AreaOfCommonPartition = data.PartitionAreaSize;
            NumOfSpeakerPos = (int)data.NumSpeakerPos;
            return true;
        }
    }
}
