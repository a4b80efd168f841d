/*
 * Pairs a result group with an enabled flag. Because of the opt-in JSON setting, only these two
 * values are serialized. The display name also depends on a measurement method kept outside the
 * serialized state. ApplyMeasurementMethod sets that method and raises a change notice for
 * ResultNameWithSubscript. CreateDefault builds the starting list from Groups.GetResults.
 */
using TordeZo.BuildingAcoustics.Core.Mvvm;
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core
{
    [Newtonsoft.Json.JsonObjectAttribute(Newtonsoft.Json.MemberSerialization.OptIn)]
    public class ResultEnabled : BindableBase
    {
        [Newtonsoft.Json.JsonProperty]
        public Group Group { get; }

        private bool _isEnabled;

        [Newtonsoft.Json.JsonProperty]
        public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }

        public ResultEnabled(Group group, bool isEnabled)
        {
            Group = group;
            this._isEnabled = isEnabled;
        }

        /// <summary>
        /// This field is not serialized, and until ApplyMeasurementMethod is called it holds the
        /// enum's default value.
        /// </summary>
        private MeasurementMethod _measurementMethod;

        public string ResultNameWithSubscript
        {
            get
            {
                if (!Groups.NamesWithSubscript.ContainsKey(Group))
                {
                    return Const.Prime(Group.ToString());
                }
                // The angle placeholder is always filled with 45 here, whereas RatingValue passes
                // its own Angle.
                return Const.SubstitutePlaceholder(Groups.NamesWithSubscript[Group], _measurementMethod, 45);
            }
        }

        public void ApplyMeasurementMethod(MeasurementMethod measurementMethod)
        {
            _measurementMethod = measurementMethod;
            OnPropertyChanged(nameof(ResultNameWithSubscript));
        }


        public static List<ResultEnabled> CreateDefault(StandardFamily family, StandardPart part, SoundSource soundSource = SoundSource.TappingMachine, TestArrangement testArrangement = TestArrangement.FullSizeTestOpening, MeasurementMethod measurementMethod = MeasurementMethod.ElementLoudspeaker)
        {
            // Every group returned for the given standard and setup starts out enabled.
            return Groups.GetResults(family, part, soundSource, testArrangement, measurementMethod)
                .Select(group => new ResultEnabled(group, true))
                .ToList();
        }
    }
}
