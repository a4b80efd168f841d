/*
 * Holds the per-band arithmetic that concrete partition types use to turn one-third-octave spectra
 * into sound-insulation results and single-number ratings. Each spectrum is a double array of N
 * bands. The helpers energy-average levels, subtract background, convert level differences into
 * normalized or standardized values, and return null when an input is missing, so a null passes
 * down a chain of calls instead of throwing. Subclasses implement Calculate and CheckIfEnoughData,
 * read data through the EnabledMeasurements filters, and fill the Group-keyed Result, Rating and
 * related dictionaries. Corrections set Flags or FlankingFlags for the bands they touch, and
 * problems collected through AddMissingBlock and AddWarning are reported by GetMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core
{
    public abstract class Partition
    {
        /// <summary>
        /// Number of bands in every spectrum; the list helpers reject any array of another length.
        /// Index 0 is 50 Hz and index 20 is 5000 Hz.
        /// </summary>
        protected const int N = 21;
        internal const double ReferenceReverberationTimeDefault = 0.5;
        protected const double ReferenceArea = 10.0;
        protected const double ReferenceReceivingRoomVolume = 50.0;
        /// <summary>
        /// Limit in dB for the summed deficiency in both shift searches. It is static and not
        /// readonly, so changing it affects every instance.
        /// </summary>
        protected static double ShiftThreshold = 32; // dB
        protected IList<Measurement> Measurements;
        protected ProjectSettings Settings;
        protected Mapping Mapping;
        protected List<Group> ResultGroups;
        /// <summary>
        /// Thresholds for BackgroundCorrection, in dB of signal minus background: at least BigArea
        /// keeps the signal, above SmallArea subtracts background energy, and anything else
        /// subtracts CorrectionConstant and flags the band.
        /// </summary>
        public double BigArea = 10;
        public double SmallArea = 6;
        public double CorrectionConstant = 1.3;
        /// <summary>
        /// Margins for FlankingCorrection, measured as reference minus value; see that method for
        /// how each range is handled.
        /// </summary>
        public double FlankingBigArea = 15;
        public double FlankingSmallArea = 6;

        public long[] Timestamps { get; private set; } = new long[3];
        protected List<int> Positions { get; } = new List<int>();
        public List<Calculation> Calculations { get; } = new List<Calculation>();
        public Dictionary<Group, double[]> Result { get; } = new Dictionary<Group, double[]>();
        public Dictionary<Group, double[]> ShiftedReference { get; } = new Dictionary<Group, double[]>();
        public Dictionary<Group, double> Rating { get; } = new Dictionary<Group, double>();
        public Dictionary<Group, StringValue[]> RatingCorrections { get; } = new Dictionary<Group, StringValue[]>();
        /// <summary>
        /// Per-band markers set by BackgroundCorrection and FlankingCorrection. This class only
        /// ever sets them to true, so they build up across calls on the same instance.
        /// </summary>
        internal bool[] Flags { get; } = new bool[N];
        internal bool[] FlankingFlags { get; } = new bool[N];
        protected internal bool IsValid { get; protected set; }
        private readonly List<Block> _missingBlocks;
        private readonly List<string> _warningList;

        public abstract void Calculate();

        protected abstract void CheckIfEnoughData();

        /// <summary>
        /// Records a block whose data is needed but absent. Duplicates are ignored, so GetMessage
        /// names each block once.
        /// </summary>
        protected void AddMissingBlock(Block block)
        {
            if (!_missingBlocks.Contains(block)) {
                _missingBlocks.Add(block);
            }
        }

        /// <summary>
        /// Keeps each distinct warning once, in the order it first appears.
        /// </summary>
        protected void AddWarning(string warning)
        {
            if (!_warningList.Contains(warning)) {
                _warningList.Add(warning);
            }
        }

        /// <summary>
        /// Builds one user-facing string: first the localized missing-block message with the block
        /// names joined by commas, then the warnings separated by spaces. It returns an empty
        /// string when nothing was recorded.
        /// </summary>
        public string GetMessage()
        {
            var message = string.Empty;

            if (_missingBlocks.Any()) {
                if (message != string.Empty) { message += " "; }
                message += string.Format(Resources.Error_MissingBlock, string.Join(", ", _missingBlocks.Select(x => x.GetName(Mapping))));
            }

            if (_warningList.Any()) {
                if (message != string.Empty) { message += " "; }
                message += string.Join(" ", _warningList);
            }

            return message;
        }

        /// <summary>
        /// Starts valid with empty message lists. Positions becomes 1 to Settings.Positions, which
        /// is empty when that count is zero or less. Each enabled result group gets a NaN rating,
        /// so a group that is never computed still has an entry.
        /// </summary>
        protected Partition(ProjectSettings settings, IList<Measurement> measurements)
        {
            IsValid = true;
            _warningList = new List<string>();
            _missingBlocks = new List<Block>();

            Settings = settings;
            Measurements = measurements;
            for (var i = 1; i <= Settings.Positions; i++) {
                Positions.Add(i);
            }
            Mapping = Settings.Mapping;

            ResultGroups = Settings.ResultEnabledList.Where(x => x.IsEnabled).Select(x => x.Group).ToList();
            foreach (var group in ResultGroups) {
                Rating[group] = double.NaN;
            }
        }

        /// <summary>
        /// Both overloads keep one-third-octave, enabled measurements of the group, and of the
        /// position in the second overload, and return only their data arrays.
        /// </summary>
        protected List<double[]> EnabledMeasurements(Group group) => Measurements.Where(x => x.Block.Group == group && x.Is1ThirdOctave && x.IsEnabled).Select(x => x.Data).ToList();

        protected List<double[]> EnabledMeasurements(Group group, int position) => Measurements.Where(x => x.Block.Group == group && x.Block.Position == position && x.Is1ThirdOctave && x.IsEnabled).Select(x => x.Data).ToList();

        /// <summary>
        /// Same filter without the enabled check, returning whole Measurement objects so callers
        /// can inspect disabled ones too.
        /// </summary>
        protected List<Measurement> EvenDisabledMeasurements(Group group) => Measurements.Where(x => x.Block.Group == group && x.Is1ThirdOctave).ToList();

        protected List<Measurement> EvenDisabledMeasurements(Group group, int position) => Measurements.Where(x => x.Block.Group == group && x.Block.Position == position && x.Is1ThirdOctave).ToList();

        /// <summary>
        /// Energy average per band: 10·lg(Σ10^(L/10)/n). For example, 60 and 70 dB give
        /// 10·lg((10^6+10^7)/2) ≈ 67.4 dB. An empty list, or any array whose length is not N, gives
        /// null. Null entries are dropped before n is counted, so a list of only nulls ends with
        /// 0/0, which is NaN, in every band.
        /// </summary>
        protected static double[] Aggregate(List<double[]> list)
        {
            if (list.Count == 0) { return null; }

            list = list.Where(x => x != null).ToList();
            if (list.Any(x => x.Length != N)) {
                return null;
            }

            var result = new double[N];
            foreach (var item in list) {
                for (var i = 0; i < N; i++) {
                    result[i] += Pow10Div10(item[i]);
                }
            }

            for (var i = 0; i < N; i++) {
                result[i] = TenLog10(result[i], list.Count);
            }

            return result;
        }

        /// <summary>
        /// Arithmetic mean per band that skips NaN values, so each band divides by its own count.
        /// For example, 0.5, NaN and 0.7 average to 0.6. A band with no numeric value ends as 0/0 =
        /// NaN. A NaN below maxFrequencyIndex adds the RT60 warning; NaNs in higher bands are
        /// skipped without a warning.
        /// </summary>
        protected double[] Average(List<double[]> list, int maxFrequencyIndex = N)
        {
            if (list.Count == 0) { return null; }

            list = list.Where(x => x != null).ToList();
            if (list.Any(x => x.Length != N)) {
                return null;
            }

            var result = new double[N];
            var counters = new int[N];

            foreach (var item in list) {
                for (var i = 0; i < N; i++) {
                    if (double.IsNaN(item[i])) {
                        if (i < maxFrequencyIndex) {
                            AddWarning(Resources.Warning_NaNValuesInRT60);
                        }
                        continue;
                    }

                    result[i] += item[i];
                    counters[i]++;
                }
            }

            for (var i = 0; i < N; i++) {
                result[i] = result[i] / counters[i];
            }

            return result;
        }

        /// <summary>
        /// When the receiving volume is below 24.5, the three lowest bands are all replaced by
        /// their mean; for example, 1.2, 0.9 and 0.6 s all become 0.9 s. Larger rooms get an
        /// unchanged copy.
        /// </summary>
        protected static double[] ApplyLowFreqCorrection(double[] avgT2, double receivingRoomVolume)
        {
            if (avgT2 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = (receivingRoomVolume < 24.5 && i < 3) ? (avgT2[0] + avgT2[1] + avgT2[2]) / 3.0 : avgT2[i];
            }

            return result;
        }

        /// <summary>
        /// Per-band maximum that starts from negative infinity. NaN never wins the &gt; comparison,
        /// so a band that is NaN in every array stays at negative infinity.
        /// </summary>
        protected static double[] Max(List<double[]> list)
        {
            if (list.Count == 0) { return null; }

            list = list.Where(x => x != null).ToList();
            if (list.Any(x => x.Length != N)) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = double.NegativeInfinity;
            }

            foreach (var item in list) {
                for (var i = 0; i < N; i++) {
                    if (item[i] > result[i]) {
                        result[i] = item[i];
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Computes 0.16·V/T per band; for example, V = 50 and T = 0.5 s give 16. A zero
        /// reverberation time gives infinity.
        /// </summary>
        protected static double[] EquivalentAbsorptionSurface(double[] avgT2, double receivingRoomVolume)
        {
            if (avgT2 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = 0.16 * receivingRoomVolume / avgT2[i];
            }

            return result;
        }

        /// <summary>
        /// In rooms below 24.5 with corner data present, each of the three lowest bands combines
        /// one part corner level with two parts average level by energy. For example, C = 70 and L
        /// = 60 give 10·lg((10^7+2·10^6)/3) ≈ 66.0 dB. Otherwise, or when maxCx is null, the
        /// average passes through unchanged.
        /// </summary>
        protected static double[] ApplyCornerCorrection(double[] avgLx, double[] maxCx, double roomVolume)
        {
            if (avgLx == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = maxCx != null && roomVolume < 24.5 && i < 3 ? TenLog10(Pow10Div10(maxCx[i]) + 2 * Pow10Div10(avgLx[i]), 3) : avgLx[i];
            }
            return result;
        }

        /// <summary>
        /// With delta = signal minus background, and the default thresholds, 50 vs 42 dB (delta 8)
        /// gives 10·lg(10^5 − 10^4.2) ≈ 49.3 dB, and 50 vs 46 dB gives 50 − 1.3 = 48.7 dB with the
        /// band flagged if it lies below maxFrequencyIndex. With useBigArea false, a margin of 10
        /// dB or more also takes the energy-subtraction branch. Both levels are rounded to digits
        /// before subtracting, and a negative digits value skips that rounding. A null background
        /// passes the signal through.
        /// </summary>
        protected double[] BackgroundCorrection(double[] avgL2, double[] avgB2, int digits, int maxFrequencyIndex = N, bool useBigArea = true)
        {
            if (avgL2 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                if (avgB2 == null) {
                    result[i] = avgL2[i];
                    continue;
                }

                var delta = avgL2[i] - avgB2[i];
                if (useBigArea && delta >= BigArea) {
                    result[i] = avgL2[i];
                    continue;
                }

                if (delta > SmallArea) {
                    result[i] = TenLog10(Pow10Div10(Round(avgL2[i], digits)) - Pow10Div10(Round(avgB2[i], digits)), 1);
                    continue;
                }

                result[i] = avgL2[i] - CorrectionConstant;
                if (i < maxFrequencyIndex) {
                    Flags[i] = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Energy sum of the two spectra; for example, 40 and 40 dB give about 43.0 dB. A null
        /// second spectrum returns a copy of the first, and a null first spectrum returns null.
        /// </summary>
        protected double[] AirborneCorrection(double[] avgB2, double[] avgL1D)
        {
            if (avgB2 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                if (avgL1D == null) {
                    result[i] = avgB2[i];
                    continue;
                }

                result[i] = TenLog10(Pow10Div10(avgB2[i]) + Pow10Div10(avgL1D[i]), 1);
            }
            return result;
        }

        protected static double[] Difference(double[] m1, double[] m2)
        {
            if (m1 == null || m2 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = m1[i] - m2[i];
            }
            return result;
        }

        /// <summary>
        /// Uses delta = reference − m. With the defaults, m = 50 and reference = 60 (delta 10) give
        /// −10·lg(10^−5 − 10^−6) ≈ 50.5 dB. A delta under 6 adds 1.3 dB and sets that band's
        /// flanking flag, and a delta of 15 or more keeps m unchanged.
        /// </summary>
        protected double[] FlankingCorrection(double[] m, double[] reference)
        {
            if (m == null || reference == null) {
                return null;
            }

            var flankingm = new double[N];
            for (var i = 0; i < N; i++) {
                var delta = reference[i] - m[i];
                if (delta < FlankingSmallArea) {
                    flankingm[i] = m[i] + 1.3;
                    FlankingFlags[i] = true;
                    continue;
                }
                if (delta < FlankingBigArea) {
                    flankingm[i] = -TenLog10(Pow10Div10(-m[i]) - Pow10Div10(-reference[i]), 1);
                    continue;
                }
                flankingm[i] = m[i];
            }
            return flankingm;
        }

        protected static double[] Add(double[] m1, double d)
        {
            if (m1 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = m1[i] + d;
            }
            return result;
        }

        protected static double[] Add(double[] m1, double[] m2)
        {
            if (m1 == null || m2 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = m1[i] + m2[i];
            }
            return result;
        }

        /// <summary>
        /// Computes D + 10·lg(T/T0); for example, T = 1.0 s with T0 = 0.5 s adds about 3.0 dB.
        /// </summary>
        protected static double[] Dnt(double[] d, double[] avgT2, double referenceReverberationTime = ReferenceReverberationTimeDefault)
        {
            if (d == null || avgT2 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = d[i] + 10.0 * Math.Log10(avgT2[i] / referenceReverberationTime);
            }
            return result;
        }

        /// <summary>
        /// Computes D − 10·lg(A/A0); for example, A = 20 with A0 = 10 subtracts about 3.0 dB.
        /// </summary>
        protected static double[] Dn(double[] d, double[] eas, double referenceArea)
        {
            if (d == null || eas == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = d[i] - 10 * Math.Log10(eas[i] / referenceArea);
            }
            return result;
        }

        /// <summary>
        /// Computes D + 10·lg(S/A); equal partition area and absorption area leave D unchanged.
        /// </summary>
        protected static double[] RPrime(double[] d, double[] eas, double areaOfCommonPartition)
        {
            if (d == null || eas == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = d[i] + 10 * Math.Log10(areaOfCommonPartition / eas[i]);
            }
            return result;
        }

        protected static double[] RPrime45Degree(double[] d, double[] eas, double areaOfCommonPartition)
        {
            if (d == null || eas == null) {
                return null;
            }

            var result = RPrime(d, eas, areaOfCommonPartition);
            for (var i = 0; i < N; i++) {
                result[i] -= 1.5;
            }
            return result;
        }

        /// <summary>
        /// The angle is in degrees, and the partition area is scaled by its cosine. At 0° the
        /// result equals RPrime; at 60° every band drops by 10·lg 2 ≈ 3.0 dB.
        /// </summary>
        protected static double[] RPrimeAngle(double[] d, double[] eas, double areaOfCommonPartition, int angleOfIncidence)
        {
            if (d == null || eas == null) {
                return null;
            }

            var cos = Math.Cos(Math.PI * angleOfIncidence / 180);
            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = d[i] + 10 * Math.Log10(areaOfCommonPartition * cos / eas[i]);
            }
            return result;
        }

        protected static double[] Aoitl(double[] d, double[] eas, double areaOfCommonPartition, int angleOfIncidence)
        {
            if (d == null || eas == null) {
                return null;
            }

            var result = RPrimeAngle(d, eas, areaOfCommonPartition, angleOfIncidence);
            for (var i = 0; i < N; i++) {
                result[i] += 6;
            }
            return result;
        }

        /// <summary>
        /// Returns a copy of the first N bands, so later changes to the result do not reach the
        /// caller's array.
        /// </summary>
        protected static double[] D(double[] d)
        {
            if (d == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = d[i];
            }
            return result;
        }

        /// <summary>
        /// Applies the opposite sign to Dnt: L − 10·lg(T/T0). For example, T = 1.0 s with T0 = 0.5
        /// s lowers L by about 3.0 dB.
        /// </summary>
        protected static double[] LPriment(double[] l, double[] avgT2, double referenceReverberationTime = ReferenceReverberationTimeDefault)
        {
            if (l == null || avgT2 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = l[i] - 10 * Math.Log10(avgT2[i] / referenceReverberationTime);
            }
            return result;
        }

        /// <summary>
        /// Computes L + 10·lg(A/A0), the opposite sign to Dn.
        /// </summary>
        protected static double[] LPrimen(double[] l, double[] eas, double referenceArea)
        {
            if (l == null || eas == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = l[i] + 10 * Math.Log10(eas[i] / referenceArea);
            }
            return result;
        }

        /// <summary>
        /// Adds 10·lg(V/50) for the receiving volume, so V = 100 adds about 3.0 dB. It then
        /// subtracts a term computed from T/1.7275 through the fixed expression below.
        /// </summary>
        protected static double[] LPrimeiCommaFmaxCommaVCommaT(double[] l, double[] avgT2, double receivingRoomVolume)
        {
            if (l == null || avgT2 == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                var x = avgT2[i] / 1.7275;
                result[i] = l[i]
                    + 10 * Math.Log10(receivingRoomVolume / ReferenceReceivingRoomVolume)
                    - 10 * Math.Log10(-2.455 / (1 - 1 / x) * (Math.Pow(x, 1 / (1 - x)) - Math.Pow(x, -1 / (1 - 1 / x)))
                        / (Math.Pow(0.2894356005788712, 1.4073319755600815) - Math.Pow(0.2894356005788712, 0.40733197556008144)));
            }
            return result;
        }

        /// <summary>
        /// Energy average that adds the correction to each value first and rounds to 0.1 dB. With
        /// sign −1 the values are negated before weighting, so the result leans toward the lower
        /// values. For example, 30 and 40 dB give ≈ 32.6 dB with sign −1 and ≈ 37.4 dB with sign 1.
        /// </summary>
        protected static double[] AggregateResult(List<double[]> list, int sign = 1, double correction = 0)
        {
            if (list.Count == 0) { return null; }

            list = list.Where(x => x != null).ToList();
            if (list.Any(x => x.Length != N)) {
                return null;
            }

            var result = new double[N];
            foreach (var item in list) {
                for (var i = 0; i < N; i++) {
                    result[i] += Pow10Div10(sign * (item[i] + correction));
                }
            }

            for (var i = 0; i < N; i++) {
                result[i] = sign * Round10Log10(result[i], list.Count, 1);
            }

            return result;
        }

        /// <summary>
        /// Energy sum, not an average, of the bands below maxFrequencyIndex. For example, 60 dB in
        /// all 21 bands gives 60 + 10·lg 21 ≈ 73.2 dB. A NaN in any summed band makes the result
        /// NaN.
        /// </summary>
        protected double AggregateResult(double[] m, int maxFrequencyIndex = N)
        {
            if (m == null) {
                return double.NaN;
            }

            var result = 0.0;
            for (var i = 0; i < maxFrequencyIndex; i++) {
                result += Pow10Div10(m[i]);
            }
            result = TenLog10(result, 1);
            return result;
        }

        /// <summary>
        /// ASTM E1332: 100.13 − 10·lg Σ 10^((Lf + Af − TLf)/10) over bands 2 to 19 (80 Hz to
        /// 4000 Hz), the range whose A-weighted reference spectrum sums to the constant 100.13 dB.
        /// Contour must not be null even when d is present.
        /// </summary>
        protected static double AstmRating(double[] d, double[] contour)
        {
            if (d == null) {
                return double.NaN;
            }

            double sum = 0;

            for (var i = 2; i <= 19; i++) {
                sum += Pow10Div10(contour[i] - d[i] + Const.Afilter[i]);
            }

            return 100.13 - TenLog10(sum, 1);
        }

        /// <summary>
        /// Returns true when each neighbouring pair among bands 3 to 20 differs by less than delta;
        /// a single step of delta or more returns false. A null spectrum counts as flat.
        /// </summary>
        protected static bool CheckFlatness(double[] avgL1, double delta)
        {
            if (avgL1 == null) {
                return true;
            }

            for (var i = 3; i <= 19; i++) {
                if (Math.Abs(avgL1[i] - avgL1[i + 1]) >= delta) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Converts a level in dB to an energy ratio: 10^(v/10).
        /// </summary>
        protected static double Pow10Div10(double value)
        {
            return Math.Pow(10, value / 10);
        }

        protected static double Round10Log10(double value, int count, int digits)
        {
            return Round(TenLog10(value, count), digits);
        }

        /// <summary>
        /// Gives the level of the mean energy value/count; a count of 1 gives a plain 10·lg.
        /// </summary>
        protected static double TenLog10(double value, int count = 1)
        {
            return 10 * Math.Log10(value / count);
        }

        /// <summary>
        /// A negative digits value means no rounding. Otherwise halves round away from zero, so
        /// 2.25 becomes 2.3 and −2.25 becomes −2.3.
        /// </summary>
        public static double Round(double value, int digits = 1)
        {
            return digits < 0 ? value : Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        protected static double[] Round(double[] values, int digits)
        {
            if (values == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = Round(values[i], digits);
            }

            return result;
        }

        /// <summary>
        /// Divides by the next power of ten above |value| to bring it into [0.1, 1), rounds, and
        /// scales back. For example, 1234.5 with 3 figures uses a = 10^4, rounds 0.12345 to 0.123
        /// and gives about 1230. Zero is returned directly because its logarithm is undefined.
        /// </summary>
        protected static double SignificantFigures(double value, int figures)
        {
            if (value == 0) {
                return 0;
            }

            var a = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) + 1);
            return a * Round(value / a, figures);
        }

        protected static double[] ThreeSignificantFigures(double[] values)
        {
            if (values == null) {
                return null;
            }

            var result = new double[N];
            for (var i = 0; i < N; i++) {
                result[i] = SignificantFigures(values[i], 3);
            }

            return result;
        }

        /// <summary>
        /// Returns true when any band differs. Bands that are NaN in both arrays count as equal,
        /// but NaN on only one side counts as a difference because the != comparison is true. Null
        /// on either side gives false.
        /// </summary>
        protected bool CorrectionApplied(double[] m1, double[] m2)
        {
            if (m1 == null || m2 == null) {
                return false;
            }
            for (var i = 0; i < N; i++) {
                if (double.IsNaN(m1[i]) && double.IsNaN(m2[i])) {
                    continue;
                }
                if (m1[i] != m2[i]) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// NaN in any of bands 3 to 18 gives NaN. Deficiency grows with shift, so the shift first
        /// rises by increment until the deficiency exceeds ShiftThreshold, then falls by decrement
        /// until it is within it again. The result is therefore the first shift on the downward
        /// grid whose deficiency is at most ShiftThreshold.
        /// </summary>
        protected static double AirborneCalculateShift(double[] d, double start, double increment, double decrement, double[] referenceContour)
        {
            if (d.Where((x, i) => i >= 3 && i <= 18).Any(double.IsNaN)) {
                return double.NaN;
            }

            var shift = start;
            while (AirborneDeficiency(d, shift, referenceContour) <= ShiftThreshold) {
                shift += increment;
            }

            while (AirborneDeficiency(d, shift, referenceContour) > ShiftThreshold) {
                shift -= decrement;
            }

            return shift;
        }

        /// <summary>
        /// Sums, over bands 3 to 18, how far the shifted contour lies above the spectrum. Each term
        /// is rounded to 0.1 dB and floored at zero.
        /// </summary>
        protected static double AirborneDeficiency(double[] d, double shift, double[] referenceContour)
        {
            double deficiency = 0;
            for (var i = 3; i <= 18; i++) {
                deficiency += Math.Max(Round(referenceContour[i] + shift - d[i], 1), 0);
            }
            return deficiency;
        }

        /// <summary>
        /// Here deficiency falls as shift grows. The shift rises by increment until the deficiency
        /// is within ShiftThreshold, falls by decrement until it exceeds it, and then takes one
        /// decrement back. This lands on the lowest shift on that grid whose deficiency is at most
        /// ShiftThreshold.
        /// </summary>
        protected static double ImpactCalculateShift(double[] d, double start, double increment, double decrement, double[] referenceContour)
        {
            if (d.Where((x, i) => i >= 3 && i <= 18).Any(double.IsNaN)) {
                return double.NaN;
            }

            var shift = start;
            while (ImpactDeficiency(d, shift, referenceContour) > ShiftThreshold) {
                shift += increment;
            }

            while (ImpactDeficiency(d, shift, referenceContour) <= ShiftThreshold) {
                shift -= decrement;
            }

            shift += decrement;
            return shift;
        }

        /// <summary>
        /// Sums, over bands 3 to 18, how far the spectrum lies above the shifted contour. Each term
        /// is rounded to 0.1 dB and floored at zero.
        /// </summary>
        private static double ImpactDeficiency(double[] d, double shift, double[] referenceContour)
        {
            double deficiency = 0;
            for (var i = 3; i <= 18; i++) {
                deficiency += Math.Max(Round(d[i] - referenceContour[i] - shift, 1), 0);
            }
            return deficiency;
        }
    }
}
