/*
 * Holds a named microphone correction curve with one value per frequency band, bindable for grid
 * editing, with cancel support through IEditableObject. BeginEdit snapshots type, serial number
 * and values. CancelEdit restores them and EndEdit discards the snapshot.
 */
using System.ComponentModel;
using TordeZo.BuildingAcoustics.Core.Data;
using TordeZo.BuildingAcoustics.Core.Mvvm;

namespace TordeZo.BuildingAcoustics.Core
{
    public class MicrophoneCorrection : BindableBase, IEditableObject
    {
        public MicrophoneCorrection()
        {
            // New corrections start at zero for every band in Const.Frequencies.
            _values = new double[Const.Frequencies.Count];
        }

        public MicrophoneCorrection(DataMicrophoneCorrection m)
        {
            Type = m.Type;
            SerialNumber = m.SerialNumber;
            // Shares the data object's array instead of copying it, so edits here also change
            // m.Values.
            _values = m.Values;
        }

        /// <summary>
        /// The returned object shares _values with this instance.
        /// </summary>
        public DataMicrophoneCorrection ToDataMicrophoneCorrection =>
            new DataMicrophoneCorrection
            {
                Type = Type,
                SerialNumber = SerialNumber,
                Values = _values,
            };

        public override string ToString()
        {
            return Type + (string.IsNullOrEmpty(SerialNumber) ? string.Empty : " " + SerialNumber);
        }

        private string _type;
        public string Type
        {
            get => _type;
            set
            {
                SetProperty(ref _type, value);
                OnPropertyChanged(nameof(MicInfo));
            }
        }

        private string _serialNumber;
        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                SetProperty(ref _serialNumber, value);
                OnPropertyChanged(nameof(MicInfo));
            }
        }

        public string MicInfo => Type + (string.IsNullOrEmpty(SerialNumber) ? string.Empty : ": " + SerialNumber);

        private readonly double[] _values;


        public double this[int i]
        {
            get => _values[i];
            set
            {
                _values[i] = value;
                // "Item[]" is the property name that WPF bindings watch for indexer changes.
                OnPropertyChanged("Item[]");
            }
        }

        private MicrophoneCorrection _cachedCopy;

        public void BeginEdit()
        {
            _cachedCopy = new MicrophoneCorrection();
            _cachedCopy._type = Type;
            _cachedCopy._serialNumber = SerialNumber;
            // _values must be no longer than Const.Frequencies.Count, the length of the snapshot
            // array.
            _values.CopyTo(_cachedCopy._values, 0);
        }
        public void CancelEdit()
        {
            // Without a prior BeginEdit there is nothing to restore and nothing changes.
            if (_cachedCopy != null)
            {
                Type = _cachedCopy._type;
                SerialNumber = _cachedCopy._serialNumber;
                _cachedCopy._values.CopyTo(_values, 0);
                OnPropertyChanged("Item[]");
            }
            _cachedCopy = null;
        }
        public void EndEdit()
        {
            _cachedCopy = null;
        }
    }
}
