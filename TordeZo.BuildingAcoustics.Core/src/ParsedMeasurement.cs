/*
 * Carries the header fields and band values from parsing one measurement report, which the import
 * constructor of Measurement turns into a Measurement. A failed parse is represented by the
 * error-only constructor: Error is set, and the other fields are null, false or placeholder
 * values.
 */
using System;

namespace TordeZo.BuildingAcoustics.Core
{
    internal class ParsedMeasurement
    {
        internal string Name { get; private set; }
        internal bool IsRt60 { get; private set; }
        
        internal string DeviceSN { get; private set; }
        internal string MicType { get; private set; }
        internal string MicSN { get; private set; }

        internal bool Is1ThirdOctave { get; private set; }
        internal string Range { get; private set; }
        internal ImportLevel Level { get; private set; }

        internal DateTime StartDateTime { get; set; }
        internal DateTime EndDateTime { get; set; }

        internal string Method { get; private set; }

        internal double[] Data { get; set; }

        internal string Error { get; set; }

        internal ParsedMeasurement(string name, bool isRt60, string deviceSN, string micType, string micSN, bool is1ThirdOctave, string range, ImportLevel level, DateTime startDateTime, DateTime endDateTime, string method, double[] data, string error = null)
        {
            Name = name;
            IsRt60 = isRt60;
            DeviceSN = deviceSN;
            
            MicType = micType;
            MicSN = micSN;

            Is1ThirdOctave = is1ThirdOctave;
            Range = range;
            Level = level;

            StartDateTime = startDateTime;
            EndDateTime = endDateTime;

            Method = method;

            Data = data;

            Error = error;
        }

        /// <summary>
        /// The times are set to the current time and Level to Eq only so that every field holds a
        /// value; Data stays null.
        /// </summary>
        internal ParsedMeasurement(string error) : this(null, false, null, null, null, false, null, ImportLevel.Eq, DateTime.Now, DateTime.Now, null, null, error)
        {
        }

        /// <summary>
        /// Copies every header field but leaves Data and Error null, so the caller can fill in new
        /// data for the same header.
        /// </summary>
        internal ParsedMeasurement CloneHeader()
        {
            return new ParsedMeasurement(Name, IsRt60, DeviceSN, MicType, MicSN, Is1ThirdOctave, Range, Level, StartDateTime, EndDateTime, Method, null);
        }
    }
}
