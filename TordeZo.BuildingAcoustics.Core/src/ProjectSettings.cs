/*
 * Holds the per-project report and measurement options as bindable properties. Each option is a
 * field with an initial value behind a getter and a setter that routes through SetProperty.
 * CopyFrom pulls every option from another settings object into this one, filling a missing result
 * list from the given standard, sound source, arrangement and method, and building fresh
 * RemoteDevice entries. ToString and FromString turn the whole object into Newtonsoft JSON text
 * and back, so saved settings round-trip through a single string. RemoteDevice is the plain
 * serial-number-and-room pairing kept in that list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TordeZo.BuildingAcoustics.Core.Mvvm;

namespace TordeZo.BuildingAcoustics.Core
{
    public class ProjectSettings : BindableBase
    {
        /// <summary>
        /// The initial values set here are what a new object starts with. Newtonsoft JSON builds
        /// the object with its parameterless constructor before filling properties, so these are
        /// also what FromString leaves in place for any property absent from the text; for example,
        /// Crp stays 3 and MaxRta stays 110 when their keys are missing.
        /// </summary>
        private double _tmfmax = 0.5;
        private double _t0 = 0.5;
        private byte[] _logo;
        private bool _alignTitleToTheLeft;
        private bool _showAppendix;
        private bool _hideEquipment;
        private bool _hideAreaOfCommonPartition;
        private bool _hideSourceRoomVolume;
        private bool _hideReceivingRoomVolume;
        private bool _hideSignature;
        private string _testInstitute;
        private byte[] _signature;
        private double _crp = 3;
        private double _clp;
        private bool _uncertainty;
        private List<ResultEnabled> _resultEnabledList;
        private double _minRta;
        private double _maxRta = 110;
        private double _minRt60;
        private double _maxRt60 = 4;
        private double _maxResult = 60;
        private double _maxDelta = 30;
        private int _positions = 2;
        /// <summary>
        /// This field has no initializer, so it is null until assigned or deserialized. CopyFrom
        /// calls into it rather than replacing it, so it must be set before CopyFrom runs.
        /// </summary>
        private Mapping _mapping;
        private int _measurementLength = 15;
        private InputRange _rt60InputRange;
        private Rt60Method _rt60Method;
        private bool _simultaneous = true;
        private bool _usePa3Amplifier;
        private int _rt60MeasurementLength = 3;
        private List<RemoteDevice> _remoteDevices;
        private Unit _unit = default;
        private AstmMethod _astmMethod;
        private Din4109Method _din4109Method;

        public byte[] Logo
        {
            get => _logo;
            set => SetProperty(ref _logo, value);
        }

        public bool AlignTitleToTheLeft
        {
            get => _alignTitleToTheLeft;
            set => SetProperty(ref _alignTitleToTheLeft, value);
        }

        public bool ShowAppendix
        {
            get => _showAppendix;
            set => SetProperty(ref _showAppendix, value);
        }

        public bool HideEquipment
        {
            get => _hideEquipment;
            set => SetProperty(ref _hideEquipment, value);
        }

        public bool HideAreaOfCommonPartition
        {
            get => _hideAreaOfCommonPartition;
            set => SetProperty(ref _hideAreaOfCommonPartition, value);
        }

        public bool HideSourceRoomVolume
        {
            get => _hideSourceRoomVolume;
            set => SetProperty(ref _hideSourceRoomVolume, value);
        }

        public bool HideReceivingRoomVolume
        {
            get => _hideReceivingRoomVolume;
            set => SetProperty(ref _hideReceivingRoomVolume, value);
        }

        public bool HideSignature
        {
            get => _hideSignature;
            set => SetProperty(ref _hideSignature, value);
        }

        public string TestInstitute
        {
            get => _testInstitute;
            set => SetProperty(ref _testInstitute, value);
        }

        public byte[] Signature
        {
            get => _signature;
            set => SetProperty(ref _signature, value);
        }

        public Unit Unit
        {
            get => _unit;
            set => SetProperty(ref _unit, value);
        }

        public AstmMethod AstmMethod
        {
            get => _astmMethod;
            set => SetProperty(ref _astmMethod, value);
        }

        public Din4109Method Din4109Method
        {
            get => _din4109Method;
            set => SetProperty(ref _din4109Method, value);
        }

        public double Tmfmax
        {
            get => _tmfmax;
            set => SetProperty(ref _tmfmax, value);
        }

        public double T0
        {
            get => _t0;
            set => SetProperty(ref _t0, value);
        }

        public double Crp
        {
            get => _crp;
            set => SetProperty(ref _crp, value);
        }

        public double Clp
        {
            get => _clp;
            set => SetProperty(ref _clp, value);
        }

        public bool Uncertainty
        {
            get => _uncertainty;
            set => SetProperty(ref _uncertainty, value);
        }

        public List<ResultEnabled> ResultEnabledList
        {
            get => _resultEnabledList;
            set => SetProperty(ref _resultEnabledList, value);
        }

        public double MinRta
        {
            get => _minRta;
            set => SetProperty(ref _minRta, value);
        }

        public double MaxRta
        {
            get => _maxRta;
            set => SetProperty(ref _maxRta, value);
        }

        public double MinRt60
        {
            get => _minRt60;
            set => SetProperty(ref _minRt60, value);
        }

        public double MaxRt60
        {
            get => _maxRt60;
            set => SetProperty(ref _maxRt60, value);
        }

        public double MaxResult
        {
            get => _maxResult;
            set => SetProperty(ref _maxResult, value);
        }

        public double MaxDelta
        {
            get => _maxDelta;
            set => SetProperty(ref _maxDelta, value);
        }

        public int Positions
        {
            get => _positions;
            set => SetProperty(ref _positions, value);
        }

        public Mapping Mapping
        {
            get => _mapping;
            set => SetProperty(ref _mapping, value);
        }

        public int MeasurementLength
        {
            get => _measurementLength;
            set => SetProperty(ref _measurementLength, value);
        }

        public InputRange Rt60InputRange
        {
            get => _rt60InputRange;
            set => SetProperty(ref _rt60InputRange, value);
        }

        public Rt60Method Rt60Method
        {
            get => _rt60Method;
            set => SetProperty(ref _rt60Method, value);
        }

        public bool Simultaneous
        {
            get => _simultaneous;
            set => SetProperty(ref _simultaneous, value);
        }

        public bool UsePa3Amplifier
        {
            get => _usePa3Amplifier;
            set => SetProperty(ref _usePa3Amplifier, value);
        }

        public int Rt60MeasurementLength
        {
            get => _rt60MeasurementLength;
            set => SetProperty(ref _rt60MeasurementLength, value);
        }

        public List<RemoteDevice> RemoteDevices
        {
            get => _remoteDevices;
            set => SetProperty(ref _remoteDevices, value);
        }

        /// <summary>
        /// Overwrites this object's options with those of s, one property setter at a time. The
        /// five standard and measurement arguments are used only when s has no result list, to
        /// build a default one. A null s leaves everything unchanged.
        /// </summary>
        public void CopyFrom(ProjectSettings s, StandardFamily family, StandardPart part,
            SoundSource source, TestArrangement testArrangement, MeasurementMethod measurementMethod)
        {
            if (s is null) return;

            // Byte arrays such as Logo and Signature, and the ResultEnabledList below, are
            // assigned by reference, so this object and s share them afterwards. Changing their
            // contents through one object is seen through the other.
            Logo = s.Logo;
            AlignTitleToTheLeft = s.AlignTitleToTheLeft;
            ShowAppendix = s.ShowAppendix;
            HideEquipment = s.HideEquipment;
            HideAreaOfCommonPartition = s.HideAreaOfCommonPartition;
            HideSourceRoomVolume = s.HideSourceRoomVolume;
            HideReceivingRoomVolume = s.HideReceivingRoomVolume;
            HideSignature = s.HideSignature;
            TestInstitute = s.TestInstitute;
            Signature = s.Signature;

            Unit = s.Unit;
            AstmMethod = s.AstmMethod;
            Din4109Method = s.Din4109Method;
            Tmfmax = s.Tmfmax;
            T0 = s.T0;
            Crp = s.Crp;
            Clp = s.Clp;
            Uncertainty = s.Uncertainty;
            // A settings object whose result list was never set, for example one read from JSON
            // without that key, gets a list built for the given family, part, source, arrangement
            // and method instead of null.
            ResultEnabledList = s.ResultEnabledList ?? ResultEnabled.CreateDefault(family, part, source, testArrangement, measurementMethod);
            MinRta = s.MinRta;
            MaxRta = s.MaxRta;
            MinRt60 = s.MinRt60;
            MaxRt60 = s.MaxRt60;
            MaxResult = s.MaxResult;
            MaxDelta = s.MaxDelta;
            Positions = s.Positions;
            // Mapping is not reassigned: its own CopyFrom copies s.Mapping into the instance this
            // object already holds, so this.Mapping must not be null here.
            Mapping.CopyFrom(s.Mapping);
            MeasurementLength = s.MeasurementLength;
            Rt60InputRange = s.Rt60InputRange;
            Rt60Method = s.Rt60Method;
            Simultaneous = s.Simultaneous;
            UsePa3Amplifier = s.UsePa3Amplifier;
            Rt60MeasurementLength = s.Rt60MeasurementLength;
            // Remote devices are rebuilt as new objects holding the same serial number and room,
            // so editing a device in one settings object does not touch the other. A null list on
            // s stays null rather than becoming empty.
            RemoteDevices = s.RemoteDevices?.Select(x => new RemoteDevice {DeviceSN = x.DeviceSN, Room = x.Room})
                .ToList();
        }

        /// <summary>
        /// Serializes every public property with Newtonsoft defaults, including the logo and
        /// signature bytes, which Newtonsoft writes as base64 text. FromString reads this text
        /// back.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Returns a new object rather than updating an existing one; to apply loaded values to
        /// live settings, pass the result to CopyFrom.
        /// </summary>
        public static ProjectSettings FromString(string s)
        {
            return JsonConvert.DeserializeObject<ProjectSettings>(s);
        }
    }

    /// <summary>
    /// Pairs one remote device with the room it is assigned to; CopyFrom copies only these two
    /// properties when duplicating the list.
    /// </summary>
    public class RemoteDevice
    {
        public string DeviceSN { get; set; }
        public Room Room { get; set; }
    }
}
