/*
 * Wraps one spectrum or reverberation-time curve as a bindable object that also owns the OxyPlot
 * LineSeries drawing it. The curve may come from a meter report, from saved data, from a
 * calculation or from a copy. Each constructor sets Level and the data before Filename and Block.
 * Filename derives Name from Level, and the Block setter pushes colour into the series and
 * rebuilds the block names and the Info text from the mapping. Calculation adds a type that picks
 * the series title, dash style and colour, and reduces Info to the title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TordeZo.BuildingAcoustics.Core.Data;
using TordeZo.BuildingAcoustics.Core.Mvvm;
using OxyPlot;
using OxyPlot.Series;

namespace TordeZo.BuildingAcoustics.Core
{
    public class Measurement : BindableBase, IComparable
    {
        private string _filename;
        /// <summary>
        /// A non-null filename also sets Name to its shortened form; a null filename leaves Name
        /// alone, so a constructor can set it separately.
        /// </summary>
        public string Filename
        {
            get => _filename;
            private set
            {
                _filename = value;
                if (_filename != null)
                    Name = Short(value);
            }
        }

        /// <summary>
        /// Order matters because Replace runs in sequence: "_RT60" must come before "_RT",
        /// otherwise "Hall_RT60" would lose only "_RT" and become "Hall60".
        /// </summary>
        private static readonly List<string> FilenameStrings = new List<string>
        {
            "_SLM", "_RTA_3rd_Report.txt", "_RTA_Oct_Report.txt", "_RT60", "_Spectrum_Report.txt", "_RT", "_Report.txt", "_SI"
        };

        /// <summary>
        /// Strips every known suffix and appends the level marker, so "Hall_RTA_3rd_Report.txt"
        /// with Level Max becomes "Hall LFmax"; Level must already be set when this runs.
        /// </summary>
        private string Short(string filename)
        {
            foreach (var str in FilenameStrings)
                filename = filename.Replace(str, string.Empty);
            if (Level == ImportLevel.Max)
                filename += " LFmax";
            if (Level == ImportLevel.E)
                filename += " LE";
            return filename;
        }
        
        private string _name;
        public string Name
        {
            get => _name;
            private set => SetProperty(ref _name, value);
        }
        
        /// <summary>
        /// The series points are built from these values once in InitData, so later changes to the
        /// array do not reach the plot.
        /// </summary>
        internal double[] Data { get; set; }

        private bool _is1ThirdOctave;
        public bool Is1ThirdOctave
        {
            get => _is1ThirdOctave;
            private set => SetProperty(ref _is1ThirdOctave, value);
        }
        
        private bool _isRt60;
        public bool IsRt60
        {
            get => _isRt60;
            private set => SetProperty(ref _isRt60, value);
        }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }
        
        private bool _micCorrection;
        public bool MicCorrection
        {
            get => _micCorrection;
            set => SetProperty(ref _micCorrection, value);
        }

         /// <summary>
         /// Created in InitData during construction; its Tag refers back to this measurement.
         /// </summary>
         public LineSeries Series { get; private set; }

        private OxyColor _color;
        public OxyColor Color
        {
            get => _color;
            // Also recolours the line and its markers, so Series must exist before Color is first
            // assigned, which the Block setter does.
            set
            {
                SetProperty(ref _color, value);
                Series.Color = _color;
                Series.MarkerStroke = _color;
            }
        }

        private Block _block;
        public Block Block
        {
            get => _block;
            // Takes the block's colour and recomputes both block names and Info from _mapping,
            // _angleOfIncidence and _measurementMethod. Those fields must be set before a
            // constructor assigns Block, and value must not be null.
            set
            {
                SetProperty(ref _block, value);
                Color = value.Color;
                BlockName = value.GetName(_mapping);
                BlockNameWithSubscript = value.GetNameWithSubscript(_mapping, _angleOfIncidence, _measurementMethod);
                Info = GetInfo();
            }
        }

        private string _blockName;
        public string BlockName
        {
            get => _blockName;
            private set => SetProperty(ref _blockName, value);
        }

        /// <summary>
        /// Indexes Groups.ResultsTitles without a ContainsKey check, so Block.Group must be one of
        /// its keys.
        /// </summary>
        public string GroupTitle => $"{BlockNameWithSubscript} ({Groups.ResultsTitles[Block.Group]})";

        private string _blockNameWithSubscript;
        public string BlockNameWithSubscript
        {
            get => _blockNameWithSubscript;
            // Also raises a change for GroupTitle, since that text is built from this name.
            private set
            {
                SetProperty(ref _blockNameWithSubscript, value);
                OnPropertyChanged(nameof(GroupTitle));
            }
        }

        private Mapping _mapping;

        /// <summary>
        /// Replaces the mapping after construction; Block must already be set because both names
        /// and Info are recomputed from it.
        /// </summary>
        public void SetMapping(Mapping mapping)
        {
            _mapping = mapping;
            BlockName = Block.GetName(_mapping);
            BlockNameWithSubscript = Block.GetNameWithSubscript(_mapping, _angleOfIncidence, _measurementMethod);
            Info = GetInfo();
        }

        private DateTime _startTime;
        public DateTime StartTime
        {
            get => _startTime;
            private set => SetProperty(ref _startTime, value);
        }

        private DateTime _endTime;
        public DateTime EndTime
        {
            get => _endTime;
            private set => SetProperty(ref _endTime, value);
        }

        /// <summary>
        /// These strings are read-only after construction; constructors that do not receive them
        /// leave them null.
        /// </summary>
        public string DeviceSN { get; }
        public string MicType { get; }
        public string MicSN { get; }
        public string Range { get; }
        public string Method { get; }
        public ImportLevel Level { get; }  
        public bool IsEditable { get; }

        private string _info;
        public string Info
        {
            get => _info;
            private set => SetProperty(ref _info, value);
        }

        /// <summary>
        /// Builds the multi-line info text. Special import groups show only name, serial number and
        /// assignment. Other groups add microphone, kind of measurement, level, resolution, range,
        /// times and assignment, and skip empty microphone and range entries.
        /// </summary>
        protected virtual string GetInfo()
        {
            var builder = new StringBuilder();            
            builder.AppendLine(Name);
            builder.Append("SNo.:\t\t");
            builder.AppendLine(DeviceSN);

            if (Groups.IsSpecialImport(Block.Group))
            {
                builder.Append("Assigned:\t");
                builder.Append(BlockName);
            }
            else
            {
                if (!string.IsNullOrEmpty(MicType))
                {
                    builder.Append("Microphone:\t");
                    builder.AppendLine(MicType + ": " + MicSN);
                    if (MicCorrection)
                    {
                        builder.Append("\t\t");
                        builder.AppendLine(Properties.Resources.Text_CorrectionApplied);
                    }
                }
                builder.Append("Measurement:\t");
                // RT60 data shows Method, or "RT" when Method is empty; spectra show "Spectrum".
                builder.AppendLine(IsRt60 ? string.IsNullOrEmpty(Method) ? "RT" : Method : "Spectrum");
                if (!IsRt60)
                {
                    builder.Append("Level:\t\t");
                    builder.AppendLine(Level == ImportLevel.Max ? "LFmax" : Level == ImportLevel.E ? "LE" : "Leq");
                }
                builder.Append("Resolution:\t");
                builder.AppendLine(Is1ThirdOctave ? "1/3 Octave" : "1/1 Octave");
                if (!string.IsNullOrEmpty(Range))
                {
                    builder.Append("Range:\t\t");
                    builder.AppendLine(Range);
                }
                builder.Append("Start:\t\t");
                builder.AppendLine(StartTime.ToString("yyyy-MM-dd, HH:mm:ss"));
                builder.Append("End:\t\t");
                builder.AppendLine(EndTime.ToString("yyyy-MM-dd, HH:mm:ss"));

                // Unassigned blocks get one of two texts, chosen by resolution, in place of the
                // Assigned line.
                if (Block.Group == Group.NA)
                    builder.Append(Is1ThirdOctave ? Properties.Resources.Body_GetInfoNotAssigned : Properties.Resources.Body_GetInfoNotAssignable);
                else
                {
                    builder.Append("Assigned:\t");
                    builder.Append(BlockName);
                }

                // The edited note goes on its own line, because the assignment text before it is
                // appended without a line break.
                if (IsEditable)
                {
                    builder.AppendLine();
                    builder.Append(Properties.Resources.Text_EditedMeasurement);
                }
            }                                         
            return builder.ToString();
        }

        /// <summary>
        /// Import path: applies the microphone correction to spectra only, then builds the block
        /// from the filename with spaces removed.
        /// </summary>
        internal Measurement(ParsedMeasurement parsedMeasurement, Mapping mapping, DataMicrophoneCorrection micCorrection)
        {
            Level = parsedMeasurement.Level;
            Filename = parsedMeasurement.Name;

            // data is the same array as parsedMeasurement.Data, so the correction below changes
            // the parsed object's values in place; micCorrection.Values must be at least as long
            // as data.
            var data = parsedMeasurement.Data;
            if(micCorrection != null && !parsedMeasurement.IsRt60)
            {
                MicCorrection = true;
                for (var i = 0; i < data.Length; i++)
                    data[i] += micCorrection.Values[i];
            }

            InitData(parsedMeasurement.Is1ThirdOctave, data);
            
            IsRt60 = parsedMeasurement.IsRt60;
            IsEnabled = true;

            StartTime = parsedMeasurement.StartDateTime;
            EndTime = parsedMeasurement.EndDateTime;
            DeviceSN = parsedMeasurement.DeviceSN;
            MicType = parsedMeasurement.MicType;
            MicSN = parsedMeasurement.MicSN;
            Range = parsedMeasurement.Range;
            Method = parsedMeasurement.Method;

            IsEditable = false;

            // Set before Block so the Block setter resolves names with this mapping.
            _mapping = mapping;
            Block = new Block(parsedMeasurement.IsRt60, parsedMeasurement.Is1ThirdOctave, Filename.Replace(" ", string.Empty), _mapping);
        }

        internal Measurement(DataMeasurement dm, Mapping mapping)
        {
            Level = dm.Level;
            Filename = dm.Filename;
            // Saved special-import entries without a filename get a fixed name. The
            // airborne-difference group gets the airborne-difference text; any other special group
            // gets the reference-level text.
            if (dm.Filename == null && Groups.IsSpecialImport(dm.Group))
                Name = dm.Group == Blocks.AirborneDifference.Group ? Properties.Resources.Body_AirborneDifference : Properties.Resources.Body_ReferenceLevel;

            InitData(dm.Is1ThirdOctave, dm.Data);

            IsRt60 = dm.IsRt60;         
            IsEnabled = dm.IsEnabled;
            MicCorrection = dm.MicCorrection;
            
            StartTime = dm.StartTime;
            EndTime = dm.EndTime;
            DeviceSN = dm.DeviceSN;
            MicType = dm.MicType;
            MicSN = dm.MicSN;
            Range = dm.Range;
            Method = dm.Method;

            IsEditable = dm.IsEditable;

            _mapping = mapping;
            Block = new Block(dm.Group, dm.Position);
        }

        /// <summary>
        /// Only the calculation constructor sets these; the other constructors leave them at their
        /// defaults, which the Block setter still passes to GetNameWithSubscript.
        /// </summary>
        private readonly int _angleOfIncidence;
        private readonly MeasurementMethod _measurementMethod;
        /// <summary>
        /// Calculation path: Name is set directly, so no filename shortening happens and Filename
        /// stays null. The data is treated as 1/3 octave, and the maximal start and end times place
        /// these after other entries with the same DeviceSN in CompareTo.
        /// </summary>
        internal Measurement(string name, Mapping mapping, Block block, double[] data, int angleOfIncidence, MeasurementMethod measurementMethod)
        {
            Name = name;

            InitData(true, data);
            
            // Only group T2 counts as reverberation time here.
            IsRt60 = block.Group == Group.T2;
            IsEnabled = true;

            StartTime = DateTime.MaxValue;
            EndTime = DateTime.MaxValue;
            
            _mapping = mapping;
            _angleOfIncidence = angleOfIncidence;
            _measurementMethod = measurementMethod;
            Block = block;
        }

        /// <summary>
        /// Public form that passes the name through the Filename setter, so known report suffixes
        /// are stripped, and records a device serial number; the data is again treated as 1/3
        /// octave.
        /// </summary>
        public Measurement(string name, Mapping mapping, Block block, double[] data, string deviceSN)
        {
            Filename = name;

            InitData(true, data);
            
            IsRt60 = block.Group == Group.T2;
            IsEnabled = true;

            StartTime = DateTime.MaxValue;
            EndTime = DateTime.MaxValue;
            DeviceSN = deviceSN;

            _mapping = mapping;
            Block = block;
        }

        /// <summary>
        /// Copy for an edited curve: keeps all metadata of m and marks it editable. It gets a new
        /// Block with the same group and position, so the two do not share a Block instance.
        /// </summary>
        internal Measurement(Measurement m, string newName, double[] newData)
        {
            Level = m.Level;
            Filename = newName;

            // Resolution is inferred from length: 21 values mean 1/3 octave, any other length 1/1
            // octave.
            InitData(newData.Length == 21, newData);
            
            IsRt60 = m.IsRt60;
            IsEnabled = m.IsEnabled;
            MicCorrection = m.MicCorrection;

            StartTime = m.StartTime;
            EndTime = m.EndTime;       
            DeviceSN = m.DeviceSN;
            MicType = m.MicType;
            MicSN = m.MicSN;
            Range = m.Range;
            Method = m.Method;
                        
            IsEditable = true;

            _mapping = m._mapping;
            Block = new Block(m.Block.Group, m.Block.Position);
        }

        /// <summary>
        /// Points use the band index as x and the value as y, so the x axis counts bands, not
        /// frequencies; null data gives an empty series.
        /// </summary>
        private void InitData(bool is1ThirdOctave, double[] data)
        {
            Data = data;
            
            Series = new LineSeries
            {
                Tag = this,
                StrokeThickness = 1,
                CanTrackerInterpolatePoints = false,
            };
            if(Data != null)
                Series.Points.AddRange(Data.Select((t, i) => new DataPoint(i, t)));

            Is1ThirdOctave = is1ThirdOctave;
            // 1/1 octave curves get cross markers; MarkerStroke takes the current Color here and
            // is updated later by the Color setter.
            if (!Is1ThirdOctave)
            {
                Series.MarkerType = MarkerType.Cross;
                Series.MarkerSize = 3;
                Series.MarkerStroke = Color;
            }            
        }

        /// <summary>
        /// Results show only their name; other entries add the block name.
        /// </summary>
        internal string GetTitle()
        {
            return !IsResult ? $"{Name} {BlockName}" : $"{Name}";
        }

        /// <summary>
        /// True for a group that has a results title, at position 0, excluding the
        /// airborne-difference and reference-level names that special imports use.
        /// </summary>
        internal bool IsResult => Groups.ResultsTitles.ContainsKey(Block.Group) && Block.Position == 0 && Name != Properties.Resources.Body_AirborneDifference && Name != Properties.Resources.Body_ReferenceLevel;

        /// <summary>
        /// A non-Measurement argument becomes null through as and so compares as 1.
        /// </summary>
        public int CompareTo(object obj)
        {
            return CompareTo(obj as Measurement);
        }

        /// <summary>
        /// Orders by device serial number (ordinal), then by start time, and null sorts before any
        /// instance. For example, SN "A" at 10:00 comes before "A" at 11:00, which comes before "B"
        /// at 09:00.
        /// </summary>
        public int CompareTo(Measurement m)
        {
            if (m == null)
                return 1;
            var serialNumberCompareTo = string.Compare(DeviceSN, m.DeviceSN, StringComparison.Ordinal);
            return serialNumberCompareTo == 0 ? DateTime.Compare(StartTime, m.StartTime) : serialNumberCompareTo;
        }
    }
    
    /// <summary>
    /// A measurement produced by a calculation; its type selects the display name and plot styling.
    /// </summary>
    public class Calculation : Measurement
    {
        /// <summary>
        /// Name templates per type, formatted with calculationNameParameter; types missing here,
        /// such as Result, BeforeFlanking and Level, take the block name instead.
        /// </summary>
        private static readonly Dictionary<CalculationType, string> CalculationNames = new Dictionary<CalculationType, string>
        {
            { CalculationType.Average, Properties.Resources.Body_Average },
            { CalculationType.Difference, Properties.Resources.Body_Difference },
            { CalculationType.LowFrequency, Properties.Resources.Body_LowFrequencyCorrected },
            { CalculationType.Background, Properties.Resources.Body_BackgroundCorrected },
            { CalculationType.ShiftedReference, Properties.Resources.Body_ShiftedReference },
            { CalculationType.Max, Properties.Resources.Body_Max },
            { CalculationType.BackgroundMax, Properties.Resources.Body_BackgroundCorrectedMax },
            { CalculationType.AirborneDifference, Properties.Resources.Body_AirborneDifference },
            { CalculationType.AttenuatedAirborne, Properties.Resources.Body_AttenuatedAirborne },
            { CalculationType.Airborne, Properties.Resources.Body_Airborne },
            { CalculationType.Reference, Properties.Resources.Body_ReferenceLevel },
            { CalculationType.AfterFlanking, Properties.Resources.Body_Result },
            { CalculationType.Delta, Properties.Resources.Body_Result },
        };

        internal CalculationType Type { get; private set; }

        internal List<Measurement> Children { get; private set; } = new List<Measurement>();

        /// <summary>
        /// Dash patterns assigned to Series.Dashes by InitType, each shared by several calculation
        /// types.
        /// </summary>
        private readonly double[] _longDashes = { 0, 10, 10, 0 };
        private readonly double[] _shortDashes = { 0, 2.5, 5, 12.5 };
        private readonly double[] _mediumDashes = { 5, 5 };

        /// <summary>
        /// The base constructor runs first, so InitType can read BlockName and
        /// BlockNameWithSubscript and override the colour the Block setter applied.
        /// </summary>
        internal Calculation(CalculationType type, Block block, double[] data, Mapping mapping, string calculationNameParameter = "", int angleOfIncidence = 45, MeasurementMethod measurementMethod = MeasurementMethod.ElementLoudspeaker) 
            : base(CalculationNames.ContainsKey(type) ? string.Format(CalculationNames[type], calculationNameParameter) : block.GetName(mapping), mapping, block, data, angleOfIncidence, measurementMethod)
        {
            InitType(type);
        }

        private void InitType(CalculationType type)
        {
            Type = type;
            // Types without a case, such as Average, Difference and Max, keep a solid line, the
            // block colour and no title; AfterFlanking and Delta change only the colour.
            switch (Type)
            {
                case CalculationType.LowFrequency:
                    Series.Title = Name;
                    Series.LineStyle = LineStyle.Dash;
                    Series.Dashes = _longDashes;
                    break;
                case CalculationType.Background:
                case CalculationType.BackgroundMax:
                    Series.Title = Name;
                    Series.LineStyle = LineStyle.Dash;
                    Series.Dashes = _shortDashes;
                    break;
                case CalculationType.Airborne:
                    Series.Title = Name;
                    Series.LineStyle = LineStyle.Dash;
                    Series.Dashes = _longDashes;
                    break;
                case CalculationType.Result:
                    Series.Title = BlockNameWithSubscript;
                    break;
                case CalculationType.AirborneDifference:
                    Series.Title = Name;
                    break;
                case CalculationType.AttenuatedAirborne:
                    Series.Title = Name;
                    Color = OxyColors.DarkGray;
                    break;
                case CalculationType.ShiftedReference:
                    Series.Title = Name;
                    Series.LineStyle = LineStyle.Dash;
                    Series.Dashes = _mediumDashes;
                    break;
                case CalculationType.Reference:
                    Series.Title = $"{Name} {BlockName}";
                    break;
                case CalculationType.BeforeFlanking:
                    Series.Title = BlockNameWithSubscript;
                    Color = OxyColors.Brown;
                    Series.LineStyle = LineStyle.Dash;
                    Series.Dashes = _longDashes;
                    break;
                case CalculationType.AfterFlanking:
                case CalculationType.Delta:
                    Color = OxyColors.Brown;
                    break;
                case CalculationType.Level:
                    Series.Title = BlockNameWithSubscript;
                    // Brown at alpha 100 of 255, so the level curve is drawn semi-transparent.
                    Color = OxyColor.FromAColor(100, OxyColors.Brown);
                    break;
            }
        }

        /// <summary>
        /// Info for calculations is just the title; the base constructor already calls this
        /// override when it assigns Block.
        /// </summary>
        protected override string GetInfo()
        {
            return GetTitle();
        }
    }
}
