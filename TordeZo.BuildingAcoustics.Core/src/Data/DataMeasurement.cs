using System;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core.Data
{
    /// <summary>
    /// Stored form of a measurement. Group and Position are flattened from the measurement's Block.
    /// </summary>
    public class DataMeasurement
    {
        #region Data

        /// <summary>
        /// The name of the file this measurement was imported from.
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// Whether this measurement was imported from a file with 1/3 octaves data.
        /// </summary>
        public bool Is1ThirdOctave { get; set; }

        /// <summary>
        /// Whether this measurement was imported from a file with data for reverberation time.
        /// </summary>
        public bool IsRt60 { get; set; }

        /// <summary>
        /// The method enum option of the method corresponding to this measurement.
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// Whether this measurement is enabled for computational purposes.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Whether this measurement is marked for microphone correction.
        /// </summary>
        public bool MicCorrection { get; set; }

        /// <summary>
        /// The group this measurement belongs to.
        /// </summary>
        public Group Group { get; set; }

        /// <summary>
        /// The position of this measurement within its group.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// The time the measurement was started.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// The time the measurement was stopped.
        /// </summary>
        public DateTime EndTime { get; set; }

        /// <summary>
        /// The serial number of the device the measurement was taken with.
        /// </summary>
        public string DeviceSN { get; set; }

        /// <summary>
        /// The type of the microphone the measurement was taken with.
        /// </summary>
        public string MicType { get; set; }

        /// <summary>
        /// The serial number of the microphone the measurement was taken with.
        /// </summary>
        public string MicSN { get; set; }

        /// <summary>
        /// The input range of the device the measurement was taken with.
        /// </summary>
        public string Range { get; set; }

        /// <summary>
        /// Whether the measurement is a max measurement.
        /// </summary>
        public bool IsMax { get; set; }

        /// <summary>
        /// The import level assigned by the user.
        /// </summary>
        public ImportLevel Level { get; set; }

        /// <summary>
        /// Whether the measurement is editable.
        /// </summary>
        public bool IsEditable { get; set; }

        /// <summary>
        /// The measured sound levels.
        /// </summary>
        public double[] Data { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Newtonsoft.Json uses this public parameterless constructor, so a record without an
        /// IsEnabled value loads as enabled. Other flags default to false, and Level keeps its enum
        /// default.
        /// </summary>
        public DataMeasurement()
        {
            IsEnabled = true;
        }

        /// <summary>
        /// m must not be null. IsMax is not copied, so it stays false here, and a later InferLevel
        /// call then leaves the copied Level as it is.
        /// </summary>
        public DataMeasurement(Measurement m)
        {
            Filename = m.Filename;
            Is1ThirdOctave = m.Is1ThirdOctave;
            IsRt60 = m.IsRt60;
            Method = m.Method;
            IsEnabled = m.IsEnabled;
            MicCorrection = m.MicCorrection;
            Group = m.Block.Group;
            Position = m.Block.Position;

            StartTime = m.StartTime;
            EndTime = m.EndTime;
            DeviceSN = m.DeviceSN;
            MicType = m.MicType;
            MicSN = m.MicSN;
            Range = m.Range;
            Level = m.Level;
            IsEditable = m.IsEditable;

            Data = m.Data;
        }

        #endregion

        #region Public members

        /// <summary>
        /// Infers the import level of the measurement.
        /// </summary>
        public void InferLevel()
        {
            // Level is only ever raised to Max here. When IsMax is false, Level keeps whatever
            // value it already had.
            if (this.IsMax)
            {
                this.Level = ImportLevel.Max;
            }
        }

        #endregion
    }
}
