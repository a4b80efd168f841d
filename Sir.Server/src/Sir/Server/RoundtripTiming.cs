/*
 * Records a set of millisecond timestamps for one client–server round trip and packs them, with a
 * query count, into a flat byte array. HandleMessage reads the query count and client send time
 * from an incoming payload and stamps the arrival time. The Set methods then fill further stages,
 * some from the server clock and some from values passed in, and GetRoundtripTiming writes
 * everything out. All members share the one _timing value: the Set methods do nothing while it is
 * null, but the Timing getter, and so GetRoundtripTiming, throws NoNullAllowedException instead.
 */
using System;
using Sir.Server.GeneratedCode;
using static Sir.Server.GeneratedCode.Structs;

namespace Sir.Server
{
    internal class RoundtripTiming
    {
        /// <summary>
        /// Each member's ordinal is both its slot in i64TimeStamp and, through ToOffset, its byte
        /// position in the output, so reordering or inserting members changes the wire layout.
        /// </summary>
        private enum eRoundtripTimingIndex
        {
            RoundtripTimingSendTimestamp = 0,
            RoundtripTimingArrivalTimestamp,
            CalcSetupArrivalTimestamp,
            CalcSetupCoreArrivalTimestamp,
            CalcSetupCoreResponseTimestamp,
            CalcSetupResponseTimestamp,
            CalcRequestArrivalTimestamp,
            CalcRequestCoreArrivalTimestamp,
            CalcRequestCoreResponseTimestamp,
            CalcRequestResponseTimestamp,
            CalcResultsRequestArrivalTimestamp,
            CalcResultsResponseTimestamp
        }

        /// <summary>
        /// The Set methods test this field directly rather than reading Timing, so they skip
        /// silently instead of throwing when it is null.
        /// </summary>
        internal CRoundtripTiming._SData? _timing;

        int ToIndex(eRoundtripTimingIndex eIdx)
        {
            return (int)eIdx;
        }

        /// <summary>
        /// The first 8 bytes hold the 4-byte query count and the 4-byte alignment word, followed by
        /// one 8-byte slot per timestamp. For example, CalcSetupArrivalTimestamp (2) lands at 8 + 2
        /// * 8 = 24, and CalcResultsResponseTimestamp (11) occupies bytes 96 to 103.
        /// </summary>
        int ToOffset(eRoundtripTimingIndex eIdx)
        {
            return 8 + ToIndex(eIdx) * 8;
        }

        public CRoundtripTiming._SData Timing
        {
            get
            {
                if (_timing != null)
                    return (CRoundtripTiming._SData)_timing;
                else
                    throw new System.Data.NoNullAllowedException("Timing is null");
            }
            private set
            {
                _timing = value;
            }
        }

        public RoundtripTiming()
        {
            Timing = new CRoundtripTiming._SData();
        }

