/*
 * Turns text reports from sound level meters into lists of ParsedMeasurement objects, and offers
 * one static entry point that checks the header of a sound-insulation report. Parse reads the
 * first line to pick the report kind. It then gathers tab-indented "key: value" header lines into
 * a dictionary up to the results marker, and stores device, microphone, resolution, range,
 * append-mode and time settings in fields. Next it hands the same reader to one of five row
 * parsers, which read the result table using those fields and a culture whose decimal separator
 * was set from the mic sensitivity text. PreParseXl3Si runs on its own: it collects header
 * properties and checksum text, checks the checksum against the device serial, and returns an
 * Xl3SiProperties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core
{
    /// <summary>
    /// An instance carries state from a Parse call: Parse writes the fields below and the row
    /// parsers read them. Afterwards ParsedMeasurementList, DeviceSN, Start and End hold the
    /// results.
    /// </summary>
    internal class Parser
    {
        #region Public properties

        /// <summary>
        /// Serial taken from the second comma-separated part of the Device Info property, with
        /// "SNo. " removed; for example "x, SNo. 12345" gives "12345".
        /// </summary>
        internal string DeviceSN { get; private set; }
        /// <summary>
        /// Holds the raw Start property text when the header carries times. Otherwise it is
        /// rewritten after parsing from the last measurement as "yyyy-MM-dd, HH:mm:ss".
        /// </summary>
        internal string Start { get; private set; }
        /// <summary>
        /// Filled like Start, but from the End or Stop property.
        /// </summary>
        internal string End { get; private set; }

        #endregion

        #region Fields

        /// <summary>
        /// A private copy of the invariant culture, so Parse can change its decimal separator
        /// without touching the shared invariant instance. Every number and date parsed by instance
        /// methods goes through it.
        /// </summary>
        private readonly CultureInfo _culture;

        /// <summary>
        /// Offset from a matched header column to the first third-octave value. ParseRtaXl3 and the
        /// append-mode parser add it to that column, and ParseRtaXl2 adds one more for its leading
        /// id column.
        /// </summary>
        internal const int START_INDEX_RTA_XL2 = 9;
        /// <summary>
        /// Number of leading columns skipped before the repeated per-band header groups in
        /// ParseRt60Xl3; band values start at this column.
        /// </summary>
        internal const int START_INDEX_RT60_XL3 = 5;
        /// <summary>
        /// Column index of the first of the 21 band values in each ParseXl3Si row.
        /// </summary>
        internal const int START_INDEX_XL3SI = 7;

        private bool _isRt60;
        private bool _isXl3Si;

        private string _micType;
        private string _micSN;

        /// <summary>
        /// Set only for isXl2 RTA reports, from "Append mode" == "ON", and false for every other
        /// kind. It routes row parsing and decides where Start and End come from.
        /// </summary>
        private bool _isAppendMode;

        /// <summary>
        /// True only when Resolution is exactly "1/3 Octave". Otherwise rows are read as seven
        /// values spread over the 21-slot array.
        /// </summary>
        private bool _is1ThirdOctave;

        /// <summary>
        /// Assigned only for isXl2 reports; for other reports null is passed on to each
        /// ParsedMeasurement.
        /// </summary>
        private string _range;

        /// <summary>
        /// Result of Parse; it stays null until Parse succeeds.
        /// </summary>
        internal List<ParsedMeasurement> ParsedMeasurementList;

        #endregion

        #region Constant Fields

        /// <summary>
        /// Added to the column loop index after a matched third-octave block, so scanning resumes
        /// past that block's columns.
        /// </summary>
        internal const int RTA_CARDINALITY = 36;

        private const string RTA_FIRST_LINE_XL2 = "XL2 Sound Level Meter RTA Reporting";
        private const string RT60_FIRST_LINE_XL2 = "XL2 RT60 Reporting";

        private const string RTA_FIRST_LINE_XL3 = "XL3 Spectrum Report";
        private const string RT60_FIRST_LINE_XL3 = "XL3 RT Report";

        private const string FIRST_LINE_XL3SI = "XL3 Sound Insulation Report";

        private const string RTA_RESULTS_STRING_XL2 = "# RTA Results";
        private const string RT60_RESULTS_STRING_XL2 = "# RT60 Average Results";

        private const string RTA_RESULTS_STRING_XL3 = "# Spectrum Results";
        private const string RT60_RESULTS_STRING_XL3 = "# RT Results";

        private const string RESULTS_STRING_XL3SI = "# Results";

        private const string DEVICE_INFO_STRING = "Device Info";
        private const string MIC_TYPE_STRING = "Mic Type";
        private const string MIC_SENSITIVITY_STRING = "Mic Sensitivity";
        private const string APPEND_MODE_STRING = "Append mode";
        private const string RESOLUTION_STRING = "Resolution";
        private const string RANGE_STRING = "Range";
        private const string START_TIME_STRING = "Start";
        private const string END_TIME_STRING_XL2 = "End";
        private const string END_TIME_STRING_XL3 = "Stop";

        private const string RT60_METHOD_STRING = "Reverberation Time Method";

        private const string T30_STRING = "T30";
        private const string T20_STRING = "T20";

        /// <summary>
        /// Marks the end of the text covered by the checksum in PreParseXl3Si; the checksum value
        /// is on the following line.
        /// </summary>
        private const string CHECKSUM_STRING = "#CheckSum";

        private const string COMMA_SEPARATOR = ",";
        private const string DOT_SEPARATOR = ".";

        /// <summary>
        /// Separator for both header lines and table columns; header property lines must start with
        /// it.
        /// </summary>
        private const char SEPARATOR = '\t';
        private const char COLON = ':';

        internal const char COMMA_SEPARATOR_CHAR = ',';

        #endregion

        /// <summary>
        /// Accepted measurement-id strings from GetMidStrings. The RTA parsers that read per-row
        /// descriptions refill it for each row, because the name they pass includes that
        /// description.
        /// </summary>
        private List<string> _midStrings;
        private readonly string _filename;
        private readonly Mapping _mapping;
        private readonly ImportLevel _importLevel;

        /// <summary>
        /// Format strings with one placeholder for the name of the missing or unreadable item.
        /// </summary>
        private static readonly string NOT_FOUND = Resources.Error_Parser_NotFound;
        private static readonly string ERROR_PARSING = Resources.Error_Parser_ErrorParsing;

        internal Parser(string filename, Mapping mapping, ImportLevel importLevel)
        {
            _culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            _filename = filename;
            _mapping = mapping;
            _importLevel = importLevel;
        }

        /// <summary>
        /// Reads the whole report from sr in one pass. It throws InvalidDataException or
        /// ArgumentException on a wrong first line, a missing results marker, a missing required
        /// property or an unparsable value. isXl2 and isXl3Si choose the accepted first lines and
        /// the results marker, while the RT60 flag comes from the first line itself.
        /// </summary>
        internal void Parse(TextReader sr, bool isXl2, bool isXl3Si)
        {
            string str;
            string[] splitted;

            var line = sr.ReadLine();

            // With isXl2 the line must begin with one of the two isXl2 headings, with neither flag
            // with one of the two other headings, and with only isXl3Si with the insulation
            // heading. StartsWith allows trailing text after the heading.
            if (line == null ||
                ((isXl2 && !line.StartsWith(RTA_FIRST_LINE_XL2) && !line.StartsWith(RT60_FIRST_LINE_XL2))
                  || (!isXl2 && !isXl3Si && !line.StartsWith(RTA_FIRST_LINE_XL3) && !line.StartsWith(RT60_FIRST_LINE_XL3))
                  || (!isXl2 & isXl3Si && !line.StartsWith(FIRST_LINE_XL3SI))))
                throw new InvalidDataException(Resources.Error_Parser_InvalidFirstLine);

            _isXl3Si = isXl3Si;
            _isRt60 = line.StartsWith(RT60_FIRST_LINE_XL2) || line.StartsWith(RT60_FIRST_LINE_XL3);

            var props = new Dictionary<string, string>();

            // Picks the results marker: isXl3Si wins, then the device family, then RT60 versus
            // RTA. The header loop below stops at the first line starting with it.
            var resultString = _isXl3Si ? RESULTS_STRING_XL3SI : isXl2 ? _isRt60 ? RT60_RESULTS_STRING_XL2 : RTA_RESULTS_STRING_XL2 : _isRt60 ? RT60_RESULTS_STRING_XL3 : RTA_RESULTS_STRING_XL3;

            while ((str = sr.ReadLine()) != null && !str.StartsWith(resultString))
            {
                // Only lines beginning with a tab count as properties; empty lines and all other
                // lines are skipped.
                if (str == string.Empty || str[0] != SEPARATOR)
                    continue;

                var key = str.Trim(SEPARATOR).Split(SEPARATOR);
                if (key.Length < 2) continue;

                // For "\tResolution:\t1/3 Octave" the key becomes "Resolution" and the value "1/3
                // Octave". A repeated key keeps its last value, and a line without a second field
                // is ignored.
                props[key[0].Trim().TrimEnd(COLON)] = key[1].Trim();
            }

            // Reaching the end of input without the marker means no table follows.
            if (str == null)
                throw new InvalidDataException(string.Format(NOT_FOUND, resultString));

            if (!props.ContainsKey(MIC_SENSITIVITY_STRING))
                throw new ArgumentException(string.Format(NOT_FOUND, MIC_SENSITIVITY_STRING));
            // The mic sensitivity text decides the decimal separator for every later number: a dot
            // anywhere in it selects ".", and otherwise "," is used, so "42,5 mV/Pa" gives a
            // comma. This must happen before any row parser calls ParseValue.
            _culture.NumberFormat.NumberDecimalSeparator =
                props[MIC_SENSITIVITY_STRING].Contains(DOT_SEPARATOR) ? DOT_SEPARATOR : COMMA_SEPARATOR;

            if (!props.ContainsKey(DEVICE_INFO_STRING))
                throw new ArgumentException(string.Format(NOT_FOUND, DEVICE_INFO_STRING));

            splitted = props[DEVICE_INFO_STRING].Split(COMMA_SEPARATOR_CHAR);
            if (splitted.Length < 2)
                throw new ArgumentException(string.Format(ERROR_PARSING, DEVICE_INFO_STRING));

            try
            {
                DeviceSN = splitted[1].Trim().Replace("SNo. ", string.Empty);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format(ERROR_PARSING, DEVICE_INFO_STRING), ex);
            }

            // Mic Type is optional, and without it _micType and _micSN stay null. When present, it
            // must contain a comma or parsing stops.
            if (props.ContainsKey(MIC_TYPE_STRING))
            {
                splitted = props[MIC_TYPE_STRING].Split(COMMA_SEPARATOR_CHAR);
                if (splitted.Length < 2)
                    throw new ArgumentException(string.Format(ERROR_PARSING, MIC_TYPE_STRING));

                try
                {
                    // The first part loses one fixed prefix string and the second loses "SNo. ".
                    _micType = splitted[0].Trim().Replace("TordeZo ", string.Empty);
                    _micSN = splitted[1].Trim().Replace("SNo. ", string.Empty);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(string.Format(ERROR_PARSING, MIC_TYPE_STRING), ex);
                }
            }

            if (!props.ContainsKey(RESOLUTION_STRING))
                throw new InvalidDataException(string.Format(NOT_FOUND, RESOLUTION_STRING));
            _is1ThirdOctave = props[RESOLUTION_STRING] == "1/3 Octave";

            // Range and Append mode are required only for isXl2 reports, and Append mode only for
            // their RTA kind.
            if (isXl2)
            {
                if (!props.ContainsKey(RANGE_STRING))
                    throw new InvalidDataException(string.Format(NOT_FOUND, RANGE_STRING));
                _range = props[RANGE_STRING];

                if (!_isRt60)
                {
                    if (!props.ContainsKey(APPEND_MODE_STRING))
                        throw new InvalidDataException(string.Format(NOT_FOUND, APPEND_MODE_STRING));
                    _isAppendMode = props[APPEND_MODE_STRING] == "ON";
                }
            }

            // Stays empty except for insulation reports, whose method text is given to every
            // measurement from ParseXl3Si.
            var rt60Method = string.Empty;
            if (_isXl3Si)
            {
                if (!props.ContainsKey(RT60_METHOD_STRING))
                    throw new InvalidDataException(string.Format(NOT_FOUND, RT60_METHOD_STRING));
                rt60Method = props[RT60_METHOD_STRING];
            }

            // Placeholders only. In every branch that passes them to a row parser, the block below
            // has already replaced them with parsed header times.
            var startDateTime = DateTime.MinValue;
            var endDateTime = DateTime.MaxValue;

            // Header times are read for isXl2 reports outside append mode, and for the other
            // family's RT60 and insulation reports, which name the end property "Stop". Both texts
            // go through DateTime.Parse with _culture, and a failure in either is wrapped in
            // InvalidDataException.
            if (isXl2 && !_isAppendMode || !isXl2 && (_isRt60 || _isXl3Si))
            {
                if (!props.ContainsKey(START_TIME_STRING))
                    throw new InvalidDataException(string.Format(NOT_FOUND, START_TIME_STRING));

                try
                {
                    Start = props[START_TIME_STRING];
                    startDateTime = DateTime.Parse(Start, _culture);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException(string.Format(ERROR_PARSING, START_TIME_STRING), ex);
                }

                var endTimeString = isXl2 ? END_TIME_STRING_XL2 : END_TIME_STRING_XL3;
                if (!props.ContainsKey(endTimeString))
                    throw new InvalidDataException(string.Format(NOT_FOUND, endTimeString));

                try
                {
                    End = props[endTimeString];
                    endDateTime = DateTime.Parse(End, _culture);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException(string.Format(ERROR_PARSING, endTimeString), ex);
                }
            }

            // The insulation flag is checked before RT60, and append mode can only be true for
            // isXl2 RTA reports.
            if (_isXl3Si)
            {
                ParsedMeasurementList = ParseXl3Si(sr, rt60Method);
            }
            else if (_isRt60)
            {
                ParsedMeasurementList = isXl2
                    ? ParseRt60Xl2(sr, startDateTime, endDateTime)
                    : ParseRt60Xl3(sr, startDateTime, endDateTime);
            }
            else if (_isAppendMode)
            {
                ParsedMeasurementList = ParseRtaAppendModeXl2(sr);
            }
            else
            {
                ParsedMeasurementList = isXl2 ? ParseRtaXl2(sr, startDateTime, endDateTime) : ParseRtaXl3(sr);
            }

            // These are exactly the cases that skipped header times above, so Start and End come
            // from the last measurement's own times. Last() cannot fail here, because both row
            // parsers used in these cases throw rather than return an empty list.
            if (isXl2 && _isAppendMode || !isXl2 && !_isRt60 && !_isXl3Si)
            {
                var lastPm = ParsedMeasurementList.Last();
                Start = lastPm.StartDateTime.ToString("yyyy-MM-dd, HH:mm:ss");
                End = lastPm.EndDateTime.ToString("yyyy-MM-dd, HH:mm:ss");
            }
        }

        /// <summary>
        /// Reads an isXl2 RTA table in which each row is one measurement id followed by its band
        /// values. It returns one measurement per row whose id GetMidStrings accepts, all sharing
        /// the header start and end times.
        /// </summary>
        private List<ParsedMeasurement> ParseRtaXl2(TextReader sr, DateTime startDateTime, DateTime endDateTime)
        {
            // The header and units rows are required, but their content is not used.
            var line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Headers"));

            line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Units"));

            _midStrings = GetMidStrings(_filename, _mapping, _importLevel);
            var ret = new List<ParsedMeasurement>();

            // Rows are read until a blank line or the end of input.
            while ((line = sr.ReadLine()) != null && line.Trim() != string.Empty)
            {
                var values = line.Trim().Split(SEPARATOR);
                var mid = values[0].Trim();
                // Rows with ids outside _midStrings are skipped. An id ending in "max" becomes
                // Max, one ending in "E" becomes E, and any other becomes Eq.
                if (!_midStrings.Contains(mid))
                    continue;

                var importLevel = mid.EndsWith("max") ? ImportLevel.Max : mid.EndsWith("E") ? ImportLevel.E : ImportLevel.Eq;

                var cnvrtd = new double[21];
                // Third-octave rows fill all 21 slots from column START_INDEX_RTA_XL2 + 1 onward.
                // Each value is converted by Const.ConvertToZWeighting with the id and slot index.
                if (_is1ThirdOctave)
                {
                    for (var i = 0; i < 21; i++)
                        cnvrtd[i] = Const.ConvertToZWeighting(mid, i, ParseValue(values[START_INDEX_RTA_XL2 + i + 1]));
                }
                else
                {
                    // Octave rows take seven values from columns 4 to 10 and place them at slots
                    // 1, 4, 7, ..., 19, leaving the slots beside them NaN; for i = 2 the value in
                    // column 6 lands in slot 7.
                    for (var i = 0; i < 7; i++)
                    {
                        cnvrtd[3 * i] = double.NaN;
                        cnvrtd[3 * i + 1] = Const.ConvertToZWeighting(mid, 3 * i + 1, ParseValue(values[i + 3 + 1]));
                        cnvrtd[3 * i + 2] = double.NaN;
                    }
                }

                var pm = new ParsedMeasurement(_filename, _isRt60,
                    DeviceSN, _micType, _micSN, _is1ThirdOctave, _range,
                    importLevel, startDateTime, endDateTime, string.Empty, cnvrtd, null);
                ret.Add(pm);
            }

            // Name used in the error message: the first accepted id, or the first and fourth
            // joined by '/' when the list does not have exactly three entries, in which case it
            // needs at least four.
            var name = _midStrings.Count == 3 ? _midStrings[0] : _midStrings[0] + '/' + _midStrings[3];
            if (!ret.Any())
                throw new InvalidDataException(string.Format(NOT_FOUND, name));

            return ret;
        }

        /// <summary>
        /// Reads a table in which each row is one recording with description, date, time and
        /// duration, and each accepted header column starts a block of band values. It produces one
        /// measurement per row and matched block.
        /// </summary>
        private List<ParsedMeasurement> ParseRtaXl3(TextReader sr)
        {
            var line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Headers"));

            // Header names locate measurement ids by column; the frequency and units rows below
            // are only checked for presence.
            var headers = line.Split(SEPARATOR).Select(x => x.Trim()).ToList();

            line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Frequencies"));

            line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Units"));

            var ret = new List<ParsedMeasurement>();

            while ((line = sr.ReadLine()) != null && line.Trim() != string.Empty)
            {
                var values = line.Split(SEPARATOR).Select(x => x.Trim()).ToList();
                var description = values[1];

                // Start joins the date and time columns as "date, time", and the end is start plus
                // the duration in column 5 parsed as a TimeSpan.
                var st = values[3] + ", " + values[4];
                var t = values[5];

                var startTime = DateTime.Parse(st, _culture);
                var endTime = startTime + TimeSpan.Parse(t, _culture);

                // Refilled per row because, with ImportLevel.Max, the accepted ids depend on the
                // group that Block derives from the file name plus description.
                _midStrings = GetMidStrings(_filename + " " + description, _mapping, _importLevel);

                // A matched column starts the block to read, and i then jumps past it. A
                // third-octave match at i = 10 reads columns 19 to 39 and scanning resumes at 47.
                // An octave match reads columns i + 3 to i + 9 and resumes at i + 13.
                for (var i = 1; i < headers.Count; i++)
                {
                    var mid = headers[i].Trim();
                    if (!_midStrings.Contains(mid))
                        continue;

                    var importLevel = mid.EndsWith("max") ? ImportLevel.Max : mid.EndsWith("E") ? ImportLevel.E : ImportLevel.Eq;

                    var cnvrtd = new double[21];
                    if (_is1ThirdOctave)
                    {
                        for (var j = 0; j < 21; j++)
                            cnvrtd[j] = Const.ConvertToZWeighting(mid, j, ParseValue(values[j + START_INDEX_RTA_XL2 + i]));
                        i += RTA_CARDINALITY;
                    }
                    else
                    {
                        for (var j = 0; j < 7; j++)
                        {
                            cnvrtd[3 * j] = double.NaN;
                            cnvrtd[3 * j + 1] = Const.ConvertToZWeighting(mid, 3 * j + 1, ParseValue(values[j + 3 + i]));
                            cnvrtd[3 * j + 2] = double.NaN;
                        }
                        i += 12;
                    }

                    var pm = new ParsedMeasurement(_filename + " " + description, _isRt60,
                        DeviceSN, _micType, _micSN, _is1ThirdOctave, _range,
                        importLevel, startTime, endTime, string.Empty, cnvrtd, null);
                    ret.Add(pm);
                }

                // Checked after every row, so the first row must yield at least one measurement or
                // parsing stops, naming the expected id. Once any row has produced one, later rows
                // without a match pass without error.
                var name = _midStrings.Count == 3 ? _midStrings[0] : _midStrings[0] + '/' + _midStrings[3];
                if (!ret.Any())
                    throw new InvalidDataException(string.Format(NOT_FOUND, name));
            }

            // Reached only when the table has no data row at all.
            if (!ret.Any())
                throw new InvalidDataException(Resources.Error_Parser_NoData);

            return ret;
        }

        /// <summary>
        /// Reads an isXl2 RT60 table holding one value per band row, and returns a single Eq
        /// measurement carrying the header times.
        /// </summary>
        private List<ParsedMeasurement> ParseRt60Xl2(TextReader sr, DateTime startDateTime, DateTime endDateTime)
        {
            // The line right after the marker is skipped without any check.
            sr.ReadLine();

            var line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RT60 Headers"));

            // T30 is chosen when the header line mentions it anywhere; otherwise T20 is assumed
            // without further checking.
            var rt60Method = line.Contains(T30_STRING) ? T30_STRING : T20_STRING;

            if (string.IsNullOrEmpty(sr.ReadLine()))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RT60 Units"));

            // One input row is read per band: 21 rows for third-octave, seven for octave. In
            // octave mode the index moves three per row: with i = 0 the first row fills slot 1,
            // slots 0 and 2 become NaN, and the next row goes to slot 4, up to slot 19.
            var cnvrtd = new double[21];
            for (var i = 0; i < 21; i++)
            {
                if (!_is1ThirdOctave)
                    cnvrtd[i++] = double.NaN;

                line = sr.ReadLine();
                if (string.IsNullOrEmpty(line))
                    throw new InvalidDataException(string.Format(NOT_FOUND, "RT60 Values"));

                var values = line.Trim().Split(SEPARATOR);
                // Column 1 holds the value; unlike RTA rows, no Z-weighting conversion is applied.
                cnvrtd[i] = ParseValue(values[1]);

                if (!_is1ThirdOctave)
                    cnvrtd[++i] = double.NaN;
            }

            var pm = new ParsedMeasurement(_filename, _isRt60,
                DeviceSN, _micType, _micSN, _is1ThirdOctave, _range,
                ImportLevel.Eq, startDateTime, endDateTime, rt60Method, cnvrtd, null);

            return new List<ParsedMeasurement> { pm };

        }

        /// <summary>
        /// Reads a table with rows per position and average and keeps only the average rows. It
        /// returns one measurement per such row, with the header times and the chosen T20 or T30
        /// column.
        /// </summary>
        private List<ParsedMeasurement> ParseRt60Xl3(TextReader sr, DateTime startDateTime, DateTime endDateTime)
        {
            sr.ReadLine();

            var line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RT60 Headers"));

            // After the first START_INDEX_RT60_XL3 columns, the header repeats one group of names
            // per band. Distinct collapses them to a single group, so headers.Count is the group
            // width. Distinct runs before Trim, so names that differ only in surrounding spaces
            // stay separate.
            var headers = line.Split(SEPARATOR).Skip(START_INDEX_RT60_XL3).Distinct().Select(x => x.Trim()).ToList();

            string rt60Method;
            // T20 is preferred when both are present, the reverse of ParseRt60Xl2.
            if (headers.Contains(T20_STRING))
                rt60Method = T20_STRING;
            else if (headers.Contains(T30_STRING))
                rt60Method = T30_STRING;
            else
                throw new InvalidDataException(string.Format(NOT_FOUND, "T20/T30"));

            var indexT2030Column = headers.IndexOf(rt60Method);

            line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RT60 Units"));

            var ret = new List<ParsedMeasurement>();

            while ((line = sr.ReadLine()) != null && line.Trim() != string.Empty)
            {
                var values = line.Split(SEPARATOR).Select(x => x.Trim()).ToList();
                // Only average rows, marked "av" in the position column, are imported. Other rows
                // are skipped.
                if (values[2] != "av")
                    continue;

                var description = values[1];

                var cnvrtd = new double[21];
                if (_is1ThirdOctave)
                {
                    // Band i is read from column START_INDEX_RT60_XL3 + i * width + method offset.
                    // With a group "A, T20, T30", T20 has offset 1, so band 2 is read from column
                    // 5 + 6 + 1 = 12.
                    for (var i = 0; i < 21; i++)
                        cnvrtd[i] = ParseValue(values[START_INDEX_RT60_XL3 + i * headers.Count + indexT2030Column]);
                }
                else
                {
                    for (var i = 0; i < 7; i++)
                    {
                        cnvrtd[3 * i] = double.NaN;
                        cnvrtd[3 * i + 1] = ParseValue(values[START_INDEX_RT60_XL3 + i * headers.Count + indexT2030Column]);
                        cnvrtd[3 * i + 2] = double.NaN;
                    }
                }

                var pm = new ParsedMeasurement(_filename + " " + description, _isRt60,
                    DeviceSN, _micType, _micSN, _is1ThirdOctave, _range,
                    ImportLevel.Eq, startDateTime, endDateTime, rt60Method, cnvrtd, null);
                ret.Add(pm);
            }

            // Fails when the table has no average row.
            if (!ret.Any())
                throw new InvalidDataException(string.Format(NOT_FOUND, "av"));

            return ret;
        }

        /// <summary>
        /// Reads an isXl2 append-mode RTA table in which each row is a stored recording with its
        /// own start and end date-times. It scans header columns the same way as ParseRtaXl3.
        /// </summary>
        private List<ParsedMeasurement> ParseRtaAppendModeXl2(TextReader sr)
        {
            var line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Headers"));

            var headers = line.Split(SEPARATOR).Select(x => x.Trim()).ToList();

            line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Frequencies"));

            line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Units"));

            var ret = new List<ParsedMeasurement>();

            while ((line = sr.ReadLine()) != null && line.Trim() != string.Empty)
            {
                var values = line.Split(SEPARATOR).Select(x => x.Trim()).ToList();

                // The description joins columns 1 and 2 and becomes part of both the GetMidStrings
                // name and the measurement name.
                var description = values[1] + " " + values[2];

                var st = values[3] + ", " + values[4];
                // The end is a full date and time from columns 5 and 6, not a duration.
                var t = values[5] + ", " + values[6];

                var startTime = DateTime.Parse(st, _culture);
                var endTime = DateTime.Parse(t, _culture);

                _midStrings = GetMidStrings(_filename + " " + description, _mapping, _importLevel);

                for (var i = 1; i < headers.Count; i++)
                {
                    var mid = headers[i].Trim();
                    if (!_midStrings.Contains(mid))
                        continue;

                    var importLevel = mid.EndsWith("max") ? ImportLevel.Max : mid.EndsWith("E") ? ImportLevel.E : ImportLevel.Eq;

                    var cnvrtd = new double[21];
                    if (_is1ThirdOctave)
                    {
                        for (var j = 0; j < 21; j++)
                            cnvrtd[j] = Const.ConvertToZWeighting(mid, j, ParseValue(values[START_INDEX_RTA_XL2 + i + j]));
                        // Together with the loop's increment, it advances 37 columns after a
                        // third-octave block.
                        i += RTA_CARDINALITY;
                    }
                    else
                    {
                        for (var j = 0; j < 7; j++)
                        {
                            cnvrtd[3 * j] = double.NaN;
                            cnvrtd[3 * j + 1] = Const.ConvertToZWeighting(mid, 3 * j + 1, ParseValue(values[i + 3 + j]));
                            cnvrtd[3 * j + 2] = double.NaN;
                        }
                        i += 12;
                    }

                    var pm = new ParsedMeasurement(_filename + " " + description, _isRt60,
                        DeviceSN, _micType, _micSN, _is1ThirdOctave, _range,
                        importLevel, startTime, endTime, string.Empty, cnvrtd, null);
                    ret.Add(pm);
                }

                // Same per-row check as in ParseRtaXl3: only a first row without any match stops
                // the parse.
                var name = _midStrings.Count == 3 ? _midStrings[0] : _midStrings[0] + '/' + _midStrings[3];
                if (!ret.Any())
                    throw new InvalidDataException(string.Format(NOT_FOUND, name));
            }

            if (!ret.Any())
                throw new InvalidDataException(Resources.Error_Parser_NoDataInAppendMode);

            return ret;
        }

        /// <summary>
        /// Reads sound-insulation result rows and produces one measurement per row that has a
        /// position. All 21 slots are taken as plain values from column START_INDEX_XL3SI onward,
        /// without Z-weighting conversion.
        /// </summary>
        private List<ParsedMeasurement> ParseXl3Si(TextReader sr, string rt60Method)
        {
            // Header and frequency rows are required; unlike the RTA tables, there is no units row
            // to skip.
            var line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Headers"));

            line = sr.ReadLine();
            if (string.IsNullOrEmpty(line))
                throw new InvalidDataException(string.Format(NOT_FOUND, "RTA Frequencies"));

            var ret = new List<ParsedMeasurement>();

            while ((line = sr.ReadLine()) != null && line.Trim() != string.Empty)
            {
                var values = line.Split(SEPARATOR).Select(x => x.Trim()).ToList();

                // Rows without a position and average rows are skipped, the reverse of
                // ParseRt60Xl3, which keeps only average rows.
                if (string.IsNullOrEmpty(values[2]) || values[2] == "av")
                    continue;

                var commentAndPosition = values[1] + ' ' + values[2];

                var st = values[3] + ", " + values[4];
                var t = values[5];
                // A unit column of "[s]" marks the row as a time value. This flag is passed where
                // the other parsers pass _isRt60.
                var in_s = values[6] == "[s]";

                var startTime = DateTime.Parse(st, _culture);
                var endTime = startTime + TimeSpan.Parse(t, _culture);

                var cnvrtd = new double[21];
                for (var j = 0; j < 21; j++)
                    cnvrtd[j] = ParseValue(values[j + START_INDEX_XL3SI]);

                // The level is chosen per row from the comment-and-position text, not from a
                // column name.
                var importLevel = GetImportLevelForXl3Si(commentAndPosition, _mapping, _importLevel);

                var pm = new ParsedMeasurement(_filename + " " + commentAndPosition, in_s,
                    DeviceSN, _micType, _micSN, _is1ThirdOctave, _range,
                    importLevel, startTime, endTime, rt60Method, cnvrtd, null);
                ret.Add(pm);
            }

            if (!ret.Any())
                throw new InvalidDataException(string.Format(NOT_FOUND, "measurement"));

            return ret;
        }

        /// <summary>
        /// Picks the accepted measurement ids for an import level. Eq and E map to fixed lists. For
        /// Max, the group that Block assigns to name decides: L2 takes only max ids, B2 only eq
        /// ids, and any other group both. An undefined level throws ArgumentOutOfRangeException.
        /// </summary>
        private static List<string> GetMidStrings(string name, Mapping mapping, ImportLevel importLevel)
        {
            switch (importLevel)
            {
                case ImportLevel.Eq:
                    return Const.LeqStrings;
                case ImportLevel.Max:
                    var block = new Block(false, true, name, mapping);
                    switch (block.Group)
                    {
                        case Group.L2:
                            return Const.LmaxStrings;
                        case Group.B2:
                            return Const.LeqStrings;
                        default:
                            return Const.LeqStrings.Union(Const.LmaxStrings).ToList();
                    }
                case ImportLevel.E:
                    return Const.LeStrings;
                default:
                    throw new ArgumentOutOfRangeException(nameof(importLevel), importLevel, null);
            }
        }

        /// <summary>
        /// Decides the level for one insulation row. Group T2 always gives Eq; otherwise Eq and E
        /// pass through, and Max stays Max only for group L2, falling back to Eq for B2 and every
        /// other group.
        /// </summary>
        private static ImportLevel GetImportLevelForXl3Si(string commentAndPosition, Mapping mapping, ImportLevel importLevel)
        {
            var block = new Block(false, true, commentAndPosition, mapping);

            if (block.Group == Group.T2)
                return ImportLevel.Eq;

            switch (importLevel)
            {
                case ImportLevel.Eq:
                    return ImportLevel.Eq;
                case ImportLevel.Max:
                    switch (block.Group)
                    {
                        case Group.L2:
                            return ImportLevel.Max;
                        case Group.B2:
                            return ImportLevel.Eq;
                        default:
                            return ImportLevel.Eq;
                    }
                case ImportLevel.E:
                    return ImportLevel.E;
                default:
                    throw new ArgumentOutOfRangeException(nameof(importLevel), importLevel, null);
            }
        }

        /// <summary>
        /// Checks an insulation report's header before full parsing and returns its setup values.
        /// Reading stops at the checksum line, so the reader is left just past the checksum value.
        /// </summary>
        public static Xl3SiProperties PreParseXl3Si(TextReader sr)
        {
            var props = new Dictionary<string, string>();

            string str;
            var checkSumSb = new StringBuilder();
            // Properties are collected only until the results marker, but every line before the
            // checksum line, results included, goes into the checksum text.
            var inPropertySection = true;

            while ((str = sr.ReadLine()) != null && !str.StartsWith(CHECKSUM_STRING))
            {
                checkSumSb.AppendLine(str);

                if (str.StartsWith(RESULTS_STRING_XL3SI))
                    inPropertySection = false;

                if (!inPropertySection || str == string.Empty || str[0] != SEPARATOR)
                    continue;

                var key = str.Trim(SEPARATOR).Split(SEPARATOR);
                if (key.Length < 2) continue;

                props[key[0].Trim().TrimEnd(COLON)] = key[1].Trim();
            }

            // Without the checksum line, there is nothing to check.
            if (str == null)
                throw new InvalidDataException(string.Format(NOT_FOUND, CHECKSUM_STRING));

            // The checksum value is the line after the marker, trimmed; at the end of input it is
            // null and is passed on as such.
            var s = sr.ReadLine()?.Trim();

            if (!props.ContainsKey(DEVICE_INFO_STRING))
                throw new ArgumentException(string.Format(NOT_FOUND, DEVICE_INFO_STRING));

            var splitted = props[DEVICE_INFO_STRING].Split(COMMA_SEPARATOR_CHAR);
            if (splitted.Length < 2)
                throw new ArgumentException(string.Format(ERROR_PARSING, DEVICE_INFO_STRING));

            string snXl3;

            try
            {
                snXl3 = splitted[1].Trim().Replace("SNo. ", string.Empty);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format(ERROR_PARSING, DEVICE_INFO_STRING), ex);
            }

            // The serial, the ASCII bytes of the collected lines and the checksum line go to
            // CheckSum.Check. A false result stops with Error_WrongChecksum before any setup value
            // is read.
            if (!CheckSum.Check(snXl3, new ASCIIEncoding().GetBytes(checkSumSb.ToString()), s))
                throw new InvalidDataException(Resources.Error_WrongChecksum);

            var result = new Xl3SiProperties();

            if (!props.ContainsKey(STANDARD_FAMILY_STRING))
                throw new InvalidDataException(string.Format(NOT_FOUND, STANDARD_FAMILY_STRING));

            var standardFamilyFound = false;
            // The property text must equal the string form of one StandardFamily value; the first
            // match wins, and no match throws.
            foreach (StandardFamily standardFamily in Enum.GetValues(typeof(StandardFamily)))
            {
                if (props[STANDARD_FAMILY_STRING] != Standards.FamilyToString(standardFamily)) continue;

                result.StandardFamily = standardFamily;
                standardFamilyFound = true;
                break;
            }
            if (!standardFamilyFound)
                throw new InvalidDataException(string.Format(NOT_FOUND, STANDARD_FAMILY_STRING));

            if (!props.ContainsKey(STANDARD_PART_STRING))
                throw new InvalidDataException(string.Format(NOT_FOUND, STANDARD_PART_STRING));
            // Enum.Parse needs a name or number of StandardPart and throws ArgumentException
            // otherwise. int.Parse below uses the current culture.
            result.StandardPart = (StandardPart)Enum.Parse(typeof(StandardPart), props[STANDARD_PART_STRING]);

            if (!props.ContainsKey(SOURCE_POSITIONS_STRING))
                throw new InvalidDataException(string.Format(NOT_FOUND, SOURCE_POSITIONS_STRING));
            result.SourcePositions = int.Parse(props[SOURCE_POSITIONS_STRING]);

            // Optional enum texts have their spaces removed before parsing, so "Foo Bar" is read
            // as a member named FooBar. Absent keys leave the result's defaults in place.
            if (props.ContainsKey(IMPACT_SOURCE_STRING))
                result.ImpactSource = (SoundSource)Enum.Parse(typeof(SoundSource), props[IMPACT_SOURCE_STRING].Replace(" ", string.Empty));

            if (props.ContainsKey(MEASUREMENT_METHOD_STRING))
                result.MeasurementMethod = (MeasurementMethod)Enum.Parse(typeof(MeasurementMethod), props[MEASUREMENT_METHOD_STRING].Replace(" ", string.Empty));

            if (props.ContainsKey(ASTM_METHOD_STRING))
                result.AstmMethod = (AstmMethod)Enum.Parse(typeof(AstmMethod), props[ASTM_METHOD_STRING].Replace(" ", string.Empty));

            // This static method cannot use _culture, so it builds its own, with the decimal
            // separator chosen by the same mic sensitivity rule as Parse.
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            if (!props.ContainsKey(MIC_SENSITIVITY_STRING))
                throw new ArgumentException(string.Format(NOT_FOUND, MIC_SENSITIVITY_STRING));
            culture.NumberFormat.NumberDecimalSeparator =
                props[MIC_SENSITIVITY_STRING].Contains(DOT_SEPARATOR) ? DOT_SEPARATOR : COMMA_SEPARATOR;

            if (!props.ContainsKey(UNIT_STRING))
                throw new InvalidDataException(string.Format(NOT_FOUND, UNIT_STRING));
            // Feet only on an exact match with its abbreviation; any other unit text means meters.
            result.Unit = props[UNIT_STRING] == Units.GetAbbreviation(Unit.Feet) ? Unit.Feet : Unit.Meters;

            if (props.ContainsKey(AREA_OF_COMMON_PARTITION_STRING))
                result.AreaOfCommonPartition = ParseValue(props[AREA_OF_COMMON_PARTITION_STRING], culture);

            if (!props.ContainsKey(RECEIVING_ROOM_VOLUME_STRING))
                throw new InvalidDataException(string.Format(NOT_FOUND, RECEIVING_ROOM_VOLUME_STRING));
            // Receiving room volume is required, while the area and source volume are optional.
            // Texts such as "-.-" become NaN through ParseValue.
            result.ReceivingRoomVolume = ParseValue(props[RECEIVING_ROOM_VOLUME_STRING], culture);

            if (props.ContainsKey(SOURCE_ROOM_VOLUME_STRING))
                result.SourceRoomVolume = ParseValue(props[SOURCE_ROOM_VOLUME_STRING], culture);

            if (props.ContainsKey(ANGLE_OF_INCIDENCE_STRING))
                result.AngleOfIncidence = int.Parse(props[ANGLE_OF_INCIDENCE_STRING]);

            return result;
        }

        private const string STANDARD_FAMILY_STRING = "Standard";
        private const string STANDARD_PART_STRING = "Type";
        private const string SOURCE_POSITIONS_STRING = "Source Positions";
        private const string IMPACT_SOURCE_STRING = "Impact Source";
        private const string MEASUREMENT_METHOD_STRING = "Measurement Method";
        private const string ASTM_METHOD_STRING = "ASTM Method";

        private const string UNIT_STRING = "Unit";

        private const string AREA_OF_COMMON_PARTITION_STRING = "Area of common partition";
        private const string RECEIVING_ROOM_VOLUME_STRING = "Receiving room volume";
        private const string SOURCE_ROOM_VOLUME_STRING = "Source room volume";

        private const string ANGLE_OF_INCIDENCE_STRING = "Angle of incidence";

        /// <summary>
        /// Uses _culture, so it is only correct after Parse has set the decimal separator.
        /// </summary>
        private double ParseValue(string s)
        {
            return ParseValue(s, _culture);
        }

        private const string NAN_CONSTANT1 = "-.-";
        private const string NAN_CONSTANT2 = "-,-";
        /// <summary>
        /// Empty or blank text, and text starting with "-.-" or "-,-", give NaN. Anything else goes
        /// to double.Parse with the given culture, which throws on text it cannot read.
        /// </summary>
        internal static double ParseValue(string s, IFormatProvider culture)
        {
            s = s.Trim();
            return string.IsNullOrEmpty(s) || s.StartsWith(NAN_CONSTANT1) || s.StartsWith(NAN_CONSTANT2) ? double.NaN : double.Parse(s, culture);
        }
    }
}
