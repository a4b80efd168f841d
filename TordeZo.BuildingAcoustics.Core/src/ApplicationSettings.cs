/*
 * Holds application-wide defaults as change-notifying properties, and keeps one result-enabled
 * list per combination of standard family, part, sound source, test arrangement and measurement
 * method. CopyFrom(ProjectSettings, ...) stores a project's settings into the slot picked by that
 * combination. CopyTo builds a new ProjectSettings from the same slot, using the same selection
 * branches, so a value stored under one combination is read back under that combination. Airborne
 * and facade share one set of positions, max result and remote-device lists; impact has its own.
 * ToString and FromString round-trip the whole object through JSON.
 */
using Newtonsoft.Json;
using TordeZo.BuildingAcoustics.Core.Mvvm;
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core
{
    public class ApplicationSettings : BindableBase
    {
        /// <summary>
        /// The logo and signature arrays are assigned by reference in CopyFrom and CopyTo, so a
        /// settings object and a project built from it hold the same array instance. The list and
        /// device properties are rebuilt element by element instead.
        /// </summary>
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
        /// <summary>
        /// These three enum fields have no initializer, so they start at the enum's zero value
        /// until set or loaded from JSON.
        /// </summary>
        private Unit _unit;
        private AstmMethod _astmMethod;
        private Din4109Method _din4109Method;
        /// <summary>
        /// These initial values also apply when FromString meets JSON that lacks the matching
        /// property, because Newtonsoft creates the object with its constructor before filling in
        /// values.
        /// </summary>
        private double _tmfmax = 0.5;
        private double _t0 = 0.5;
        private double _crp = 3;
        private double _clp;
        private bool _uncertainty;
        /// <summary>
        /// Each result-enabled slot starts as null. CopyTo treats a null slot as "use the
        /// defaults": the private CopyFrom then calls ResultEnabled.CreateDefault for the requested
        /// combination, so a fresh settings object still yields a usable list.
        /// </summary>
        private List<ResultEnabled> _airborneResultEnabledList;
        private List<ResultEnabled> _impactResultEnabledList;
        private List<ResultEnabled> _impactRubberBallResultEnabledList;
        private List<ResultEnabled> _facadeResultEnabledList;
        private List<ResultEnabled> _facadeGlobalResultEnabledList;
        private List<ResultEnabled> _facadeSia2020ResultEnabledList;
        private List<ResultEnabled> _facadeGlobalDin4109ResultEnabledList;
        private List<ResultEnabled> _astmAirborneResultEnabledList;
        private List<ResultEnabled> _astmImpactResultEnabledList;
        private List<ResultEnabled> _astmFacadeResultEnabledList;
        private List<ResultEnabled> _airborne10140ResultEnabledList;
        private List<ResultEnabled> _airborne10140TechnicalElementResultEnabledList;
        private List<ResultEnabled> _impact10140ResultEnabledList;
        private List<ResultEnabled> _impactRubberBall10140ResultEnabledList;
        private List<ResultEnabled> _airborneBB93ResultEnabledList;
        private List<ResultEnabled> _impactBB93ResultEnabledList;
        private List<ResultEnabled> _facadeNen5077ResultEnabledList;
        /// <summary>
        /// With these initializers the default range for MinRta and MaxRta is 0 to 110, and for
        /// MinRt60 and MaxRt60 it is 0 to 4. Both parts share these ranges, and CopyFrom and CopyTo
        /// copy them whatever the part.
        /// </summary>
        private double _minRta;
        private double _maxRta = 110;
        private double _minRt60;
        private double _maxRt60 = 4;
        /// <summary>
        /// The airborne and facade parts share this pair of fields, which starts at 60 and 2. The
        /// impact part uses its own pair, which starts at 90 and 4.
        /// </summary>
        private double _airborneMaxResult = 60;
        private int _airbornePositions = 2;
        private double _impactMaxResult = 90;
        private int _impactPositions = 4;
        private double _maxDelta = 30;
        private int _measurementLength = 15;
        /// <summary>
        /// Has no initializer. CopyFrom calls Mapping.CopyFrom on the existing instance instead of
        /// replacing it, so Mapping must already be assigned, for example by FromString, before
        /// CopyFrom runs.
        /// </summary>
        private Mapping _mapping;
        /// <summary>
        /// Starts true. This flag decides whether the airborne remote devices live in the
        /// simultaneous slot or the non-simultaneous slot.
        /// </summary>
        private bool _simultaneous = true;
        private InputRange _rt60InputRange;
        private Rt60Method _rt60Method;
        private int _rt60MeasurementLength = 3;
        private bool _usePa3Amplifier;
        /// <summary>
        /// Airborne and facade keep two lists, split by Simultaneous. Impact normally uses
        /// _impactRemoteDevices, but for Din4109 it uses the airborne pair instead.
        /// </summary>
        private List<RemoteDevice> _airborneRemoteDevices;
        private List<RemoteDevice> _airborneSimultaneousRemoteDevices;
        private List<RemoteDevice> _impactRemoteDevices;

        /// <summary>
        /// Each setter goes through BindableBase.SetProperty, so the value is stored in the backing
        /// field and the notification behaviour comes from that base class.
        /// </summary>
        public byte[] Logo
        {
            get { return _logo; }
            set { SetProperty(ref _logo, value); }
        }

        public bool AlignTitleToTheLeft
        {
            get { return _alignTitleToTheLeft; }
            set { SetProperty(ref _alignTitleToTheLeft, value); }
        }

        public bool ShowAppendix
        {
            get { return _showAppendix; }
            set { SetProperty(ref _showAppendix, value); }
        }

        public bool HideEquipment
        {
            get { return _hideEquipment; }
            set { SetProperty(ref _hideEquipment, value); }
        }

        public bool HideAreaOfCommonPartition
        {
            get { return _hideAreaOfCommonPartition; }
            set { SetProperty(ref _hideAreaOfCommonPartition, value); }
        }

        public bool HideSourceRoomVolume
        {
            get { return _hideSourceRoomVolume; }
            set { SetProperty(ref _hideSourceRoomVolume, value); }
        }

        public bool HideReceivingRoomVolume
        {
            get { return _hideReceivingRoomVolume; }
            set { SetProperty(ref _hideReceivingRoomVolume, value); }
        }

        public bool HideSignature
        {
            get { return _hideSignature; }
            set { SetProperty(ref _hideSignature, value); }
        }

        public string TestInstitute
        {
            get { return _testInstitute; }
            set { SetProperty(ref _testInstitute, value); }
        }

        public byte[] Signature
        {
            get { return _signature; }
            set { SetProperty(ref _signature, value); }
        }

        public Unit Unit
        {
            get { return _unit; }
            set { SetProperty(ref _unit, value); }
        }

        public AstmMethod AstmMethod
        {
            get { return _astmMethod; }
            set { SetProperty(ref _astmMethod, value); }
        }

        public Din4109Method Din4109Method
        {
            get { return _din4109Method; }
            set { SetProperty(ref _din4109Method, value); }
        }

        public double Tmfmax
        {
            get { return _tmfmax; }
            set { SetProperty(ref _tmfmax, value); }
        }

        public double T0
        {
            get { return _t0; }
            set { SetProperty(ref _t0, value); }
        }

        public double Crp
        {
            get { return _crp; }
            set { SetProperty(ref _crp, value); }
        }

        public double Clp
        {
            get { return _clp; }
            set { SetProperty(ref _clp, value); }
        }

        public bool Uncertainty
        {
            get { return _uncertainty; }
            set { SetProperty(ref _uncertainty, value); }
        }

        /// <summary>
        /// The setter keeps the list reference it is given. CopyFrom always hands it a freshly
        /// built list, so it is never the project's own instance.
        /// </summary>
        public List<ResultEnabled> AirborneResultEnabledList
        {
            get { return _airborneResultEnabledList; }
            set { SetProperty(ref _airborneResultEnabledList, value); }
        }

        public List<ResultEnabled> ImpactResultEnabledList
        {
            get { return _impactResultEnabledList; }
            set { SetProperty(ref _impactResultEnabledList, value); }
        }

        public List<ResultEnabled> ImpactRubberBallResultEnabledList
        {
            get { return _impactRubberBallResultEnabledList; }
            set { SetProperty(ref _impactRubberBallResultEnabledList, value); }
        }

        public List<ResultEnabled> FacadeResultEnabledList
        {
            get { return _facadeResultEnabledList; }
            set { SetProperty(ref _facadeResultEnabledList, value); }
        }

        public List<ResultEnabled> FacadeGlobalResultEnabledList
        {
            get { return _facadeGlobalResultEnabledList; }
            set { SetProperty(ref _facadeGlobalResultEnabledList, value); }
        }

        public List<ResultEnabled> FacadeSia2020ResultEnabledList
        {
            get { return _facadeSia2020ResultEnabledList; }
            set { SetProperty(ref _facadeSia2020ResultEnabledList, value); }
        }

        public List<ResultEnabled> FacadeGlobalDin4109ResultEnabledList
        {
            get { return _facadeGlobalDin4109ResultEnabledList; }
            set { SetProperty(ref _facadeGlobalDin4109ResultEnabledList, value); }
        }

        public List<ResultEnabled> AstmAirborneResultEnabledList
        {
            get { return _astmAirborneResultEnabledList; }
            set { SetProperty(ref _astmAirborneResultEnabledList, value); }
        }

        public List<ResultEnabled> AstmImpactResultEnabledList
        {
            get { return _astmImpactResultEnabledList; }
            set { SetProperty(ref _astmImpactResultEnabledList, value); }
        }

        public List<ResultEnabled> AstmFacadeResultEnabledList
        {
            get { return _astmFacadeResultEnabledList; }
            set { SetProperty(ref _astmFacadeResultEnabledList, value); }
        }

        public List<ResultEnabled> Airborne10140ResultEnabledList
        {
            get { return _airborne10140ResultEnabledList; }
            set { SetProperty(ref _airborne10140ResultEnabledList, value); }
        }

        public List<ResultEnabled> Airborne10140TechnicalElementResultEnabledList
        {
            get { return _airborne10140TechnicalElementResultEnabledList; }
            set { SetProperty(ref _airborne10140TechnicalElementResultEnabledList, value); }
        }

        public List<ResultEnabled> Impact10140ResultEnabledList
        {
            get { return _impact10140ResultEnabledList; }
            set { SetProperty(ref _impact10140ResultEnabledList, value); }
        }

        public List<ResultEnabled> ImpactRubberBall10140ResultEnabledList
        {
            get { return _impactRubberBall10140ResultEnabledList; }
            set { SetProperty(ref _impactRubberBall10140ResultEnabledList, value); }
        }

        public List<ResultEnabled> AirborneBB93ResultEnabledList
        {
            get { return _airborneBB93ResultEnabledList; }
            set { SetProperty(ref _airborneBB93ResultEnabledList, value); }
        }

        public List<ResultEnabled> ImpactBB93ResultEnabledList
        {
            get { return _impactBB93ResultEnabledList; }
            set { SetProperty(ref _impactBB93ResultEnabledList, value); }
        }

        public List<ResultEnabled> FacadeNen5077ResultEnabledList
        {
            get { return _facadeNen5077ResultEnabledList; }
            set { SetProperty(ref _facadeNen5077ResultEnabledList, value); }
        }

        public double MinRta
        {
            get { return _minRta; }
            set { SetProperty(ref _minRta, value); }
        }

        public double MaxRta
        {
            get { return _maxRta; }
            set { SetProperty(ref _maxRta, value); }
        }

        public double MinRt60
        {
            get { return _minRt60; }
            set { SetProperty(ref _minRt60, value); }
        }

        public double MaxRt60
        {
            get { return _maxRt60; }
            set { SetProperty(ref _maxRt60, value); }
        }

        /// <summary>
        /// Besides its own notification, the setter raises one for AirborneMinResult, because that
        /// value is derived from this one and has no setter of its own to notify bindings.
        /// </summary>
        public double AirborneMaxResult
        {
            get { return _airborneMaxResult; }
            set { SetProperty(ref _airborneMaxResult, value); OnPropertyChanged(nameof(AirborneMinResult)); }
        }

        /// <summary>
        /// Always 60 below the maximum. For example, the default maximum of 60 gives 0, and a
        /// maximum of 75 gives 15. The value is serialized by ToString but cannot be set back by
        /// FromString.
        /// </summary>
        public double AirborneMinResult => _airborneMaxResult - 60;

        public int AirbornePositions
        {
            get { return _airbornePositions; }
            set { SetProperty(ref _airbornePositions, value); }
        }

        public double ImpactMaxResult
        {
            get { return _impactMaxResult; }
            // Notifies ImpactMinResult as well, because that value is computed from this field.
            set { SetProperty(ref _impactMaxResult, value); OnPropertyChanged(nameof(ImpactMinResult)); }
        }

        /// <summary>
        /// Also a 60 wide window. The default maximum of 90 gives a minimum of 30.
        /// </summary>
        public double ImpactMinResult => _impactMaxResult - 60;

        public int ImpactPositions
        {
            get { return _impactPositions; }
            set { SetProperty(ref _impactPositions, value); }
        }

        public double MaxDelta
        {
            get { return _maxDelta; }
            // Notifies MinDelta, which is derived from this field.
            set { SetProperty(ref _maxDelta, value); OnPropertyChanged(nameof(MinDelta)); }
        }

        /// <summary>
        /// The default MaxDelta of 30 gives a MinDelta of -30. A MaxDelta of 60 gives 0.
        /// </summary>
        public double MinDelta => _maxDelta - 60;

        public Mapping Mapping
        {
            get { return _mapping; }
            set { SetProperty(ref _mapping, value); }
        }

        public int MeasurementLength
        {
            get { return _measurementLength; }
            set { SetProperty(ref _measurementLength, value); }
        }

        public InputRange Rt60InputRange
        {
            get { return _rt60InputRange; }
            set { SetProperty(ref _rt60InputRange, value); }
        }

        public Rt60Method Rt60Method
        {
            get { return _rt60Method; }
            set { SetProperty(ref _rt60Method, value); }
        }

        public bool Simultaneous
        {
            get { return _simultaneous; }
            set { SetProperty(ref _simultaneous, value); }
        }

        public bool UsePa3Amplifier
        {
            get { return _usePa3Amplifier; }
            set { SetProperty(ref _usePa3Amplifier, value); }
        }

        public int Rt60MeasurementLength
        {
            get { return _rt60MeasurementLength; }
            set { SetProperty(ref _rt60MeasurementLength, value); }
        }

        public List<RemoteDevice> AirborneRemoteDevices
        {
            get { return _airborneRemoteDevices; }
            set { SetProperty(ref _airborneRemoteDevices, value); }
        }

        public List<RemoteDevice> AirborneSimultaneousRemoteDevices
        {
            get { return _airborneSimultaneousRemoteDevices; }
            set { SetProperty(ref _airborneSimultaneousRemoteDevices, value); }
        }

        public List<RemoteDevice> ImpactRemoteDevices
        {
            get { return _impactRemoteDevices; }
            set { SetProperty(ref _impactRemoteDevices, value); }
        }

        /// <summary>
        /// Does nothing when s is null. Otherwise it first copies the settings that do not depend
        /// on the standard. It then routes the project's result list, positions, max result and
        /// remote devices into the slots chosen by part and family. Last, it copies the shared
        /// ranges and mapping. Both the simultaneous flag and the chosen slot come from s, so a
        /// later CopyTo with the same combination reads the same slot back.
        /// </summary>
        public void CopyFrom(ProjectSettings s, StandardFamily family, StandardPart part, SoundSource source, TestArrangement testArrangement, MeasurementMethod measurementMethod)
        { 
            if (s == null)
            {
                return;
            }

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
            MeasurementLength = s.MeasurementLength;
            Rt60InputRange = s.Rt60InputRange;
            Rt60Method = s.Rt60Method;
            // Simultaneous is assigned before the part switch below. The device slot chosen from
            // s.Simultaneous therefore matches the slot that CopyTo will later pick from this
            // property.
            Simultaneous = s.Simultaneous;
            UsePa3Amplifier = s.UsePa3Amplifier;
            Rt60MeasurementLength = s.Rt60MeasurementLength;

            // Builds the list before choosing where it goes. A non-null project list is cloned
            // entry by entry. A null one is replaced by the defaults for this combination, so the
            // target slot never ends up null from this call.
            var currentList = CopyFrom(s.ResultEnabledList, family, part, source, testArrangement, measurementMethod);

            switch (part)
            {
                case StandardPart.Airborne:
                    // The slot depends on the family. For Iso10140 it also depends on the test
                    // arrangement: ReducedSizeTechnicalElement goes to its own list, and every
                    // other arrangement shares Airborne10140ResultEnabledList. Any family without
                    // its own case falls into the general airborne list.
                    switch (family)
                    { 
                        case StandardFamily.Astm:
                            AstmAirborneResultEnabledList = currentList;
                            break;
                        case StandardFamily.Iso10140:
                            if (testArrangement == TestArrangement.ReducedSizeTechnicalElement)
                            {
                                Airborne10140TechnicalElementResultEnabledList = currentList;
                            }
                            else
                            {
                                Airborne10140ResultEnabledList = currentList;
                            }
                            break;            
                        case StandardFamily.BB93:
                            AirborneBB93ResultEnabledList = currentList;
                            break;
                        default:
                            AirborneResultEnabledList = currentList;
                            break;
                    }
                    
                    AirbornePositions = s.Positions;
                    // Assigning through the property also raises the AirborneMinResult
                    // notification. For example, a project MaxResult of 70 makes AirborneMinResult
                    // 10.
                    AirborneMaxResult = s.MaxResult;

                    if (s.Simultaneous)
                    {
                        // If the project has no device list, the ?. operator leaves this slot
                        // null. Otherwise each device is rebuilt with only DeviceSN and Room, so
                        // later changes on either side do not affect the other's device objects.
                        AirborneSimultaneousRemoteDevices = s.RemoteDevices?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                    }
                    else
                    {
                        AirborneRemoteDevices = s.RemoteDevices?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                    }
                    break;

                case StandardPart.Impact:
                    switch (family)
                    { 
                        case StandardFamily.Astm:
                            AstmImpactResultEnabledList = currentList;
                            break;
                        case StandardFamily.Iso10140:
                            // Uses the rubber-ball list only when the standard supports a rubber
                            // ball for this part and the source is RubberBall. A RubberBall source
                            // under a standard without that support falls back to the tapping
                            // list.
                            if (Standards.SupportsRubberBall(family, part) && source == SoundSource.RubberBall)
                            {
                                ImpactRubberBall10140ResultEnabledList = currentList;
                            }
                            else
                            {
                                Impact10140ResultEnabledList = currentList;
                            }
                            break;        
                        case StandardFamily.BB93:
                            ImpactBB93ResultEnabledList = currentList;
                            break;
                        // Covers every other family, Din4109 included, with the same rubber-ball
                        // test as the Iso10140 case, but writing to the general impact lists.
                        default:
                            if (Standards.SupportsRubberBall(family, part) && source == SoundSource.RubberBall)
                            {
                                ImpactRubberBallResultEnabledList = currentList;
                            }
                            else
                            {
                                ImpactResultEnabledList = currentList;
                            }
                            break;
                    }
                    
                    ImpactPositions = s.Positions;
                    // Impact results go into the impact pair, so they never overwrite the airborne
                    // positions or maximum.
                    ImpactMaxResult = s.MaxResult;

                    // Under Din4109 an impact project's remote devices are stored in the airborne
                    // slots, chosen by s.Simultaneous. CopyTo reads them back from the same place
                    // for Din4109 impact.
                    if (family == StandardFamily.Din4109)
                    {
                        if (s.Simultaneous)
                        {
                            AirborneSimultaneousRemoteDevices = s.RemoteDevices?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                        }
                        else
                        {
                            AirborneRemoteDevices = s.RemoteDevices?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                        }
                    }
                    else
                    {
                        ImpactRemoteDevices = s.RemoteDevices?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                    }
                    
                    break;
                // A facade project writes its positions and max result into the airborne fields,
                // so the airborne and facade parts overwrite each other's values.
                case StandardPart.Facade:

                    switch (family)
                    { 
                        case StandardFamily.Astm:
                            AstmFacadeResultEnabledList = currentList;
                            break;         
                        case StandardFamily.Nen5077:
                            FacadeNen5077ResultEnabledList = currentList;
                            break;
                        default:
                            // The order of the checks matters. Din4109 with GlobalLoudspeaker is
                            // matched first, then Sia181_2020 with ElementLoudspeaker. After those
                            // comes any standard that supports a measurement method with an
                            // element method, and everything else takes the global list. For
                            // example, Din4109 with ElementLoudspeaker skips the first check and,
                            // if its standard supports methods, lands in FacadeResultEnabledList.
                            if (family == StandardFamily.Din4109 && measurementMethod == MeasurementMethod.GlobalLoudspeaker)
                            {
                                FacadeGlobalDin4109ResultEnabledList = currentList;
                            }
                            else if(family == StandardFamily.Sia181_2020 && measurementMethod == MeasurementMethod.ElementLoudspeaker)
                            {
                                FacadeSia2020ResultEnabledList = currentList;
                            }
                            else if (Standards.SupportsMeasurementMethod(family, part) && MeasurementMethods.IsElement(measurementMethod))
                            {
                                FacadeResultEnabledList = currentList;
                            }
                            else
                            {
                                FacadeGlobalResultEnabledList = currentList;
                            }
                            break;
                    }

                    AirbornePositions = s.Positions;
                    AirborneMaxResult = s.MaxResult;

                    if (s.Simultaneous)
                    {
                        AirborneSimultaneousRemoteDevices = s.RemoteDevices?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                    }
                    else
                    {
                        AirborneRemoteDevices = s.RemoteDevices?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                    }
                    break;
            }

            // These ranges are copied for every part, so they carry over between airborne, impact
            // and facade.
            MinRta = s.MinRta;
            MaxRta = s.MaxRta;
            MinRt60 = s.MinRt60;
            MaxRt60 = s.MaxRt60;
            MaxDelta = s.MaxDelta;
            
            // Copies into the existing Mapping object instead of replacing it, so anything bound
            // to that instance keeps its reference.
            Mapping.CopyFrom(s.Mapping);
        }

        /// <summary>
        /// Mirrors CopyFrom, using the same branch for every combination. The result list is cloned
        /// from the chosen slot, or created as defaults when that slot is null. The device lists
        /// are rebuilt entry by entry, so the returned project shares no list or device objects
        /// with these settings.
        /// </summary>
        public ProjectSettings CopyTo(StandardFamily family, StandardPart part, SoundSource source, TestArrangement testArrangement, MeasurementMethod measurementMethod)
        {
            // The project starts with a default mapping. The settings' own mapping is copied into
            // it at the end.
            ProjectSettings s = new ProjectSettings() { Mapping = Mapping.CreateDefault() };
            s.Logo = Logo;
            s.AlignTitleToTheLeft = AlignTitleToTheLeft;
            s.ShowAppendix = ShowAppendix;
            s.HideEquipment = HideEquipment;
            s.HideAreaOfCommonPartition = HideAreaOfCommonPartition;
            s.HideSourceRoomVolume = HideSourceRoomVolume;
            s.HideReceivingRoomVolume = HideReceivingRoomVolume;
            s.HideSignature = HideSignature;
            s.TestInstitute = TestInstitute;
            s.Signature = Signature;
            s.Unit = Unit;
            s.AstmMethod = AstmMethod;
            s.Din4109Method = Din4109Method;
            s.Tmfmax = Tmfmax;
            s.T0 = T0;
            s.Crp = Crp;
            s.Clp = Clp;
            s.Uncertainty = Uncertainty;
            s.MeasurementLength = MeasurementLength;
            s.Rt60InputRange = Rt60InputRange;
            s.Rt60Method = Rt60Method;
            s.Simultaneous = Simultaneous;
            s.UsePa3Amplifier = UsePa3Amplifier;
            s.Rt60MeasurementLength = Rt60MeasurementLength;

            // Stays null if part matches none of the cases below. Positions, MaxResult and
            // RemoteDevices are then left unset, and the call at the end still fills
            // ResultEnabledList with defaults.
            List<ResultEnabled> list = null;

            switch (part)
            {
                case StandardPart.Airborne:
                    switch (family)
                    { 
                        case StandardFamily.Astm:
                            list = AstmAirborneResultEnabledList;
                            break;
                        case StandardFamily.Iso10140:
                            if (testArrangement == TestArrangement.ReducedSizeTechnicalElement)
                            {
                                list = Airborne10140TechnicalElementResultEnabledList;
                            }
                            else
                            {
                                list = Airborne10140ResultEnabledList;
                            }
                            break;             
                        case StandardFamily.BB93:
                            list = AirborneBB93ResultEnabledList;
                            break;
                        default:
                            list = AirborneResultEnabledList;
                            break;
                    }

                    s.Positions = AirbornePositions;
                    s.MaxResult = AirborneMaxResult;
                    // Reads the slot that matches the current Simultaneous value. If that slot is
                    // null, RemoteDevices is null as well.
                    s.RemoteDevices = (Simultaneous ? AirborneSimultaneousRemoteDevices : AirborneRemoteDevices)?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                    break;

                case StandardPart.Impact:
                    switch (family)
                    { 
                        case StandardFamily.Astm:
                            list = AstmImpactResultEnabledList;
                            break;
                        case StandardFamily.Iso10140:
                            if (Standards.SupportsRubberBall(family, part) && source == SoundSource.RubberBall)
                            {
                                list = ImpactRubberBall10140ResultEnabledList;
                            }
                            else
                            {
                                list = Impact10140ResultEnabledList;
                            }
                            break;
                        case StandardFamily.BB93:
                            list = ImpactBB93ResultEnabledList;
                            break;
                        default:
                            // The same rule as CopyFrom: a rubber-ball source only selects the
                            // rubber-ball list when the standard supports it for this part.
                            if (Standards.SupportsRubberBall(family, part) && source == SoundSource.RubberBall)
                            {
                                list = ImpactRubberBallResultEnabledList;
                            }
                            else
                            {
                                list = ImpactResultEnabledList;
                            }
                            break;
                    }

                    s.Positions = ImpactPositions;
                    s.MaxResult = ImpactMaxResult;

                    if(family == StandardFamily.Din4109)
                    {
                        // Din4109 impact projects take their devices from the airborne slots,
                        // matching where CopyFrom stored them.
                        s.RemoteDevices = (Simultaneous ? AirborneSimultaneousRemoteDevices : AirborneRemoteDevices)?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                    }
                    else
                    {
                        s.RemoteDevices = ImpactRemoteDevices?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                    }
                    break;
                case StandardPart.Facade:

                    switch (family)
                    { 
                        case StandardFamily.Astm:
                            list = AstmFacadeResultEnabledList;
                            break;
                        case StandardFamily.Nen5077:
                            list = FacadeNen5077ResultEnabledList;
                            break;
                        default:
                            if (family == StandardFamily.Din4109 && measurementMethod == MeasurementMethod.GlobalLoudspeaker)
                            {
                                list = FacadeGlobalDin4109ResultEnabledList;
                            }
                            else if (family == StandardFamily.Sia181_2020 && measurementMethod == MeasurementMethod.ElementLoudspeaker)
                            {
                                list = FacadeSia2020ResultEnabledList;
                            }
                            else if (Standards.SupportsMeasurementMethod(family, part) && MeasurementMethods.IsElement(measurementMethod))
                            {
                                list = FacadeResultEnabledList;
                            }
                            else 
                            { 
                                list = FacadeGlobalResultEnabledList;
                            }
                            break;
                    }

                    // A facade project receives the airborne positions and maximum, the same pair
                    // that CopyFrom writes for facade.
                    s.Positions = AirbornePositions;
                    s.MaxResult = AirborneMaxResult;
                    s.RemoteDevices = (Simultaneous ? AirborneSimultaneousRemoteDevices : AirborneRemoteDevices)?.Select(x => new RemoteDevice { DeviceSN = x.DeviceSN, Room = x.Room }).ToList();
                    break;
            }

            // When the selected slot has never been filled, the project gets the defaults for this
            // combination. Those defaults are not stored back into the slot.
            s.ResultEnabledList = CopyFrom(list, family, part, source, testArrangement, measurementMethod);

            s.MinRta = MinRta;
            s.MaxRta = MaxRta;
            s.MinRt60 = MinRt60;
            s.MaxRt60 = MaxRt60;
            s.MaxDelta = MaxDelta;
            // Copies the settings' mapping into the default one created above. The settings' own
            // Mapping is only read here, so it must not be null at this point.
            s.Mapping.CopyFrom(Mapping);
            return s;
        }

        /// <summary>
        /// A non-null list is cloned into a new list with a new ResultEnabled for each entry,
        /// carrying only Group and IsEnabled. An empty list therefore stays empty and does not turn
        /// into defaults. Only null triggers CreateDefault. Both callers here pass every argument,
        /// so the default parameter values are used only by callers that omit them.
        /// </summary>
        private static List<ResultEnabled> CopyFrom(List<ResultEnabled> list, 
                                                    StandardFamily standardFamily, 
                                                    StandardPart standardPart, 
                                                    SoundSource soundSource = SoundSource.TappingMachine,
                                                    TestArrangement testArrangement = TestArrangement.FullSizeTestOpening,
                                                    MeasurementMethod measurementMethod = MeasurementMethod.ElementLoudspeaker)
        {
            if (list != null)
            {
                return list.Select(x => new ResultEnabled(x.Group, x.IsEnabled)).ToList();
            }

            return ResultEnabled.CreateDefault(standardFamily, standardPart, soundSource, testArrangement, measurementMethod);
        }

        /// <summary>
        /// Serializes every public readable property with Newtonsoft.Json. This includes the
        /// derived minimum values, and the byte arrays are written as base64 strings.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Newtonsoft builds the object with the parameterless constructor and then sets properties
        /// through their setters, so field initializers cover any property missing from the JSON.
        /// The read-only minimum values in the JSON are skipped.
        /// </summary>
        public static ApplicationSettings FromString(string s)
        {
            return JsonConvert.DeserializeObject<ApplicationSettings>(s);
        }
    }
}
