/*
 * Runs one building-acoustics calculation from plain strings and numbers. The constructor turns
 * the standard, part, source, arrangement and method names into enums, builds default mapping and
 * project settings, and refreshes the static assignable-block list. Calculate wraps each block and
 * value pair as a Measurement, has PartitionFactory build a partition, runs it, and copies out
 * results, ratings, corrections and four timestamps. GetWarningMessage reads the partition's
 * message, so it returns an empty string until Calculate has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core.OnBoard
{
    public class CalculationObject
    {
        /// <summary>
        /// Starts empty and is reassigned, like the next three dictionaries, from the partition on
        /// each Calculate.
        /// </summary>
        public Dictionary<Group, double[]> Result { get; private set; } = new Dictionary<Group, double[]>();

        public Dictionary<Group, double[]> ShiftedReference { get; private set; } = new Dictionary<Group, double[]>();

        public Dictionary<Group, double> Rating { get; private set; } = new Dictionary<Group, double>();

        public Dictionary<Group, StringValue[]> AdaptionTerms { get; private set; } = new Dictionary<Group, StringValue[]>();

        /// <summary>
        /// Always four slots, overwritten in place by Calculate.
        /// </summary>
        public long[] Timestamps { get; private set; } = new long[4];

        private Partition _partition { get; set; }

        private StandardFamily _standardFamily { get; set; }

        private StandardPart _standardPart { get; set; }

        private SoundSource _soundSource { get; set; }

        private TestArrangement _testArrangement { get; set; }

        private MeasurementMethod _measurementMethod { get; set; }

        private Mapping _mapping { get; set; }

        private ProjectSettings _projectSettings { get; set; }

        private double _receivingRoomVolume { get; set; } = 0.0;
        
        private double _sourceRoomVolume { get; set; } = 0.0;

        private double _areaOfCommonPartition { get; set; } = 0.0;

        /// <summary>
        /// Set only for ASTM facade, where the source-volume argument carries the angle.
        /// </summary>
        private int _angleOfIncidence { get; set; } = 0;

        private bool isAstmFacade 
        {
            get 
            {
                return _standardFamily == StandardFamily.Astm && _standardPart == StandardPart.Facade;
            }
        }

        /// <summary>
        /// Enum.Parse is case-sensitive and throws on a name that is not defined, and on a null
        /// family or part.
        /// </summary>
        public CalculationObject(string standardFamily, string standardPart, string soundSource, string testArrangement, string measurementMethod, int rt60Method,
            float receivingRoomVolume, float sourceRoomVolume, float areaOfCommonPartition, int numPositions)
        {
            // These two assignments must come first, because isAstmFacade reads them before the
            // method and the volume are chosen.
            _standardFamily = (StandardFamily)Enum.Parse(typeof(StandardFamily), standardFamily);
            _standardPart = (StandardPart)Enum.Parse(typeof(StandardPart), standardPart);
            // A null or empty source or arrangement falls back to TappingMachine or
            // FullSizeTestOpening.
            _soundSource = !string.IsNullOrEmpty(soundSource) ? (SoundSource)Enum.Parse(typeof(SoundSource), soundSource) : SoundSource.TappingMachine;
            _testArrangement = !string.IsNullOrEmpty(testArrangement) ? (TestArrangement)Enum.Parse(typeof(TestArrangement), testArrangement) : TestArrangement.FullSizeTestOpening;

            _receivingRoomVolume = receivingRoomVolume;
            // For ASTM facade the measurement method is always ElementLoudspeaker, because the same
            // string is read as the ASTM method below.
            _measurementMethod = !isAstmFacade && !string.IsNullOrEmpty(measurementMethod) ? (MeasurementMethod)Enum.Parse(typeof(MeasurementMethod), measurementMethod) : MeasurementMethod.ElementLoudspeaker;
            if (isAstmFacade)
            {
                // The cast truncates, so 45.9 gives 45, and _sourceRoomVolume stays 0.0.
                _angleOfIncidence = (int)sourceRoomVolume;
            }
            else
            {
                _sourceRoomVolume = sourceRoomVolume;
            }

            _areaOfCommonPartition = areaOfCommonPartition;

            _mapping = Mapping.CreateDefault();
            _projectSettings = new ProjectSettings
            {
                Mapping = _mapping
            };
            _projectSettings.Positions = numPositions;
            // Any int is accepted here without a range check.
            _projectSettings.Rt60Method = (Rt60Method)rt60Method;
            _projectSettings.ResultEnabledList = ResultEnabled.CreateDefault(_standardFamily, _standardPart, _soundSource, _testArrangement, _measurementMethod);
            // With no method string, ASTM facade uses CalibratedSource.
            _projectSettings.AstmMethod = isAstmFacade && !string.IsNullOrEmpty(measurementMethod) ? (AstmMethod)Enum.Parse(typeof(AstmMethod), measurementMethod) : AstmMethod.CalibratedSource;

            // Blocks is static, so this refresh replaces the assignable list that every instance
            // reads, and an ASTM facade passes 0.0 as the source volume.
            Blocks.RefreshAssignable(_projectSettings.Positions, _standardFamily, _standardPart, _soundSource, _measurementMethod, _sourceRoomVolume, _receivingRoomVolume);
        }

        public void Calculate(List<(Block, float[])> measList)
        {
            var measurements = new List<Measurement>();

            foreach (var measPair in measList)
            {
                var measData = new double[measPair.Item2.Length];

                for (var t = 0; t < measPair.Item2.Length; t++)
                {
                    // -0f compares equal to 0f, so every zero becomes NaN; for example, {0, 42.5}
                    // becomes {NaN, 42.5}.
                    measData[t] = measPair.Item2[t] == -0f ? double.NaN : measPair.Item2[t];
                }

                measurements.Add(new Measurement("", _mapping, measPair.Item1, measData, ""));
            }

            _partition = PartitionFactory.CreatePartition(_standardFamily, _standardPart, _soundSource, _testArrangement, _measurementMethod, measurements, _projectSettings, _receivingRoomVolume, _sourceRoomVolume, _areaOfCommonPartition, _angleOfIncidence);

            _partition.Calculate();

            Result = _partition.Result;
            ShiftedReference = _partition.ShiftedReference;
            Rating = _partition.Rating;
            AdaptionTerms = _partition.RatingCorrections;

            // Slot 0 comes from the factory's static timestamps and slots 1 to 3 come from the
            // partition's first three.
            Timestamps[0] = PartitionFactory.Timestamps[0];
            Timestamps[1] = _partition.Timestamps[0];
            Timestamps[2] = _partition.Timestamps[1];
            Timestamps[3] = _partition.Timestamps[2];
        }

        public string GetWarningMessage()
        {
            if (_partition == null) 
            {
                return string.Empty;
            }

            var message = _partition.GetMessage();

            // When corner blocks are named, the message is rebuilt from the non-corner blocks
            // only, or becomes empty.
            if (message.Contains("C1") || message.Contains("C2"))
            {
                message = RemoveCornerFromWarningMessage(message);
            }

            // IndexOf gives -1 when there is no colon, so msgIndex is 0 and the whole message is
            // returned; "Warning: low level" gives 8 and " low level" with its leading space.
            var msgIndex = message.IndexOf(":") + 1;

            if (msgIndex < 0)
            {
                return message;
            }
            else
            {
                return message.Substring(msgIndex, message.Length - msgIndex);
            }
        }

        /// <summary>
        /// Reads Blocks.Assignable, which the constructor last refreshed.
        /// </summary>
        private string RemoveCornerFromWarningMessage(string warningMessage)
        {
            var missingBlockNames = new List<string>();

            foreach (var block in Blocks.Assignable)
            {
                // Spaces are removed before comparing because the file prefixes are matched
                // without spaces. The corner groups C1 and C2 are left out.
                if (warningMessage.Replace(" ", string.Empty).Contains(block.ToFilePrefix(_mapping)) &&
                    block.Group != Group.C1 && block.Group != Group.C2)
                {
                    missingBlockNames.Add(block.GetName(_mapping));
                }
            }
            if (missingBlockNames.Any())
            {
                // The names are joined with ", " into the resource's format string.
                return string.Format(Properties.Resources.Error_MissingBlock, string.Join(", ", missingBlockNames));
            }

            // Returning empty makes GetWarningMessage return an empty string too.
            return string.Empty;
        }
    }
}
