/*
 * Describes a device by serial number, password and IP address as an editable bindable object,
 * with a plain data twin and JSON list helpers for storage. BeginEdit snapshots the three values;
 * CancelEdit then restores them, or EndEdit keeps the changes. ToDataSlmDeviceDefinition copies
 * the current values into the data class that DataSlmDeviceDefinitionList serializes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using TordeZo.BuildingAcoustics.Core.Mvvm;

namespace TordeZo.BuildingAcoustics.Core
{
    public class SlmDeviceDefinition : BindableBase, IEditableObject
    {
        #region IEditableObject

        /// <summary>
        /// The snapshot is a separate instance whose private fields are filled directly. Calling
        /// BeginEdit again replaces it with the values current at that moment.
        /// </summary>
        public void BeginEdit()
        {
            _cachedCopy = new SlmDeviceDefinition
            {
                _deviceSN = DeviceSN,
                _password = Password,
                _ipAddress = IpAddress
            };
        }

        public void CancelEdit()
        {
            // Without a prior BeginEdit there is nothing to restore, and the call only clears the
            // snapshot. Otherwise the values go back through the public setters.
            if (_cachedCopy != null)
            {
                DeviceSN = _cachedCopy._deviceSN;
                Password = _cachedCopy._password;
                IpAddress = _cachedCopy._ipAddress;
            }

            _cachedCopy = null;
        }

        public void EndEdit()
        {
            _cachedCopy = null;
        }

        #endregion

        private SlmDeviceDefinition _cachedCopy;
        private string _deviceSN;
        private string _password;
        private string _ipAddress;

        public string DeviceSN
        {
            get => _deviceSN;
            set => SetProperty(ref _deviceSN, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public string IpAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }

        /// <summary>
        /// Builds a new data object on each read, detached from any edit snapshot.
        /// </summary>
        public DataSlmDeviceDefinition ToDataSlmDeviceDefinition => new()
        {
            DeviceSN = DeviceSN, Password = Password, IpAddress = IpAddress
        };
    }

    public class DataSlmDeviceDefinition
    {
        public string DeviceSN { get; set; }
        public string Password { get; set; }
        public string IpAddress { get; set; }
    }

    public static class DataSlmDeviceDefinitionList
    {
        public static string Serialize(IEnumerable<DataSlmDeviceDefinition> list)
        {
            return JsonConvert.SerializeObject(list);
        }

        public static List<DataSlmDeviceDefinition> Deserialize(string s)
        {
            return JsonConvert.DeserializeObject<List<DataSlmDeviceDefinition>>(s);
        }
    }
}