        /// <summary>
        /// Gets a time stamp in milliseconds since unix epoch
        /// </summary>
        /// <returns>milliseconds since unix epoch</returns>
        public long GetTimestamp_ms()
        {
            // Uses UTC, so the value does not depend on the server's local time zone or
            // daylight-saving changes.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        // Set data
        public void SetRoundtripTimingQueryCount(Int32 qc)
        {
            if (_timing != null)
            {
                // Reads Timing, changes the count on that value and assigns it back through the
                // private setter, so the change reaches _timing even if Timing hands out a copy.
                CRoundtripTiming._SData tmp = Timing;
                tmp.i32QueryCount = qc;
                Timing = tmp;
            }
        }
        /// <summary>
        /// Stores the caller's value unchanged, unlike the parameterless setters, which stamp the
        /// server clock.
        /// </summary>
        public void SetRoundtripTimingSendTime(Int64 t)
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.RoundtripTimingSendTimestamp] = t;
        }
        public void SetRoundtripTimingArrivalTime()
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.RoundtripTimingArrivalTimestamp] = GetTimestamp_ms();
        }
        public void SetCalcSetupArrivalTimestamp()
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcSetupArrivalTimestamp] = GetTimestamp_ms();
        }
        /// <summary>
        /// Core timestamps are taken as arguments rather than from GetTimestamp_ms, so they keep
        /// whatever clock and units the caller used.
        /// </summary>
        public void SetCalcSetupCoreArrivalTimestamp(Int64 t)
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcSetupCoreArrivalTimestamp] = t;
        }
        public void SetCalcSetupCoreResponseTimestamp(Int64 t)
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcSetupCoreResponseTimestamp] = t;
        }
        public void SetCalcSetupResponseTimestamp()
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcSetupResponseTimestamp] = GetTimestamp_ms();
        }
        public void SetCalcRequestArrivalTimestamp()
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcRequestArrivalTimestamp] = GetTimestamp_ms();
        }
        public void SetCalcRequestCoreArrivalTimestamp(Int64 t)
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcRequestCoreArrivalTimestamp] = t;
        }
        public void SetCalcRequestCoreResponseTimestamp(Int64 t)
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcRequestCoreResponseTimestamp] = t;
        }
        public void SetCalcRequestResponseTimestamp()
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcRequestResponseTimestamp] = GetTimestamp_ms();
        }
        public void SetCalcResultsRequestArrivalTimestamp()
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcResultsRequestArrivalTimestamp] = GetTimestamp_ms();
        }
        public void SetCalcResultsResponseTimestamp()
        {
            if (_timing != null)
                Timing.i64TimeStamp[(Int32)eRoundtripTimingIndex.CalcResultsResponseTimestamp] = GetTimestamp_ms();
        }

        /// <summary>
        /// Expects the payload to begin with a 4-byte query count, a 4-byte alignment word and an
        /// 8-byte send timestamp, so it needs at least 16 bytes. A shorter array makes BitConverter
        /// throw, and a null one throws ArgumentNullException. Values are read in the machine's
        /// byte order.
        /// </summary>
        internal void HandleMessage(byte[] payload)
        {
            if (_timing != null)
            {
                // Stamped before parsing so the arrival time reflects receipt of the message
                // rather than the end of decoding.
                SetRoundtripTimingArrivalTime();
                // Get number of queries received
                int offset = 0;
                // For example, a payload beginning 05 00 00 00 on a little-endian machine gives a
                // query count of 5. The next four bytes are ignored, and bytes 8 to 15 become the
                // send timestamp.
                SetRoundtripTimingQueryCount(BitConverter.ToInt32(payload, offset));
                // skip query count and alignment word
                offset += sizeof(Int32) + sizeof(Int32);
                // set client timestamp - ROUNDTRIP_TIMING_SEND_TIMESTAMP
                SetRoundtripTimingSendTime(BitConverter.ToInt64(payload, offset));
                offset += sizeof(Int64);
            }
        }

        /// <summary>
        /// Builds the reply in the same layout HandleMessage reads, extended by the remaining ten
        /// timestamps. Each field is converted with BitConverter and copied to its fixed offset.
        /// The alignment word is written as stored, since HandleMessage does not take it from the
        /// payload.
        /// </summary>
        internal byte[] GetRoundtripTiming()
        {
            // The new array starts zero-filled, so any bytes beyond the last copied field stay
            // zero. CRoundtripTiming.Size must be at least 104, the end of the last timestamp
            // slot, or Buffer.BlockCopy throws.
            byte[] buffer = new byte[CRoundtripTiming.Size];

            // timing.i32QueryCount = query number, needed to move backwards from
            // client to server;
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i32QueryCount), 0, buffer, 0, sizeof(Int32));
            // alignment word
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i32Alignment), 0, buffer, 4, sizeof(Int32));

            // ROUNTRIP_TIMING_SEND_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.RoundtripTimingSendTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.RoundtripTimingSendTimestamp), sizeof(Int64));
            // ROUNTRIP_TIMING_ARRIVAL_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.RoundtripTimingArrivalTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.RoundtripTimingArrivalTimestamp), sizeof(Int64));
            // CALC_SETUP_ARRIVAL_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcSetupArrivalTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcSetupArrivalTimestamp), sizeof(Int64));
            // CALC_SETUP_CORE_ARRIVAL_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcSetupCoreArrivalTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcSetupCoreArrivalTimestamp), sizeof(Int64));
            // CALC_SETUP_CORE_RESPONSE_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcSetupCoreResponseTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcSetupCoreResponseTimestamp), sizeof(Int64));
            // CALC_SETUP_RESPONSE_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcSetupResponseTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcSetupResponseTimestamp), sizeof(Int64));
            // CALC_REQUEST_ARRIVAL_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcRequestArrivalTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcRequestArrivalTimestamp), sizeof(Int64));
            // CALC_REQUEST_CORE_ARRIVAL_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcRequestCoreArrivalTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcRequestCoreArrivalTimestamp), sizeof(Int64));
            // CALC_REQUEST_CORE_RESPONSE_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcRequestCoreResponseTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcRequestCoreResponseTimestamp), sizeof(Int64));
            // CALC_REQUEST_RESPONSE_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcRequestResponseTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcRequestResponseTimestamp), sizeof(Int64));
            // CALC_RESULTS_REQUEST_ARRIVAL_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcResultsRequestArrivalTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcResultsRequestArrivalTimestamp), sizeof(Int64));
            // CALC_RESULTS_RESPONSE_TIMESTAMP
            Buffer.BlockCopy(BitConverter.GetBytes(Timing.i64TimeStamp[ToIndex(eRoundtripTimingIndex.CalcResultsResponseTimestamp)]), 0,
                             buffer, ToOffset(eRoundtripTimingIndex.CalcResultsResponseTimestamp), sizeof(Int64));
            return buffer;

        }//public byte[] GetRoundtripTiming()

    }//class RoundtripTiming
}//namespace Sir.Server
