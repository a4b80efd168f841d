/*
 * Holds one building-acoustics test project for data binding: the standard configuration, report
 * fields, room geometry, imported spectra and the OxyPlot models that show them. New, or Load,
 * which calls it, sets the configuration and builds the four charts. It has to run before anything
 * that recalculates, because Calculate and the volume setters use those charts. Measurements
 * arrive through AddMeasurement, LoadMeasurements or the special import, get blocks through
 * AssignBlocks, and ValidateMeasurementBlock prunes them whenever the configuration or a room
 * volume changes. Calculate then builds a fresh Partition from a snapshot of the measurements and
 * copies its calculations, results, ratings and flags into the observable collections and charts,
 * carrying the user's selections over by name. Save and Load move the state as JSON passed through
 * a position-dependent byte shift, and HasChanged tracks edits between them.
 */
namespace TordeZo.BuildingAcoustics.Core;

using Data;
using Mvvm;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Property setters go through SetProperty from BindableBase and discard its result. Derived
/// properties such as ImportLevel, MaxFrequencyIndex, AreaUnit or Message are announced with
/// explicit OnPropertyChanged calls instead.
/// </summary>
public class MainViewModel: BindableBase
{
	#region Standard Properties
	/// <summary>
	/// Display text from Standards.GetStandard for the current family and part. New sets it, and
	/// UpdateSettings refreshes it only when the part changes, since the family cannot change
	/// there.
	/// </summary>
	public string Standard { get; private set; }

	private SoundSource _soundSource;
	/// <summary>
	/// StandardFamily is assigned in New alone, so a project keeps its family until New or Load
	/// runs again; StandardPart can also change through UpdateSettings.
	/// </summary>
	public StandardFamily StandardFamily { get; private set; }
	public StandardPart StandardPart { get; private set; }

	public SoundSource SoundSource
	{
		get => _soundSource;
		// Falls back to TappingMachine whenever the current family and part do not support the
		// rubber ball, so StandardFamily and StandardPart must be set before this setter runs, as
		// New and UpdateSettings do. ImportLevel and MaxFrequencyIndex are raised unconditionally
		// because both are computed from the sound source.
		private set
		{
			if( !Standards.SupportsRubberBall(StandardFamily, StandardPart) )
				value = SoundSource.TappingMachine;

			_ = SetProperty(ref _soundSource, value);
			OnPropertyChanged(nameof(ImportLevel));
			OnPropertyChanged(nameof(MaxFrequencyIndex));
		}
	}

	public ImportLevel ImportLevel
	{
		get
		{
			// Chooses the level type that imported spectra must have. RubberBall gives Max
			// whatever the method; otherwise a method accepted by IsSingleEventLevel gives E, and
			// anything else gives Eq. AssignBlock, ValidateMeasurementBlock, the chart titles and
			// the rating texts all branch on this value.
			return SoundSource == SoundSource.RubberBall
				? ImportLevel.Max
				: MeasurementMethods.IsSingleEventLevel(MeasurementMethod)
					? ImportLevel.E
					: ImportLevel.Eq;
		}
	}

	/// <summary>
	/// Exclusive upper bound on frequency indices for the spectrum charts, the result table and
	/// Copy. Max imports are cut to 12 bands, giving an axis of 0..11; other imports use
	/// Const.AirborneFrequenciesCount bands. It changes only through SoundSource, because
	/// ImportLevel is Max only for the rubber ball.
	/// </summary>
	public int MaxFrequencyIndex => ImportLevel == ImportLevel.Max ? 12 : Const.AirborneFrequenciesCount;
	private TestArrangement _testArrangement;

	public TestArrangement TestArrangement
	{
		get => _testArrangement;
		// Unlike the other configuration setters, this one has no fallback and raises no dependent
		// properties. It still steers ValidateMeasurementBlock, the special-import choices, the
		// flanking bands in BuildCalculationsChart and the partition.
		private set => _ = SetProperty(ref _testArrangement, value);
	}

	private MeasurementMethod _measurementMethod;

	public MeasurementMethod MeasurementMethod
	{
		get => _measurementMethod;
		// Forced to ElementLoudspeaker when the family and part offer no choice of method.
		// ImportLevel is raised because a single-event method turns Eq into E. MaxFrequencyIndex
		// is not raised, since the method can never produce Max.
		private set
		{
			if( !Standards.SupportsMeasurementMethod(StandardFamily, StandardPart) )
				value = MeasurementMethod.ElementLoudspeaker;

			_ = SetProperty(ref _measurementMethod, value);
			OnPropertyChanged(nameof(ImportLevel));
		}
	}

	/// <summary>
	/// Unit suffixes for bound labels, built in New and UpdateSettings from the unit abbreviation
	/// plus a superscript two or three.
	/// </summary>
	public string AreaUnit { get; private set; }
	public string VolumeUnit { get; private set; }
	#endregion

	#region ClientInfo Properties
	private string _client;
	/// <summary>
	/// These report fields, like Appendix, NumberOfTest, Date and Image below, set HasChanged even
	/// when the new value equals the old one. New and Load, which assign them, clear HasChanged
	/// again at their end.
	/// </summary>
	public string Client
	{
		get => _client;
		set
		{
			_ = SetProperty(ref _client, value);
			HasChanged = true;
		}
	}

	private string _object;
	public string Object
	{
		get => _object;
		set
		{
			_ = SetProperty(ref _object, value);
			HasChanged = true;
		}
	}

	private string _description;
	public string Description
	{
		get => _description;
		set
		{
			_ = SetProperty(ref _description, value);
			HasChanged = true;
		}
	}

	private DateTime _dateOfTest;
	public DateTime DateOfTest
	{
		get => _dateOfTest;
		set
		{
			_ = SetProperty(ref _dateOfTest, value);
			HasChanged = true;
		}
	}
	#endregion

	#region Data Properties

	private double _sourceRoomVolume;
	/// <summary>
	/// After the clamp, the stored value goes to RefreshAssignable together with the other room
	/// volume. ValidateMeasurementBlock then unassigns measurements that no longer fit, and
	/// Calculate rebuilds the results. The clamp applies only while SupportsCorner holds: otherwise
	/// a volume of 5 is kept as 5, while with corner support in feet an input of 300 becomes 353.1.
	/// Because Calculate touches the charts, this setter must not run before New has built them.
	/// </summary>
	public double SourceRoomVolume
	{
		get => _sourceRoomVolume;
		set
		{
			// Minimum room volume when corner positions are supported: 10 in meters, otherwise
			// 353.1 in feet. Values below it are raised silently.
			double min = Settings.Unit == Unit.Meters ? 10 : 353.1;
			if( Standards.SupportsCorner(StandardFamily, StandardPart, SoundSource, MeasurementMethod) && value < min )
				value = min;

			_ = SetProperty(ref _sourceRoomVolume, value);
			Blocks.RefreshAssignable(Settings.Positions, StandardFamily, StandardPart, SoundSource, MeasurementMethod, value, ReceivingRoomVolume, Settings.Unit);
			ValidateMeasurementBlock();
			Calculate();
		}
	}

	private double _receivingRoomVolume;
	/// <summary>
	/// Mirrors SourceRoomVolume, with the new value in the receiving-room slot of
	/// RefreshAssignable. The receiving volume also feeds the C2/BC2 check in
	/// ValidateMeasurementBlock, the 24.5 cubic meter uncertainty cutoff in GetRatingValue and the
	/// volume terms in GetSecondRatingValue.
	/// </summary>
	public double ReceivingRoomVolume
	{
		get => _receivingRoomVolume;
		set
		{
			double min = Settings.Unit == Unit.Meters ? 10 : 353.1;
			if( Standards.SupportsCorner(StandardFamily, StandardPart, SoundSource, MeasurementMethod) && value < min )
				value = min;

			_ = SetProperty(ref _receivingRoomVolume, value);
			Blocks.RefreshAssignable(Settings.Positions, StandardFamily, StandardPart, SoundSource, MeasurementMethod, SourceRoomVolume, value, Settings.Unit);
			ValidateMeasurementBlock();
			Calculate();
		}
	}

	/// <summary>
	/// Unassigns, by setting Blocks.NonAssigned, each measurement whose block the current
	/// configuration does not allow; the rules run one after another, and a measurement dropped by
	/// any rule stays unassigned. Corner groups need a room below 24.5 m³ after conversion plus
	/// corner support, so a 20 m³ source room keeps C1 but 30 m³ drops it. Positions above
	/// Settings.Positions go, L1 and L2 must match ImportLevel, and B2 goes for E imports. Each
	/// special-import reference group survives only under the same test that SpecialImportGetBlock
	/// uses.
	/// </summary>
	private void ValidateMeasurementBlock()
	{
		//C1 - source room corner
		if( Units.ToCubicMeters(Settings.Unit, SourceRoomVolume) >= 24.5 || !Standards.SupportsCorner(StandardFamily, StandardPart, SoundSource, MeasurementMethod) )
			foreach( Measurement m in Measurements.Where(x => x.Block.Group == Group.C1).ToList() )
				m.Block = Blocks.NonAssigned;

		//C2 - receiving room corner
		if( Units.ToCubicMeters(Settings.Unit, ReceivingRoomVolume) >= 24.5 || !Standards.SupportsCorner(StandardFamily, StandardPart, SoundSource, MeasurementMethod) )
			foreach( Measurement m in Measurements.Where(x => x.Block.Group == Group.C2 || x.Block.Group == Group.BC2).ToList() )
				m.Block = Blocks.NonAssigned;

		//impact: L1 only at position 0, no C1
		if( StandardPart == StandardPart.Impact )
			foreach( Measurement m in Measurements.Where(x => (x.Block.Group == Group.L1 && x.Block.Position != 0) || x.Block.Group == Group.C1).ToList() )
				m.Block = Blocks.NonAssigned;

		//position limits
		foreach( Measurement m in Measurements.Where(x => x.Block.Position > Settings.Positions).ToList() )
			m.Block = Blocks.NonAssigned;

		//L1 and L2 must match the import level
		foreach( Measurement m in Measurements.Where(x => x.Block.Group == Group.L2 && ImportLevel != x.Level).ToList() )
			m.Block = Blocks.NonAssigned;
		// Together with the impact rule above and the airborne-difference rule below, L1 is kept
		// for impact parts only at position 0 under Din4109, and for other parts only at positions
		// other than 0. An L1 measurement at position 0 in an Iso16283 airborne project, for
		// instance, ends up unassigned.
		foreach( Measurement m in Measurements.Where(x => x.Block.Group == Group.L1 && ImportLevel != x.Level).ToList() )
			m.Block = Blocks.NonAssigned;

		//special case: B2 not for SEL import
		if( ImportLevel == ImportLevel.E )
			foreach( Measurement m in Measurements.Where(x => x.Block.Group == Group.B2).ToList() )
				m.Block = Blocks.NonAssigned;

		//not airborne difference
		if( StandardFamily != StandardFamily.Din4109 || StandardPart != StandardPart.Impact )
			foreach( Measurement m in Measurements.Where(x => (x.Block.Group == Group.L1 && x.Block.Position == 0) || x.Block.Group == Blocks.AirborneDifference.Group).ToList() )
				m.Block = Blocks.NonAssigned;

		//not Ln,0
		if( StandardFamily != StandardFamily.Iso10140 || StandardPart != StandardPart.Impact || SoundSource != SoundSource.TappingMachine )
			foreach( Measurement m in Measurements.Where(x => x.Block.Group == Blocks.ReferenceLevel.Group).ToList() )
				m.Block = Blocks.NonAssigned;

		//not L'impact,F,max,0
		if( StandardFamily != StandardFamily.Iso10140 || StandardPart != StandardPart.Impact || SoundSource != SoundSource.RubberBall )
			foreach( Measurement m in Measurements.Where(x => x.Block.Group == Blocks.ReferenceLiCommaFmax.Group).ToList() )
				m.Block = Blocks.NonAssigned;

		//not R'max,0
		if( StandardFamily != StandardFamily.Iso10140 || StandardPart != StandardPart.Airborne || TestArrangement != TestArrangement.FullSizeTestOpening )
			foreach( Measurement m in Measurements.Where(x => x.Block.Group == Blocks.ReferenceRPrimemax.Group).ToList() )
				m.Block = Blocks.NonAssigned;

		//not RF,0
		if( StandardFamily != StandardFamily.Iso10140 || StandardPart != StandardPart.Airborne || TestArrangement != TestArrangement.ReducedSizeBuildingElement )
			foreach( Measurement m in Measurements.Where(x => x.Block.Group == Blocks.ReferenceRPrimeF.Group).ToList() )
				m.Block = Blocks.NonAssigned;

		//not Dn,e,F,0
		if( StandardFamily != StandardFamily.Iso10140 || StandardPart != StandardPart.Airborne || TestArrangement != TestArrangement.ReducedSizeTechnicalElement )
			foreach( Measurement m in Measurements.Where(x => x.Block.Group == Blocks.ReferenceDnCommaeCommaF.Group).ToList() )
				m.Block = Blocks.NonAssigned;

		//not R'0
		if( !Standards.SupportsDoorMeasurement(StandardFamily, StandardPart) )
			foreach( Measurement m in Measurements.Where(x => x.Block.Group == Blocks.ReferenceRPrime.Group).ToList() )
				m.Block = Blocks.NonAssigned;
	}

	private double _areaOfCommonPartition;

	/// <summary>
	/// Recalculates on every assignment with no bound check; New sets 40. Besides feeding the
	/// partition, the Nen5077 second rating values divide by this area inside a logarithm, so a
	/// zero area there gives an infinite log term.
	/// </summary>
	public double AreaOfCommonPartition
	{
		get => _areaOfCommonPartition;
		set
		{
			_ = SetProperty(ref _areaOfCommonPartition, value);
			Calculate();
		}
	}

	private int _angleOfIncidence;
	/// <summary>
	/// Angle in degrees, 45 after New. It goes into the partition, the result Calculations, the
	/// rating names and the ASTM facade rating text, and each change recalculates.
	/// </summary>
	public int AngleOfIncidence
	{
		get => _angleOfIncidence;
		set
		{
			_ = SetProperty(ref _angleOfIncidence, value);
			Calculate();
		}
	}

	/// <summary>
	/// Single settings object for the project, created in the constructor with the default mapping;
	/// New and UpdateSettings copy incoming values into it with CopyFrom instead of replacing it.
	/// </summary>
	public ProjectSettings Settings { get; set; }

	/// <summary>
	/// Applies a changed part, source, arrangement, method or settings to an open project without
	/// clearing its measurements, unlike New. The part comes first because the SoundSource and
	/// MeasurementMethod setters consult it, and the settings copy follows so CopyFrom receives the
	/// already-coerced values. Afterwards blocks are revalidated, mappings reapplied, chart axes
	/// and range markers rebuilt for a possibly changed ImportLevel, and everything recalculated.
	/// </summary>
	public void UpdateSettings(ProjectSettings settings, StandardPart standardPart, SoundSource soundSource, TestArrangement testArrangement, MeasurementMethod measurementMethod)
	{
		if( StandardPart != standardPart )
		{
			StandardPart = standardPart;
			OnPropertyChanged(nameof(StandardPart));
			Standard = Standards.GetStandard(StandardFamily, StandardPart, true);
			OnPropertyChanged(nameof(Standard));
		}

		SoundSource = soundSource;
		TestArrangement = testArrangement;
		MeasurementMethod = measurementMethod;

		Settings.CopyFrom(settings, StandardFamily, StandardPart, SoundSource, TestArrangement, MeasurementMethod);
		// Road-traffic methods allow a single position, so Positions is forced to 1 after the
		// copy. With 5 configured positions, the later validation then unassigns the measurements
		// on positions 2 to 5.
		if( Standards.SupportsMeasurementMethod(StandardFamily, standardPart) && MeasurementMethods.IsRoadTraffic(MeasurementMethod) )
			Settings.Positions = 1;

		Blocks.RefreshAssignable(Settings.Positions, StandardFamily, StandardPart, SoundSource, MeasurementMethod, SourceRoomVolume, ReceivingRoomVolume, Settings.Unit);
		AreaUnit = $"{Units.GetAbbreviation(Settings.Unit)}²";
		OnPropertyChanged(nameof(AreaUnit));
		VolumeUnit = $"{Units.GetAbbreviation(Settings.Unit)}³";
		OnPropertyChanged(nameof(VolumeUnit));
		SpecialImportMenuHeader = GetSpecialImportMenuHeader();
		OnPropertyChanged(nameof(SpecialImportMenuHeader));

		//Trigger validation
		SourceRoomVolume = SourceRoomVolume;
		// Each self-assignment reruns its setter under the new configuration: the volume is
		// clamped if corners are now supported, RefreshAssignable sees the new positions, and
		// Calculate runs. Both setters run before the explicit validation that follows.
		ReceivingRoomVolume = ReceivingRoomVolume;
		ValidateMeasurementBlock();

		// CopyFrom may have replaced the mapping, so it is pushed into the measurements and
		// calculations currently held.
		foreach( Measurement m in Measurements )
			m.SetMapping(Settings.Mapping);

		foreach( Calculation c in Calculations )
			c.SetMapping(Settings.Mapping);

		// The category x axes of the three spectrum charts are set to MaxFrequencyIndex - 1, for
		// example 11 after switching to the rubber ball; ResultsChart keeps its fixed 0..20 axis
		// from New.
		foreach( PlotModel m in new List<PlotModel> { RtaChart, Rt60Chart, CalculationsChart } )
		{
			m.Axes[0].AbsoluteMaximum = m.Axes[0].Maximum = MaxFrequencyIndex - 1;
			m.ResetAllAxes();
		}

		ResizeMeasurementCharts();

		// Drops the dashed frequency-range markers before they are re-added. ToList copies the
		// matches so removal does not disturb the enumeration, and image annotations stay in
		// place.
		foreach( LineAnnotation annotation in ResultsChart.Annotations.OfType<LineAnnotation>().ToList() )
			ResultsChart.Annotations.Remove(annotation);

		// Range markers are drawn only for Eq and E imports, at the indices returned for the
		// current family and part; New adds the same pair when it builds the chart.
		if( ImportLevel != ImportLevel.Max )
		{
			int index = Standards.GetMinFrequencyRange(StandardFamily, StandardPart);
			ResultsChart.Annotations.Add(new LineAnnotation
			{
				Type = LineAnnotationType.Vertical,
				X = index,
				Color = OxyColors.Gray,
				LineStyle = LineStyle.Dash
			});
			index = Standards.GetMaxFrequencyRange(StandardFamily, StandardPart);
			ResultsChart.Annotations.Add(new LineAnnotation
			{
				Type = LineAnnotationType.Vertical,
				X = index,
				Color = OxyColors.Gray,
				LineStyle = LineStyle.Dash
			});
		}

		// RtaChart is not rebuilt here, so only its title is refreshed with the level label for
		// the new ImportLevel.
		string level = ImportLevel == ImportLevel.Max ? "LZeq/LZFmax" : ImportLevel == ImportLevel.E ? "LZE" : "LZeq";
		RtaChart.Title = string.Format(Properties.Resources.Text_ChartTitle, level);
		Calculate();
	}

	/// <summary>
	/// Searched by microphone type and serial number in AddMeasurement(ParsedMeasurement), so it
	/// must be assigned before parsed measurements are added.
	/// </summary>
	public List<Data.DataMicrophoneCorrection> MicrophoneCorrectionList { get; set; }
	public List<DataSlmDeviceDefinition> SlmDeviceDefinitionList { get; set; }
	#endregion

	#region OtherSettings Properties

	private string _appendix;
	public string Appendix
	{
		get => _appendix;
		set
		{
			_ = SetProperty(ref _appendix, value);
			HasChanged = true;
		}
	}

	private string _numberOfTest;
	public string NumberOfTest
	{
		get => _numberOfTest;
		set
		{
			_ = SetProperty(ref _numberOfTest, value);
			HasChanged = true;
		}
	}

	private DateTime? _date;
	public DateTime? Date
	{
		get => _date;
		set
		{
			_ = SetProperty(ref _date, value);
			HasChanged = true;
		}
	}

	private byte[] _image;
	public byte[] Image
	{
		get => _image;
		set
		{
			_ = SetProperty(ref _image, value);
			HasChanged = true;
		}
	}
	#endregion

	#region ViewState Properties
	private bool _hasChanged;
	/// <summary>
	/// Unsaved-change flag: report-field edits, parsed measurement additions and every Calculate
	/// set it, and the end of New, Load and Save clears it.
	/// </summary>
	public bool HasChanged
	{
		get => _hasChanged;
		private set => _ = SetProperty(ref _hasChanged, value);
	}

	/// <summary>
	/// Label for the special-import menu; empty when the configuration has no special-import
	/// reference.
	/// </summary>
	public string SpecialImportMenuHeader { get; private set; }
	/// <summary>
	/// Partition message, refreshed on every Calculate.
	/// </summary>
	public string Message { get; private set; }

	private MainView _view;
	/// <summary>
	/// Current page; Copy(bool) uses it to choose between measurements, calculations and results.
	/// </summary>
	public MainView View
	{
		get => _view;
		set => _ = SetProperty(ref _view, value);
	}
	#endregion

	#region MeasurementView Properties
	/// <summary>
	/// Measurements added through AddMeasurement are kept in CompareTo order, special imports go to
	/// the front, and Load and LoadMeasurements append in file order. Each item's Series also sits
	/// in RtaChart or Rt60Chart, so removal goes through DeleteMeasurement.
	/// </summary>
	public ObservableCollection<Measurement> Measurements { get; }
	public PlotModel RtaChart { get; private set; }
	public PlotModel Rt60Chart { get; private set; }
	#endregion

	#region CalculationView Properties
	public ObservableCollection<Calculation> Calculations { get; }
	/// <summary>
	/// Non-calculation children of the selected calculation, listed for enabling or disabling.
	/// BuildCalculationsChart refills it, and empties it when nothing is selected or a D
	/// calculation is selected.
	/// </summary>
	public ObservableCollection<Measurement> EnableDisableList { get; }
	public PlotModel CalculationsChart { get; private set; }

	/// <summary>
	/// Latest partition, replaced by each Calculate. The result, rating and chart methods read its
	/// dictionaries, so they are meaningful only after a Calculate.
	/// </summary>
	private Partition _partition;

	private Calculation _cSelection;
	/// <summary>
	/// The setter stores the value without comparing it and rebuilds the chart each time.
	/// GetCalculationsFromPartition writes _cSelection directly and builds the chart once itself.
	/// </summary>
	public Calculation CalculationsSelection
	{
		get => _cSelection;
		set
		{
			_cSelection = value;
			BuildCalculationsChart();
			OnPropertyChanged(nameof(CalculationsSelection));
		}
	}
	#endregion

	#region ResultView Properties
	public ObservableCollection<Calculation> Results { get; }
	public PlotModel ResultsChart { get; private set; }
	public string RatingValue { get; private set; }
	public string SecondRatingValue { get; private set; }
	public ObservableCollection<RatingValue> RatingValues { get; }
	public string RatingValuesString { get; private set; }
	public ObservableCollection<FrequencyValue> DataTable { get; }
	public string DataTableNote { get; private set; }
	public ObservableCollection<StringValue> RatingCorrections { get; }

	private Calculation _rSelection;
	/// <summary>
	/// Each assignment rebuilds the results chart, table and rating texts; New assigns null to
	/// clear them.
	/// </summary>
	public Calculation ResultsSelection
	{
		get => _rSelection;
		set
		{
			_rSelection = value;
			BuildResultsChart();
			OnPropertyChanged(nameof(ResultsSelection));
		}
	}

	/// <summary>
	/// First measurement in the Blocks.ReferenceLevel or Blocks.ReferenceLiCommaFmax group, looked
	/// up only while a delta group is selected. BuildResultsChart fills the table's reference
	/// column from it.
	/// </summary>
	public Measurement ReferenceLevel { get; private set; }

	/// <summary>
	/// Rebuilds Results and RatingValues from the partition: one entry per group in
	/// _partition.Result, each as a Calculation on block position 0. A shifted reference curve is
	/// attached as a child with a fixed angle of 45 and ElementLoudspeaker. The old selection is
	/// matched by Name, falling back to the first result, and the chart is rebuilt once at the end.
	/// </summary>
	private void GetResultsFromPartition()
	{
		Calculation oldRSelection = _rSelection;

		//results
		Results.Clear();

		RatingValues.Clear();
		foreach( Group group in _partition.Result.Keys )
		{
			Block block = new(group, 0);
			Calculation c = new(CalculationType.Result, block, _partition.Result[group], Settings.Mapping, string.Empty, AngleOfIncidence, MeasurementMethod);
			Results.Add(c);

			if( _partition.ShiftedReference.ContainsKey(group) )
				c.Children.Add(new Calculation(CalculationType.ShiftedReference, block, _partition.ShiftedReference[group], Settings.Mapping, Standards.GetRatingStandard(StandardFamily, StandardPart), 45, MeasurementMethod.ElementLoudspeaker));

			if( _partition.Rating.ContainsKey(group) )
				RatingValues.Add(new RatingValue(group, AngleOfIncidence, MeasurementMethod, _partition.Rating[group]));
		}

		// Must follow the loop, because GetRatingValues looks up RatingValues for each rated
		// group.
		RatingValuesString = GetRatingValues();
		OnPropertyChanged(nameof(RatingValuesString));

		// Results are new objects after every Calculate, so the selection is carried over by name.
		// A name that no longer exists yields null and the fallback below.
		if( oldRSelection != null )
			_rSelection = Results.FirstOrDefault(x => x.Name == oldRSelection.Name);

		if( _rSelection == null && Results.Count > 0 )
			_rSelection = Results.First();

		OnPropertyChanged(nameof(ResultsSelection));
		BuildResultsChart();
	}

	/// <summary>
	/// Builds the compact one-line summary. For each rated group it writes the name, '=' and the
	/// bare number cut out of GetRatingValue, followed by two spaces; a NaN rating shows '---'
	/// instead.
	/// </summary>
	private string GetRatingValues()
	{
		//e.g. R = 23 dB
		StringBuilder sb = new();
		foreach( Group group in _partition.Rating.Keys )
		{
			if( double.IsNaN(_partition.Rating[group]) )
			{
				sb.Append($"{new RatingValue(group, AngleOfIncidence, MeasurementMethod, double.NaN).RatingNameWithSubscript}=---  ");
				continue;
			}

			RatingValue rv = RatingValues.First(x => x.Group == group);

			//start of the value in 'R = xx dB'
			string ratingValue = GetRatingValue(group);
			// Worked trace for 'Rw = 52 dB ± 1.0 dB': '=' sits at index 3, so indexMin is 5. The
			// next space is at 7, so length is 2 and the value is '52'. Only the first '=' counts.
			int indexMin = ratingValue.IndexOf('=') + 2;

			//length of the value up to the next space
			int length = ratingValue.IndexOf(' ', indexMin) - indexMin;

			//create substring from and to the found indices
			string value = ratingValue.Substring(indexMin, length);

			//only append the rating value as single value
			sb.Append($"{rv.RatingNameWithSubscript}={value}  ");
		}

		return sb.ToString();
	}

	/// <summary>
	/// Rebuilds the results view for _rSelection: chart series and axes, the per-band table with
	/// reference and flag columns, the table note, the rating corrections and both rating texts.
	/// With no results or no selection, all of that is cleared and the method returns early, which
	/// is also the path New takes before any partition exists.
	/// </summary>
	public void BuildResultsChart()
	{
		ResultsChart.Series.Clear();
		if( Results.Count == 0 || _rSelection == null )
		{
			DataTable.Clear();
			DataTableNote = string.Empty;
			OnPropertyChanged(nameof(DataTableNote));
			RatingCorrections.Clear();
			RatingValue = null;
			OnPropertyChanged(nameof(RatingValue));
			SecondRatingValue = null;
			OnPropertyChanged(nameof(SecondRatingValue));
			ReferenceLevel = null;
			OnPropertyChanged(nameof(ReferenceLevel));
			return;
		}

		ResultsChart.Series.Add(_rSelection.Series);

		if( ImportLevel != ImportLevel.Max )
		{
			//legend entry for the frequency range
			if( _partition.ShiftedReference.ContainsKey(_rSelection.Block.Group) )
			{
				// Series without points that only adds a legend entry matching the gray range
				// annotations; it is added only when the group has a shifted reference.
				LineSeries lineSeries = new()
				{
					Title = Properties.Resources.Body_FrequencyRange,
					StrokeThickness = 1,
					LineStyle = LineStyle.Dash,
					Color = OxyColors.Gray,
					CanTrackerInterpolatePoints = false
				};

				ResultsChart.Series.Add(lineSeries);
			}

			//children
			foreach( Calculation child in _rSelection.Children )
				ResultsChart.Series.Add(child.Series);
		}

		// Runs after all series are added so the legend fix sees every title.
		FixOxyplotLegendBug(ResultsChart);
		ResultsChart.Axes[1].Title = _rSelection.BlockNameWithSubscript + " [dB]";
		ResizeResultChart();

		ResultsChart.ResetAllAxes();
		ResultsChart.PlotView?.InvalidatePlot(true);

		DataTable.Clear();
#pragma warning disable CS0618
		ReferenceLevel = Groups.IsDelta(_rSelection.Block.Group) ? Measurements.FirstOrDefault(m => m.Block.Group == Blocks.ReferenceLevel.Group || m.Block.Group == Blocks.ReferenceLiCommaFmax.Group) : null;
#pragma warning restore CS0618
		OnPropertyChanged(nameof(ReferenceLevel));

		// For RPrime, R and DnCommae results, a band is also flagged when its flanking flag is
		// set, not just its background flag.
		bool showLastMark = _rSelection.Block.Group == Group.RPrime || _rSelection.Block.Group == Group.R || _rSelection.Block.Group == Group.DnCommae;
		for( int i = 0; i < MaxFrequencyIndex; i++ )
		{
			double res = _partition.Result[_rSelection.Block.Group][i];
			double refLevel = ReferenceLevel == null ? double.NaN : ReferenceLevel.Data[i];
			// A NaN result is never flagged. Otherwise the flag text is the background-correction
			// marker for this part, used whenever the band's flag applies.
			string flag = !double.IsNaN(res) && (_partition.Flags[i] || (showLastMark && _partition.FlankingFlags[i])) ? Standards.ToBackgroundCorrectionString(StandardPart) : string.Empty;
			DataTable.Add(new FrequencyValue(Const.Frequencies[i], res, refLevel, flag));
		}

		if( ImportLevel != ImportLevel.Max )
		{
			int first = Standards.GetMinFrequencyRange(StandardFamily, StandardPart);
			int last = Standards.GetMaxFrequencyRange(StandardFamily, StandardPart);
			// Marks the evaluation range in the table. With a range from index 2 to 17, row 2 is
			// IsFirst, rows 3 to 16 are IsMiddle and row 17 is IsLast.
			DataTable[first].IsFirst = true;
			for( int i = first + 1; i < last; i++ )
				DataTable[i].IsMiddle = true;
			DataTable[last].IsLast = true;
		}

		// The note appears only if some row carries a flag. It names the marker and the
		// partition's correction constant.
		DataTableNote = DataTable.Any(x => !string.IsNullOrEmpty(x.Flag)) ? string.Format(Properties.Resources.Report_DataTableNote, Standards.ToBackgroundCorrectionString(StandardPart), _partition.CorrectionConstant) : string.Empty;
		OnPropertyChanged(nameof(DataTableNote));

		//rating
		RatingCorrections.Clear();
		// Corrections are listed only for the selected group, and only if the partition produced
		// them.
		if( _partition.RatingCorrections.ContainsKey(_rSelection.Block.Group) )
			foreach( StringValue c in _partition.RatingCorrections[_rSelection.Block.Group] )
				RatingCorrections.Add(c);

		RatingValue = GetRatingValue(_rSelection.Block.Group);
		OnPropertyChanged(nameof(RatingValue));

		SecondRatingValue = GetSecondRatingValue(_rSelection.Block.Group);
		OnPropertyChanged(nameof(SecondRatingValue));
	}

	//workaround: if any legend title has a subscript, all other titles get an empty subscript
	private static void FixOxyplotLegendBug(PlotModel chart)
	{
		// Once any title has an underscore, '_{}' is appended to each non-null title that lacks
		// one. The appended text itself contains an underscore, so running this again on the same
		// chart changes nothing.
		if( !chart.Series.Any(x => x.Title != null && x.Title.Contains("_")) )
			return;

		foreach( Series series in chart.Series )
			if( series.Title != null && !series.Title.Contains("_") )
				series.Title += "_{}";
	}

	/// <summary>
	/// Formats the rating line for a group, or returns null when the group has no RatingValue. Max
	/// imports and ASTM get a whole-number value without uncertainty. With Settings.Uncertainty the
	/// value gets one decimal and a '± u dB' suffix, except in receiving rooms below 24.5 m³ for
	/// Airborne, Facade and Nen5077 G. Without uncertainty, delta groups and Nen5077 G show the
	/// plain value, and all others append correction values from RatingCorrections.
	/// </summary>
	private string GetRatingValue(Group group)
	{
		RatingValue rv = RatingValues.FirstOrDefault(x => x.Group == group);
		if( rv == null )
			return null;

		// The BB93 edit replaces every 'w' in the name; with Tmfmax 0.8, for example, each 'w'
		// becomes 'w(0.8s)'.
		string name = rv.RatingNameWithSubscript;

		//Standard BB93
		if( StandardFamily == StandardFamily.BB93 )
			if( group == Group.DnT || group == Group.LPrimenT )
				name = name.Replace("w", $"w({Settings.Tmfmax:0.0}s)");

		// Whole-number formatting for the Max and ASTM returns; the later branches reformat the
		// value.
		string value = Const.ToNtiString(rv.Value, "0");

		if( ImportLevel == ImportLevel.Max )
			return $"{name} = {value} dB";

		//Standard ASTM
		if( StandardFamily == StandardFamily.Astm )
			if( StandardPart != StandardPart.Facade )
				return $"{name} = {value} dB";
			else
				return $"{name} ({AngleOfIncidence}°) = {value} dB";

		value = Const.ToNtiString(rv.Value, Settings.Uncertainty ? "0.0" : "0");   //e.g. 9.73 -> 9.7 or -56.28 -> -56

		//delta values
		if( Groups.IsDelta(group) )
		{
			if( Settings.Uncertainty )
			{
				// The ± amount depends only on family, part and group, not on the measured data.
				double uncertainty = Standards.ToUncertaintyCorrectionValue(StandardFamily, StandardPart, group);
				return $"{name} = {value} dB ± {uncertainty:0.0} dB";
			}

			return $"{name} = {value} dB";
		}

		//Standard NEN5077
		if( StandardFamily == StandardFamily.Nen5077 && group == Group.G )
		{
			if( Settings.Uncertainty )
			{
				if( Units.ToCubicMeters(Settings.Unit, ReceivingRoomVolume) < 24.5 )
					return $"{name} = {value} dB";   //no uncertainty

				// Reached for Nen5077 G with uncertainty once the receiving room is at least 24.5
				// m³ after conversion.
				double uncertainty = Standards.ToUncertaintyCorrectionValue(StandardFamily, StandardPart, group);
				return $"{name} = {value} dB ± {uncertainty:0.0} dB";
			}

			return $"{name} = {value} dB";
		}

		//Standard General
		if( Settings.Uncertainty )
		{
			// The small-room exception is limited to Airborne and Facade; an impact result in a 20
			// m³ room still gets the ± suffix.
			if( StandardPart == StandardPart.Airborne || StandardPart == StandardPart.Facade )
			{
				//special case of small receiving room volume: just value without uncertainty
				if( Units.ToCubicMeters(Settings.Unit, ReceivingRoomVolume) < 24.5 )
					return $"{name} = {value} dB";
			}

			double uncertainty = Standards.ToUncertaintyCorrectionValue(StandardFamily, StandardPart, group);
			return $"{name} = {value} dB ± {uncertainty:0.0} dB";
		}

		//no uncertainty, show correction constants for all blocks
		StringValue[] corrections = _partition.RatingCorrections[group];
		// Impact shows the first correction alone; other parts show the first and fifth separated
		// by '; '. This path needs an entry for the group in RatingCorrections and, outside
		// Impact, at least five corrections.
		string correction = StandardPart == StandardPart.Impact ? corrections[0].ValueToString() : $"{corrections[0].ValueToString()}; {corrections[4].ValueToString()}";
		string correctionName = StandardPart == StandardPart.Impact ? "C_{I}" : "C;C_{tr}";
		return $"{name}({correctionName}) = {value} ({correction}) dB";
	}

	/// <summary>
	/// Builds the optional second rating line, or null when the group has no RatingValue or no
	/// corrections. Sia181, Sia181_2020 and Nen5077 handle specific groups in their switches; any
	/// group not matched there falls through to the DeltaL case, and otherwise to null. Some lines
	/// hold two values separated by a line break.
	/// </summary>
	private string GetSecondRatingValue(Group group)
	{
		RatingValue rv = RatingValues.FirstOrDefault(x => x.Group == group);
		if( rv == null )
			return null;

		if( !_partition.RatingCorrections.ContainsKey(group) )
			return null;

		StringValue[] corrections = _partition.RatingCorrections[group];

		if( StandardFamily == StandardFamily.Sia181 )
		{
			switch( group )
			{
			case Group.DnT:
				// Worked example: a value of 52, a first correction of -1 and a volume of 250 give
				// 52 - 1 - 2.0 = 49 dB.
				double dnTot = rv.Value + corrections[0].Value - VolumeCorrection(ReceivingRoomVolume);
				return $"D_{{i,tot}} = {Const.ToNtiString(dnTot, "0.#")} dB";
			case Group.LPrimenT:
				// Negative corrections are clamped to 0 before the volume term is added: a value
				// of 50, a correction of -2 and a volume of 600 give 50 + 0 + 4.0 = 54 dB.
				double lpnTot = rv.Value + Math.Max(corrections[0].Value, 0) + VolumeCorrection(ReceivingRoomVolume);
				return $"L'_{{tot}} = {Const.ToNtiString(lpnTot, "0.#")} dB";
			case Group.DlsComma2mCommanT:
				// Uses the fifth correction instead of the first, with the same volume-term
				// subtraction.
				double dn2mTot = rv.Value + corrections[4].Value - VolumeCorrection(ReceivingRoomVolume);
				return $"D_{{e,tot}} = {Const.ToNtiString(dn2mTot, "0.#")} dB";
			}
		}

		if( StandardFamily == StandardFamily.Sia181_2020 )
		{
			switch( group )
			{
			case Group.DnT:
				// Sia181_2020 drops the volume term; the sixth correction gives the second total,
				// shown on its own line.
				double dnTot = rv.Value + corrections[0].Value;
				double dnTot50 = rv.Value + corrections[5].Value;
				return $" D_{{i,tot}} = {Const.ToNtiString(dnTot, "0.#")} dB\nD_{{i50,tot}} = {Const.ToNtiString(dnTot50, "0.#")} dB";
			case Group.LPrimenT:
				double lpnTot = rv.Value + Math.Max(corrections[0].Value, 0);
				return $"L'_{{tot}} = {Const.ToNtiString(lpnTot, "0.#")} dB";
			case Group.DlsComma2mCommanT:
			case Group.D45DegreeCommanT:
				double dn2mTot = rv.Value + corrections[4].Value;
				return $"D_{{e,tot}} = {Const.ToNtiString(dn2mTot, "0.#")} dB";
			}
		}

		if( StandardFamily == StandardFamily.Nen5077 )
		{
			switch( group )
			{
			case Group.DnT:
				double dnk = rv.Value + corrections[0].Value;
				// dnk is the value plus the first correction, and dnkp subtracts
				// 10·log10(0.16·V/T0/S). With V 50, T0 0.5 and S 40 the ratio is 0.4 and the term
				// is about -3.98, so a dnk of 50 becomes about 53.98 before rounding to 0
				// decimals.
				double dnkp = Partition.Round(dnk - (10 * Math.Log10(0.16 * ReceivingRoomVolume / Settings.T0 / AreaOfCommonPartition)), 0);
				return $" D_{{nT,A}} = {Const.ToNtiString(Partition.Round(dnk, 0), "0.#")} dB\nD_{{nT,A,k}} = {Const.ToNtiString(dnkp, "0.#")} dB";
			case Group.LPrimenT:
				double ltot = 0;
				// Energy sum over 16 bands, indices 3 to 18 inclusive. If every band were 40 dB,
				// the sum would be 16·10^4, giving 10·log10(160000) - 15 ≈ 37.04 before rounding;
				// one NaN band makes the result NaN.
				for( int i = 3; i <= 18; i++ )   // evaluation from 100 Hz to 3150 Hz
					ltot += Math.Pow(10, _partition.Result[group][i] / 10);
				dnk = Partition.Round((10 * Math.Log10(ltot)) - 15, 0);
				return $"L'_{{nT,A}} = {Const.ToNtiString(dnk, "0.#")} dB";
			case Group.G:
				// Applies the same volume-and-area term as in the DnT case directly to the G
				// rating; Crp and Clp from the settings are appended as given.
				double gkp = Partition.Round(rv.Value - (10 * Math.Log10(0.16 * ReceivingRoomVolume / Settings.T0 / AreaOfCommonPartition)), 0);
				return $"G_{{A,k}} = {Const.ToNtiString(gkp, "0.#")} dB (C_{{r,p}} = {Settings.Crp}, C_{{l,p}} = {Settings.Clp})";
			}
		}

		if( group == Group.DeltaL )
		{
			// For DeltaL in any family not handled above, the first correction is added to the
			// rating value.
			double lin = rv.Value + corrections[0].Value;
			return $"ΔL_{{lin}} = {Const.ToNtiString(lin, "0.#")} dB";
		}

		return null;
	}

	/// <summary>
	/// Step table by receiving-room volume: below 200 gives 0, below 300 gives 2.0, below 500 gives
	/// 3.0, below 800 gives 4.0, and from 800 on gives 5.0. So 250 gives 2.0, and exactly 500 gives
	/// 4.0.
	/// </summary>
	private static double VolumeCorrection(double receivingRoomVolume)
	{
		return
			receivingRoomVolume < 200 ? 0 :
			receivingRoomVolume < 300 ? 2.0 :
			receivingRoomVolume < 500 ? 3.0 :
			receivingRoomVolume < 800 ? 4.0 :
			5.0;
	}
	#endregion

	#region Methods
	/// <summary>
	/// Creates the collections and default settings but no charts, so RtaChart, Rt60Chart,
	/// CalculationsChart and ResultsChart stay null until New runs. ResultEnabledList starts with
	/// the defaults for Iso16283 airborne.
	/// </summary>
	public MainViewModel()
	{
		Measurements = new ObservableCollection<Measurement>();
		Calculations = new ObservableCollection<Calculation>();
		EnableDisableList = new ObservableCollection<Measurement>();
		Results = new ObservableCollection<Calculation>();
		RatingValues = new ObservableCollection<RatingValue>();
		DataTable = new ObservableCollection<FrequencyValue>();
		RatingCorrections = new ObservableCollection<StringValue>();

		Settings = new ProjectSettings
		{
			Mapping = Mapping.CreateDefault(),   //Mapping needs to be set at this point so that the initial measurements of the import can be mapped
			ResultEnabledList = ResultEnabled.CreateDefault(StandardFamily.Iso16283, StandardPart.Airborne, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker)
		};
	}

	/// <summary>
	/// Starts a fresh project. The configuration is set in dependency order: family and part, then
	/// the coerced source, arrangement and method, then settings. Settings.Uncertainty is adjusted,
	/// the lists are cleared, and the four charts are rebuilt while their image annotations move
	/// across. Report fields and geometry then get defaults, a final Calculate runs, and HasChanged
	/// is cleared because those assignments set it.
	/// </summary>
	public void New(StandardFamily standardFamily, StandardPart standardPart, SoundSource soundSource, TestArrangement testArrangement, MeasurementMethod measurementMethod, ProjectSettings settings)
	{
		StandardFamily = standardFamily;
		OnPropertyChanged(nameof(StandardFamily));
		StandardPart = standardPart;
		OnPropertyChanged(nameof(StandardPart));
		Standard = Standards.GetStandard(StandardFamily, StandardPart, true);
		OnPropertyChanged(nameof(Standard));

		SoundSource = soundSource;
		TestArrangement = testArrangement;
		MeasurementMethod = measurementMethod;

		Settings.CopyFrom(settings, StandardFamily, StandardPart, SoundSource, TestArrangement, MeasurementMethod);
		if( Standards.SupportsMeasurementMethod(StandardFamily, standardPart) && MeasurementMethods.IsRoadTraffic(MeasurementMethod) )
			Settings.Positions = 1;

		Blocks.RefreshAssignable(Settings.Positions, StandardFamily, StandardPart, SoundSource, MeasurementMethod, SourceRoomVolume, ReceivingRoomVolume, Settings.Unit);
		AreaUnit = $"{Units.GetAbbreviation(Settings.Unit)}²";
		OnPropertyChanged(nameof(AreaUnit));
		VolumeUnit = $"{Units.GetAbbreviation(Settings.Unit)}³";
		OnPropertyChanged(nameof(VolumeUnit));
		SpecialImportMenuHeader = GetSpecialImportMenuHeader();
		OnPropertyChanged(nameof(SpecialImportMenuHeader));

		// Uncertainty is switched off for Nen5077, BB93 and ASTM, and for Max imports in other
		// families; otherwise the value copied from the incoming settings is kept.
		switch( StandardFamily )
		{
		case StandardFamily.Nen5077:
		case StandardFamily.BB93:
		case StandardFamily.Astm:
			Settings.Uncertainty = false;   //valid for these standard
			break;
		default:
			if( ImportLevel == ImportLevel.Max )
				Settings.Uncertainty = false;
			//else do not change!
			break;
		}

		//Rta Chart
		Measurements.Clear();

		OxyThickness plotMargins = new(30, 0, 5, 28);
		OxyThickness resultsPlotMargins = new(double.NaN, 0, 0, double.NaN);
		OxyColor major = OxyColor.FromArgb(40, 0, 0, 139);
		OxyColor minor = OxyColor.FromArgb(20, 0, 0, 139);

		// 21 category labels for indices 0..20. A frequency label sits at every third index, from
		// 1 (63 Hz) to 19 (4000 Hz), and the ExtraGridlines below mark exactly those indices.
		List<string> labels = new() { "", "63", "", "", "125", "", "", "250", "", "", "500", "", "", "1000", "", "", "2000", "", "", "4000", "" };
		CategoryAxis xAxis = new()
		{
			Title = "Hz",
			Position = AxisPosition.Bottom,
			AbsoluteMinimum = 0,
			AbsoluteMaximum = MaxFrequencyIndex - 1,
			Minimum = 0,
			Maximum = MaxFrequencyIndex - 1,
			AxislineStyle = LineStyle.Solid,
			TickStyle = TickStyle.Inside,
			IsTickCentered = true,
			MinorStep = 1
		};
		xAxis.Labels.AddRange(labels);
		xAxis.ExtraGridlines = new[] { 1.0, 4.0, 7.0, 10.0, 13.0, 16.0, 19.0 };
		xAxis.ExtraGridlineColor = major;

		LinearAxis yAxis = new()
		{
			Title = "dB",
			AbsoluteMinimum = Settings.MinRta,
			AbsoluteMaximum = Settings.MaxRta,
			Minimum = Settings.MinRta,
			Maximum = Settings.MaxRta,
			TickStyle = TickStyle.Inside,
			MinorStep = 10,
			MajorGridlineColor = major,
			MajorGridlineStyle = LineStyle.Solid,
			MinorGridlineColor = minor,
			MinorGridlineStyle = LineStyle.Solid
		};

		// The level label reflects ImportLevel at build time; UpdateSettings rewrites the title
		// with the same rule.
		string level = ImportLevel == ImportLevel.Max ? "LZeq/LZFmax" : ImportLevel == ImportLevel.E ? "LZE" : "LZeq";
		string title = string.Format(Properties.Resources.Text_ChartTitle, level);
		PlotModel rtaChart = new()
		{
			Title = title,
			TitleFontWeight = 1,
			TitleFontSize = 14,
			TitlePadding = 0,
			IsLegendVisible = false,
			PlotMargins = plotMargins
		};
		rtaChart.Axes.Add(xAxis);
		rtaChart.Axes.Add(yAxis);

		//reuse image object
		ReuseImageAnnotation(RtaChart, rtaChart);
		// Images from the previous RtaChart are moved across before the property is replaced; on
		// the first New the old chart is null and nothing moves.
		RtaChart = rtaChart;
		OnPropertyChanged(nameof(RtaChart));

		//Rt60 Chart
		CategoryAxis xAxisT = new()
		{
			Title = "Hz",
			Position = AxisPosition.Bottom,
			AbsoluteMinimum = 0,
			AbsoluteMaximum = MaxFrequencyIndex - 1,
			Minimum = 0,
			Maximum = MaxFrequencyIndex - 1,
			AxislineStyle = LineStyle.Solid,
			TickStyle = TickStyle.Inside,
			IsTickCentered = true,
			MinorStep = 1
		};
		xAxisT.Labels.AddRange(labels);
		xAxisT.ExtraGridlines = new[] { 1.0, 4.0, 7.0, 10.0, 13.0, 16.0, 19.0 };
		xAxisT.ExtraGridlineColor = major;

		LinearAxis yAxisT = new()
		{
			Title = "s",
			AbsoluteMinimum = Settings.MinRt60,
			AbsoluteMaximum = Settings.MaxRt60,
			Minimum = Settings.MinRt60,
			Maximum = Settings.MaxRt60,
			TickStyle = TickStyle.Inside,
			MinorStep = 1,
			MajorStep = 1,
			MajorGridlineColor = major,
			MajorGridlineStyle = LineStyle.Solid,
			MinorGridlineColor = minor,
			MinorGridlineStyle = LineStyle.Solid,
			AxisTitleDistance = 16
		};

		PlotModel rt60Chart = new()
		{
			Title = Properties.Resources.Text_Reverberation_Time,
			TitleFontWeight = 1,
			TitleFontSize = 14,
			TitlePadding = 0,
			IsLegendVisible = false,
			PlotMargins = plotMargins
		};
		rt60Chart.Axes.Add(xAxisT);
		rt60Chart.Axes.Add(yAxisT);

		//reuse image object
		ReuseImageAnnotation(Rt60Chart, rt60Chart);
		Rt60Chart = rt60Chart;
		OnPropertyChanged(nameof(Rt60Chart));

		//Calculations
		Calculations.Clear();
		EnableDisableList.Clear();

		//Calculations Chart
		CategoryAxis xAxisC = new()
		{
			Title = "Hz",
			Position = AxisPosition.Bottom,
			AbsoluteMinimum = 0,
			AbsoluteMaximum = MaxFrequencyIndex - 1,
			Minimum = 0,
			Maximum = MaxFrequencyIndex - 1,
			AxislineStyle = LineStyle.Solid,
			TickStyle = TickStyle.Inside,
			IsTickCentered = true,
			MinorStep = 1
		};
		xAxisC.Labels.AddRange(labels);
		xAxisC.ExtraGridlines = new[] { 1.0, 4.0, 7.0, 10.0, 13.0, 16.0, 19.0 };
		xAxisC.ExtraGridlineColor = major;

		LinearAxis yAxisC = new()
		{
			Title = "dB",
			AbsoluteMinimum = Settings.MinRta,
			AbsoluteMaximum = Settings.MaxRta,
			Minimum = Settings.MinRta,
			Maximum = Settings.MaxRta,
			TickStyle = TickStyle.Inside,
			MinorStep = 10,
			MajorGridlineColor = major,
			MajorGridlineStyle = LineStyle.Solid,
			MinorGridlineColor = minor,
			MinorGridlineStyle = LineStyle.Solid
		};

		PlotModel calculationsChart = new()
		{
			Title = Properties.Resources.Body_Averages,
			TitleFontWeight = 1,
			TitleFontSize = 14,
			TitlePadding = 0,
			PlotMargins = plotMargins
		};
		calculationsChart.Axes.Add(xAxisC);
		calculationsChart.Axes.Add(yAxisC);
		calculationsChart.Legends.Add(new Legend
		{
			LegendSymbolLength = 50,
			LegendBackground = OxyColor.FromArgb(200, 255, 255, 255),
			LegendBorder = major
		});
		//reuse image object
		ReuseImageAnnotation(CalculationsChart, calculationsChart);
		CalculationsChart = calculationsChart;
		OnPropertyChanged(nameof(CalculationsChart));

		// Assigning null runs BuildCalculationsChart on the new chart; with Calculations just
		// cleared, that only blanks the y axis title.
		CalculationsSelection = null;

		//Results
		Results.Clear();
		RatingCorrections.Clear();
		RatingValues.Clear();

		//Results Chart
		CategoryAxis xAxisR = new()
		{
			Title = $"{Properties.Resources.Body_FrequencyF} [Hz]",
			Position = AxisPosition.Bottom,
			AbsoluteMinimum = 0,
			AbsoluteMaximum = 20,
			Minimum = 0,
			Maximum = 20,
			AxislineStyle = LineStyle.Solid,
			TickStyle = TickStyle.Inside,
			IsTickCentered = true,
			MinorStep = 1
		};
		xAxisR.Labels.AddRange(labels);
		xAxisR.ExtraGridlines = new[] { 1.0, 4.0, 7.0, 10.0, 13.0, 16.0, 19.0 };
		xAxisR.ExtraGridlineColor = major;

		// ResizeResultChart sets this axis's limits and gridlines, and BuildResultsChart sets its
		// title.
		LinearAxis yAxisR = new()
		{
			TickStyle = TickStyle.Inside,
			ExtraGridlineColor = major
		};

		PlotModel resultsChart = new()
		{
			PlotMargins = resultsPlotMargins
		};
		resultsChart.Axes.Add(xAxisR);
		resultsChart.Axes.Add(yAxisR);
		resultsChart.Legends.Add(new Legend
		{
			LegendSymbolLength = 50,
			LegendPlacement = LegendPlacement.Inside,
			LegendBackground = OxyColor.FromArgb(200, 255, 255, 255),
			LegendBorder = major
		});

		// Reuse image object
		ReuseImageAnnotation(ResultsChart, resultsChart);

		if( ImportLevel != ImportLevel.Max )
		{
			int index = Standards.GetMinFrequencyRange(StandardFamily, StandardPart);
			resultsChart.Annotations.Add(new LineAnnotation
			{
				Type = LineAnnotationType.Vertical,
				X = index,
				Color = OxyColors.Gray,
				LineStyle = LineStyle.Dash
			});
			index = Standards.GetMaxFrequencyRange(StandardFamily, StandardPart);
			resultsChart.Annotations.Add(new LineAnnotation
			{
				Type = LineAnnotationType.Vertical,
				X = index,
				Color = OxyColors.Gray,
				LineStyle = LineStyle.Dash
			});
		}

		// ResultsChart must be assigned before ResizeResultChart, which reads
		// ResultsChart.Axes[1]. Setting ResultsSelection to null then clears the result table and
		// texts through BuildResultsChart's early return.
		ResultsChart = resultsChart;
		ResizeResultChart();
		OnPropertyChanged(nameof(ResultsChart));
		ResultsSelection = null;

		// Report defaults; each assignment sets HasChanged, which is cleared at the end.
		Client = Properties.Resources.Header_ClientName;
		Object = string.Empty;
		Description = string.Empty;
		DateOfTest = DateTime.Today;

		Appendix = string.Empty;
		Image = null;

		// The volume, area and angle setters each recalculate, so several Calculate passes run
		// here; the charts already exist by now, as those passes require.
		SourceRoomVolume = 50;
		ReceivingRoomVolume = 50;
		AreaOfCommonPartition = 40;
		AngleOfIncidence = 45;
		View = MainView.Measurements;
		Calculate();
		HasChanged = false;
	}

	/// <summary>
	/// Moves image annotations from the old chart to the new one and discards all other
	/// annotations, leaving the old chart's list empty. Each annotation is removed from the old
	/// model before it is added to the new one, so it belongs to one model at a time.
	/// </summary>
	private static void ReuseImageAnnotation(PlotModel fromPlotModel, PlotModel toPlotModel)
	{
		if( fromPlotModel == null )
			return;

		if( fromPlotModel.Annotations.Count <= 0 )
			return;

		while( fromPlotModel.Annotations.Count > 0 )
		{
			Annotation a = fromPlotModel.Annotations[0];
			fromPlotModel.Annotations.RemoveAt(0);
			if( a is ImageAnnotation )
				toPlotModel.Annotations.Add(a);
		}
	}

	/// <summary>
	/// Sets a 60 dB window that ends at MaxDelta for delta groups and at MaxResult otherwise, with
	/// extra gridlines every 10 dB over the top 50 dB. A limit of 85, for example, gives a 25..85
	/// axis with gridlines at 30, 40, 50, 60, 70 and 80.
	/// </summary>
	private void ResizeResultChart()
	{
		double limit = _rSelection != null && Groups.IsDelta(_rSelection.Block.Group) ? Settings.MaxDelta : Settings.MaxResult;

		double min = limit - 60;
		OxyPlot.Axes.Axis axis = ResultsChart.Axes[1];
		axis.AbsoluteMinimum = axis.Minimum = min;
		axis.AbsoluteMaximum = axis.Maximum = limit;

		double upperEqualTick = Math.Floor(limit / 10) * 10;   //round down as multiple of 10

		List<double> gridlines = new();
		for( double tick = upperEqualTick - 50; tick <= upperEqualTick; tick += 10 )
			gridlines.Add(tick);

		axis.ExtraGridlines = gridlines.ToArray();
	}
	#endregion

	#region Measurement Methods
	/// <summary>
	/// Wraps a parsed measurement, attaching the microphone correction whose type and serial number
	/// match, or null if none does. It inserts the measurement in sort order and adds its series to
	/// the chart that matches IsRt60. It does not recalculate.
	/// </summary>
	internal void AddMeasurement(ParsedMeasurement parsedMeasurement)
	{
		Data.DataMicrophoneCorrection dmc = MicrophoneCorrectionList.FirstOrDefault(x => x.Type == parsedMeasurement.MicType && x.SerialNumber == parsedMeasurement.MicSN);
		Measurement m = new(parsedMeasurement, Settings.Mapping, dmc);

		AddMeasurement(m);

		if( m.IsRt60 )
			Rt60Chart.Series.Add(m.Series);
		else
			RtaChart.Series.Add(m.Series);

		HasChanged = true;
	}

	/// <summary>
	/// The first measurement added to an empty list sets DateOfTest, unless its StartTime is
	/// DateTime.MaxValue. Insertion stops at the first element that is not less than m, so m goes
	/// before equal elements: in [a, c] with a &lt; m and c equal to m, m lands at index 1, ahead
	/// of c.
	/// </summary>
	private void AddMeasurement(Measurement m)
	{
		//get date of test from dataset (first measurement) or default
		if( !Measurements.Any() && m.StartTime != DateTime.MaxValue )
			DateOfTest = m.StartTime.Date;

		int index = 0;
		while( index < Measurements.Count && Measurements[index].CompareTo(m) < 0 )
			index++;

		Measurements.Insert(index, m);
	}

	/// <summary>
	/// Replaces the first existing measurement in the special block's group, inserts the new one at
	/// index 0, draws it on RtaChart and recalculates. SpecialImportGetBlock throws
	/// ArgumentOutOfRangeException when the configuration has no special import.
	/// </summary>
	internal void AddSpecialImportMeasurement(double[] data, string deviceSN)
	{
		Block block = SpecialImportGetBlock();
		Measurement m = Measurements.FirstOrDefault(x => x.Block.Group == block.Group);
		if( m != null )
			DeleteMeasurement(m);

		m = new Measurement(SpecialImportGetName(), Settings.Mapping, block, data, deviceSN);
		Measurements.Insert(0, m);
		RtaChart.Series.Add(m.Series);

		Calculate();
	}

	/// <summary>
	/// The deletions neither recalculate nor set HasChanged.
	/// </summary>
	public void DeleteMeasurements(List<Measurement> list)
	{
		//Measurements need to be a list because of the enumerator
		foreach( Measurement m in list )
			DeleteMeasurement(m);
	}

	/// <summary>
	/// A measurement's series sits in one of the two charts; Remove on the other returns false,
	/// which is discarded.
	/// </summary>
	private void DeleteMeasurement(Measurement m)
	{
		_ = Measurements.Remove(m);
		_ = Rt60Chart.Series.Remove(m.Series);
		_ = RtaChart.Series.Remove(m.Series);
	}
	#endregion

	#region Assign Block
	/// <summary>
	/// Assigns one block to many measurements and recalculates once at the end rather than per
	/// measurement.
	/// </summary>
	public void AssignBlocks(List<Measurement> list, Block b)
	{
		foreach( Measurement m in list )
			AssignBlock(m, b);

		Calculate();
	}

	/// <summary>
	/// Leaves the block unchanged for measurements that are not third-octave, already in T2, in a
	/// special-import group, or at the wrong level. Eq imports accept Eq only and E imports accept
	/// E only. Max imports accept Max measurements for L2 and Eq measurements for B2, so an Eq
	/// measurement sent to L2 in a Max project is skipped.
	/// </summary>
	private void AssignBlock(Measurement m, Block b)
	{
		//skip measurements that are not third-octave spectra
		if( !m.Is1ThirdOctave )
			return;

		// skip T2 if T2 is assigned already, ChangeT2Block moves T2 to a new node instead of assigning blocks
		if( m.Block.Group == Group.T2 )
			return;

		//skip special import measurements
		if( Groups.IsSpecialImport(m.Block.Group) )
			return;

		//Eq import: only Eq measurements
		if( ImportLevel == ImportLevel.Eq && m.Level != ImportLevel.Eq )
			return;

		//Max import: Max only for L2, Eq only for B2
		if( ImportLevel == ImportLevel.Max )
		{
			if( m.Level == ImportLevel.Max && b.Group != Group.L2 )
				return;

			if( m.Level == ImportLevel.Eq && b.Group != Group.B2 )
				return;

			if( m.Level == ImportLevel.E )
				return;
		}

		//E import: only E measurements
		if( ImportLevel == ImportLevel.E && m.Level != ImportLevel.E )
			return;

		//already assigned
		if( ReferenceEquals(m.Block, b) )
			return;

		m.Block = b;
	}
	#endregion

	#region T2 Changes
	/// <summary>
	/// Creates a T2 copy with the new name and data right after the original, in Measurements and
	/// in Rt60Chart. The original is removed only when IsEditable; since the copy went in at index
	/// + 1, RemoveAt(index) leaves the copy in the original's place. The original must be present
	/// in both lists.
	/// </summary>
	public Measurement EditT2Measurement(Measurement oldMeasurement, string newName, double[] newData)
	{
		Measurement newMeasurement = new(oldMeasurement, newName, newData) { Block = new Block(Group.T2, 0) };

		//Measurement
		int index = Measurements.IndexOf(oldMeasurement);
		Measurements.Insert(index + 1, newMeasurement);
		if( oldMeasurement.IsEditable )
			Measurements.RemoveAt(index);

		//Rt60Chart
		index = Rt60Chart.Series.IndexOf(oldMeasurement.Series);
		Rt60Chart.Series.Insert(index + 1, newMeasurement.Series);
		if( oldMeasurement.IsEditable )
			Rt60Chart.Series.RemoveAt(index);

		Rt60Chart.PlotView?.InvalidatePlot(true);
		Calculate();

		return newMeasurement;
	}
	#endregion

	#region Selection Changes
	/// <summary>
	/// With a null or empty selection, every series gets its full color; otherwise unselected
	/// series get the 50-alpha version. Non-third-octave series also draw their markers in that
	/// color. PlotView is dereferenced without a null check, so both charts need an attached view
	/// here.
	/// </summary>
	public void ChangeMeasurementsSelection(IList<Measurement> selectedItems)
	{
		foreach( Measurement m in Measurements )
		{
			if( (selectedItems == null) || (selectedItems.Count == 0) || selectedItems.Contains(m) )
				m.Series.Color = m.Color;
			else
				m.Series.Color = SetTransparency(m.Color);

			if( !m.Is1ThirdOctave )
				m.Series.MarkerStroke = m.Series.Color;
		}

		RtaChart.PlotView.InvalidatePlot(true);
		Rt60Chart.PlotView.InvalidatePlot(true);
	}

	/// <summary>
	/// Reapplies the settings' RTA and RT60 y ranges to the measurement charts, after a settings
	/// change or a load.
	/// </summary>
	private void ResizeMeasurementCharts()
	{
		OxyPlot.Axes.Axis axis = RtaChart.Axes[1];
		axis.AbsoluteMinimum = axis.Minimum = Settings.MinRta;
		axis.AbsoluteMaximum = axis.Maximum = Settings.MaxRta;
		RtaChart.ResetAllAxes();
		if( RtaChart.PlotView != null )
		{
			RtaChart.PlotView.InvalidatePlot(true);
		}

		axis = Rt60Chart.Axes[1];
		axis.AbsoluteMinimum = axis.Minimum = Settings.MinRt60;
		axis.AbsoluteMaximum = axis.Maximum = Settings.MaxRt60;
		Rt60Chart.ResetAllAxes();
		if( Rt60Chart.PlotView != null )
		{
			Rt60Chart.PlotView.InvalidatePlot(true);
		}
	}

	/// <summary>
	/// Recomputes everything from a new partition built from the configuration, a snapshot of
	/// Measurements and the geometry. It then refreshes Message, redraws the measurement charts,
	/// and rebuilds calculations before results. It dereferences RtaChart and Rt60Chart, so New
	/// must have run.
	/// </summary>
	public void Calculate()
	{
		HasChanged = true;

		_partition = PartitionFactory.CreatePartition(StandardFamily, StandardPart, SoundSource, TestArrangement, MeasurementMethod, Measurements.ToList(), Settings, ReceivingRoomVolume, SourceRoomVolume, AreaOfCommonPartition, AngleOfIncidence);
		_partition.Calculate();

		Message = _partition.GetMessage();
		OnPropertyChanged(nameof(Message));

		RtaChart.PlotView?.InvalidatePlot(true);
		Rt60Chart.PlotView?.InvalidatePlot(true);

		GetCalculationsFromPartition();
		GetResultsFromPartition();
	}

	/// <summary>
	/// Replaces Calculations with the partition's list. The selection is carried over by name,
	/// group and position, since the partition's objects are new. If no selection survives and the
	/// only calculation is T2, that one is selected.
	/// </summary>
	private void GetCalculationsFromPartition()
	{
		Calculation oldCSelection = _cSelection;

		//Calculations
		Calculations.Clear();
		foreach( Calculation c in _partition.Calculations )
			Calculations.Add(c);

		if( oldCSelection != null )
		{
			_cSelection = Calculations.FirstOrDefault(x => x.Name == oldCSelection.Name && x.Block.Group == oldCSelection.Block.Group && x.Block.Position == oldCSelection.Block.Position);
			OnPropertyChanged(nameof(CalculationsSelection));
		}

		//special case: only T2 block
		if( _cSelection == null && Calculations.Count == 1 && Calculations[0].Block.Group == Group.T2 )
		{
			_cSelection = Calculations[0];
			OnPropertyChanged(nameof(CalculationsSelection));
		}

		BuildCalculationsChart();
	}

	/// <summary>
	/// No calculations blanks the y title. No selection plots the L1, L2 and B2 averages on the RTA
	/// range. A selection plots its enabled children and then its own series on top, with the y
	/// axis in seconds for T2. Background-corrected L2 and C2 get filled bands above the
	/// background, AfterFlanking selections get flanking bands below the Reference child, and raw
	/// measurements are drawn as transparent lines tagged for highlighting.
	/// </summary>
	public void BuildCalculationsChart()
	{
		CalculationsChart.Series.Clear();
		OxyPlot.Axes.Axis axis = CalculationsChart.Axes[1];

		if( Calculations.Count == 0 )
		{
			axis.Title = string.Empty;
			return;
		}

		if( _cSelection == null )
		{
			//show the averages of L1, L2 and B2
			List<Calculation> cs = Calculations.Where(m => m.Block.Group == Group.L1 || m.Block.Group == Group.L2 || m.Block.Group == Group.B2).ToList();
			foreach( Calculation l in cs )
				CalculationsChart.Series.Add(l.Series);

			axis.AbsoluteMinimum = axis.Minimum = Settings.MinRta;
			axis.AbsoluteMaximum = axis.Maximum = Settings.MaxRta;
			axis.Title = "dB";
			axis.MinorStep = 10;

			CalculationsChart.Title = Properties.Resources.Body_Averages;
			CalculationsChart.ResetAllAxes();

			CalculationsChart.PlotView?.InvalidatePlot(true);

			//clear table
			EnableDisableList.Clear();
			return;
		}

		foreach( Measurement m in _cSelection.Children.Where(m => m.IsEnabled).ToList() )
		{
			//calculations for L2 or C2 with background need two areas (reference value and total value)
			if( (_cSelection.Block.Group == Group.L2 && m.Block.Group == Group.B2) || (_cSelection.Block.Group == Group.C2 && m.Block.Group == Group.BC2) )
			{
				//ReferenceValue
				if( StandardFamily != StandardFamily.Astm || StandardPart == StandardPart.Facade )
				{
					AreaSeries refArea = new()
					{
						Title = string.Format(Properties.Resources.Body_Area, _partition.BigArea),
						StrokeThickness = 0,
						Fill = OxyColor.FromAColor(40, m.Color),
						CanTrackerInterpolatePoints = false
					};

					// The reference band runs from each band value t up to t + BigArea, for
					// example 40 to 50 dB if BigArea were 10. It is omitted for ASTM except in the
					// facade part.
					refArea.Points.AddRange(m.Data.Select((t, i) => new DataPoint(i, t)));
					refArea.Points2.AddRange(m.Data.Select((t, i) => new DataPoint(i, t + _partition.BigArea)));
					CalculationsChart.Series.Add(refArea);
				}

				//TotalValue
				AreaSeries totalArea = new()
				{
					Title = string.Format(Properties.Resources.Body_Area, _partition.SmallArea),
					StrokeThickness = 0,
					Color = m.Color,
					CanTrackerInterpolatePoints = false
				};

				// The total band runs from t to t + SmallArea in the measurement's own color and
				// is drawn in every case that reaches this branch.
				totalArea.Points.AddRange(m.Data.Select((t, i) => new DataPoint(i, t)));
				totalArea.Points2.AddRange(m.Data.Select((t, i) => new DataPoint(i, t + _partition.SmallArea)));
				CalculationsChart.Series.Add(totalArea);
			}

			if( m is Calculation )
			{
				CalculationsChart.Series.Add(m.Series);

				if( _cSelection.Type == CalculationType.AfterFlanking && ((Calculation)m).Type == CalculationType.Reference )
				{
					//Iso16283 or reduced size Iso10140 airborne
					if( StandardFamily == StandardFamily.Iso16283 || (StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement != TestArrangement.FullSizeTestOpening) )
					{
						// The small flanking band below the reference curve is drawn only for
						// Iso16283 and reduced-size Iso10140 airborne. The big band after it is
						// drawn for all AfterFlanking selections with a Reference child.
						AreaSeries refArea = new()
						{
							Title = string.Format(Properties.Resources.Body_Area, _partition.FlankingSmallArea),
							StrokeThickness = 0,
							Fill = OxyColor.FromAColor(40, m.Color),
							CanTrackerInterpolatePoints = false
						};

						refArea.Points.AddRange(m.Data.Select((t, i) => new DataPoint(i, t)));
						refArea.Points2.AddRange(m.Data.Select((t, i) => new DataPoint(i, t - _partition.FlankingSmallArea)));
						CalculationsChart.Series.Add(refArea);
					}
					AreaSeries totalArea = new()
					{
						Title = string.Format(Properties.Resources.Body_Area, _partition.FlankingBigArea),
						StrokeThickness = 0,
						Fill = OxyColor.FromAColor(10, m.Color),
						CanTrackerInterpolatePoints = false
					};

					totalArea.Points.AddRange(m.Data.Select((t, i) => new DataPoint(i, t)));
					totalArea.Points2.AddRange(m.Data.Select((t, i) => new DataPoint(i, t - _partition.FlankingBigArea)));
					CalculationsChart.Series.Add(totalArea);
				}
			}
			else
			{
#pragma warning disable CS0618
				LineSeries lineSeries = new()
				{
					Tag = m,
					StrokeThickness = 1,
					CanTrackerInterpolatePoints = false
				};
#pragma warning restore CS0618
				lineSeries.Points.AddRange(m.Data.Select((t, i) => new DataPoint(i, t)));
				lineSeries.Color = SetTransparency(m.Color);
				CalculationsChart.Series.Add(lineSeries);
			}
		}

		//ParentSeries
		CalculationsChart.Series.Add(_cSelection.Series);

		FixOxyplotLegendBug(CalculationsChart);

		if( _cSelection.Block.Group == Group.T2 )
		{
			axis.Title = "s";
			axis.MinorStep = 1;
			axis.AbsoluteMinimum = axis.Minimum = Settings.MinRt60;
			axis.AbsoluteMaximum = axis.Maximum = Settings.MaxRt60;
		}
		else
		{
			axis.Title = "dB";
			axis.MinorStep = 10;
			axis.AbsoluteMinimum = axis.Minimum = Settings.MinRta;
			axis.AbsoluteMaximum = axis.Maximum = Settings.MaxRta;
		}

		CalculationsChart.Title = _cSelection.Name + " " + _cSelection.BlockName;
		CalculationsChart.ResetAllAxes();
		CalculationsChart.PlotView?.InvalidatePlot(true);

		//initiates calculation members for listbox
		if( _cSelection.Block.Group == Group.D )
		{
			EnableDisableList.Clear();
			return;
		}

		// The list holds every non-calculation child, disabled ones included, so they can be
		// re-enabled even though the chart shows enabled children only.
		EnableDisableList.Clear();
		foreach( Measurement m in _cSelection.Children )
			if( m is not Calculation )
				EnableDisableList.Add(m);
	}

	/// <summary>
	/// Paints m's tagged line black and gives the other tagged measurement lines a transparent copy
	/// of m's color. Calculation series and untagged areas keep their colors.
	/// </summary>
	public void HighlightMeasurementInCalculation(Measurement m)
	{
		//iterate over all series in the chart
		foreach( LineSeries s in CalculationsChart.Series.OfType<LineSeries>() )
			if( s.Tag != null )
				if( s.Tag is not Calculation )
				{
					if( s.Tag is Measurement )
						s.Color = s.Tag == m ? OxyColors.Black : SetTransparency(m.Color);
				}

		CalculationsChart.PlotView.InvalidatePlot(true);
	}

	/// <summary>
	/// Resets tagged measurement lines to a transparent copy of the selected calculation's color;
	/// it returns at once without a selection or for a D selection.
	/// </summary>
	public void ClearHighlightMeasurementInCalculation()
	{
		if( _cSelection == null || _cSelection.Block.Group == Group.D )
			return;

		OxyColor selectionColor = _cSelection.Color;
		foreach( LineSeries s in CalculationsChart.Series.OfType<LineSeries>() )
			if( s.Tag != null )
				if( s.Tag is not Calculation )
				{
					if( s.Tag is Measurement )
						s.Color = SetTransparency(selectionColor);
				}

		CalculationsChart.PlotView.InvalidatePlot(true);
	}
	#endregion

	#region other methods
	/// <summary>
	/// Picks what to export from the current View. The measurements page takes measurements of the
	/// requested kind (RT60 or not). The calculations page takes the averages, or the selected
	/// calculation with its enabled children. The results page takes the selected result with its
	/// children. Results are read through _rSelection, which GetResultsFromPartition sets whenever
	/// results exist.
	/// </summary>
	public string Copy(bool isRt60)
	{
		List<Measurement> list = new();

		switch( View )
		{
		case MainView.Measurements:
			list.AddRange(Measurements.Where(m => isRt60 == m.IsRt60));
			break;
		case MainView.Calculations:
			if( Calculations.Count != 0 )
				if( _cSelection == null )
					list.AddRange(Calculations.Where(m => m.Block.Group == Group.L1 || m.Block.Group == Group.L2 || m.Block.Group == Group.B2));
				else
				{
					list.Add(_cSelection);
					list.AddRange(_cSelection.Children.Where(m => m.IsEnabled));
				}

			break;
		case MainView.Results:
			if( Results.Count != 0 )
			{
				list.Add(_rSelection);
				list.AddRange(_rSelection.Children);
			}

			break;
		}

		//data
		return Copy(list);
	}

	/// <summary>
	/// Produces tab-separated text with one row per item; with headers there is a frequency row,
	/// and each row starts with name, block and unit columns. Values are cut to MaxFrequencyIndex
	/// bands and rounded and formatted per group, so a Max import writes 12 values per row. An
	/// empty list returns an empty string.
	/// </summary>
	public string Copy(List<Measurement> list, bool headers = true)
	{
		if( !list.Any() )
			return string.Empty;

		//data
		StringBuilder sb = new();

		//frequencies
		if( headers )
		{
			sb.Append(Properties.Resources.Text_Frequency + "\t" + "\t" + "Hz" + "\t");
			sb.AppendLine(string.Join("\t", Const.Frequencies.Where((x, i) => i < MaxFrequencyIndex)));
		}

		//content
		foreach( Measurement m in list )
		{
			//name
			if( headers )
			{
				// Placeholders in the name are filled with the method and angle; results leave the
				// block column empty.
				string name = Const.SubstitutePlaceholder(m.Name, MeasurementMethod, AngleOfIncidence);
				string unit = Groups.Unit(m.Block.Group);
				string block = m.IsResult ? string.Empty : m.BlockName;

				sb.Append(name + "\t" + block + "\t" + unit + "\t");
			}

			int rounding = Groups.Rounding(m.Block.Group);
			string format = Groups.Format(m.Block.Group);

			sb.AppendLine(string.Join("\t", m.Data.Where((x, i) => i < MaxFrequencyIndex).Select(x => Const.ToNtiString(Partition.Round(x, rounding), format))));
		}

		return sb.ToString();
	}

	/// <summary>
	/// Collects distinct device descriptions in first-seen order, skipping measurements without a
	/// device serial, and returns null when none remain.
	/// </summary>
	public string GetEquipment()
	{
		List<string> equipmentList = new();
		foreach( Measurement m in Measurements )
		{
			string e = GetEquipment(m.DeviceSN, m.MicType, m.MicSN);
			if( e != null && !equipmentList.Contains(e) )
				equipmentList.Add(e);
		}

		if( !equipmentList.Any() )
			return null;

		return $"{Properties.Resources.Text_Equipment1}{string.Join(", ", equipmentList)}";
	}

	/// <summary>
	/// Gives the device serial alone when no microphone type is known, and otherwise 'serial (type:
	/// micSN)'.
	/// </summary>
	private static string GetEquipment(string deviceSN, string micType, string micSN)
	{
		if( string.IsNullOrEmpty(deviceSN) )
			return null;

		return string.IsNullOrEmpty(micType) ? deviceSN : $"{deviceSN} ({micType + ": " + micSN})";
	}
	#endregion

	#region FileHandling
	/// <summary>
	/// Writes the project as a DataModel serialized to JSON and passed through Encode. Settings go
	/// into a fresh ProjectSettings via CopyFrom, so the saved object is separate from the live
	/// one. BinaryWriter.Write(byte[]) writes the raw bytes without a length prefix, which is why
	/// Load reads up to the stream's length.
	/// </summary>
	public void Save(BinaryWriter bw)
	{
		DataModel dm = new()
		{
			StandardFamily = StandardFamily,
			StandardPart = StandardPart,
			SoundSource = SoundSource,
			TestArrangement = TestArrangement,
			MeasurementMethod = MeasurementMethod,
			Client = Client,
			Object = Object,
			Description = Description,
			DateOfTest = DateOfTest,
			SourceRoomVolume = SourceRoomVolume,
			ReceivingRoomVolume = ReceivingRoomVolume,
			AreaOfCommonPartition = AreaOfCommonPartition,
			AngleOfIncidence = AngleOfIncidence,
			Appendix = Appendix,

			Measurements = new List<DataMeasurement>()
		};

		foreach( Measurement m in Measurements )
		{
			DataMeasurement d = new(m);
			dm.Measurements.Add(d);
		}

		dm.Settings = new ProjectSettings { Mapping = Mapping.CreateDefault() };
		dm.Settings.CopyFrom(Settings, StandardFamily, StandardPart, SoundSource, TestArrangement, MeasurementMethod);

		dm.NumberOfTest = NumberOfTest;
		dm.Date = Date;
		dm.Image = Image;

		string json = dm.Serialize();

		bw.Write(Encode(json));

		HasChanged = false;
	}

	public void Load(BinaryReader sr)
	{
		// Reads up to the stream's full length from the reader's current position, then decodes
		// and deserializes; Decode changes this array in place.
		DataModel dm = DataModel.Deserialize(Decode(sr.ReadBytes((int)sr.BaseStream.Length)));

		// New resets the project to the saved configuration and settings before the saved fields
		// are applied; the volume and area setters recalculate along the way.
		New(dm.StandardFamily, dm.StandardPart, dm.SoundSource, dm.TestArrangement, dm.MeasurementMethod, dm.Settings);

		Client = dm.Client;
		Object = dm.Object;
		Description = dm.Description;
		DateOfTest = dm.DateOfTest;
		SourceRoomVolume = dm.SourceRoomVolume;
		ReceivingRoomVolume = dm.ReceivingRoomVolume;
		AreaOfCommonPartition = dm.AreaOfCommonPartition;
		AngleOfIncidence = dm.AngleOfIncidence;
		Appendix = dm.Appendix;

		foreach( DataMeasurement d in dm.Measurements )
		{
			// InferLevel runs before each measurement is built; measurements are appended in file
			// order, not re-sorted.
			d.InferLevel();

			Measurement m = new(d, Settings.Mapping);
			Measurements.Add(m);

			if( m.IsRt60 )
				Rt60Chart.Series.Add(m.Series);
			else
				RtaChart.Series.Add(m.Series);
		}

		NumberOfTest = dm.NumberOfTest;
		Date = dm.Date;
		Image = dm.Image;

		ResizeMeasurementCharts();
		Calculate();
		// Cleared after the final Calculate, which had set it.
		HasChanged = false;
	}

	/// <summary>
	/// Adds another project's measurements to this one, ignoring that project's configuration and
	/// settings. Each measurement is appended and charted, then blocks are validated against this
	/// project's configuration, so incompatible assignments become NonAssigned. Returns the added
	/// measurements.
	/// </summary>
	public List<Measurement> LoadMeasurements(BinaryReader sr)
	{
		DataModel dm = DataModel.Deserialize(Decode(sr.ReadBytes((int)sr.BaseStream.Length)));

		List<Measurement> list = new();
		foreach( DataMeasurement d in dm.Measurements )
		{
			d.InferLevel();

			Measurement m = new(d, Settings.Mapping);
			Measurements.Add(m);

			if( m.IsRt60 )
				Rt60Chart.Series.Add(m.Series);
			else
				RtaChart.Series.Add(m.Series);

			list.Add(m);
		}

		ValidateMeasurementBlock();
		ResizeMeasurementCharts();
		Calculate();

		return list;
	}

	/// <summary>
	/// Byte i becomes (b - 53 - 15i) mod 256. C#'s % keeps the sign and the byte cast keeps the low
	/// eight bits, so b = 40 at i = 0 gives -13 and is stored as 243. Decode adds the same amounts
	/// back: 243 + 53 = 296, and 296 mod 256 = 40.
	/// </summary>
	private static byte[] Encode(string s)
	{
		byte[] data = Encoding.UTF8.GetBytes(s);

		//shift every byte depending on its position to make it unreadable
		for( int i = 0; i < data.Length; i++ )
			data[i] = (byte)((data[i] - 53 - (15 * i)) % 256);

		return data;
	}

	/// <summary>
	/// Inverse of Encode for the same position index, so the data must start where the encoded
	/// bytes started; the array is changed in place before UTF-8 decoding.
	/// </summary>
	private static string Decode(byte[] data)
	{
		for( int i = 0; i < data.Length; i++ )
			data[i] = (byte)((data[i] + 53 + (15 * i)) % 256);

		return Encoding.UTF8.GetString(data, 0, data.Length);
	}
	#endregion

	#region ColorRelatedMethods
	/// <summary>
	/// Alpha 50 of 255 keeps the hue but makes it faint.
	/// </summary>
	private static OxyColor SetTransparency(OxyColor color)
	{
		const byte alpha = 50;
		return OxyColor.FromAColor(alpha, color);
	}
	#endregion

	#region Special Import
	/// <summary>
	/// Tests run in a fixed order and the first match wins, with the door-measurement case checked
	/// last; an empty string means no special import.
	/// </summary>
	private string GetSpecialImportMenuHeader()
	{
		if( StandardFamily == StandardFamily.Din4109 && StandardPart == StandardPart.Impact )
		{
			return Properties.Resources.Body_AirborneDifference;
		}

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.TappingMachine )
		{
			return Properties.Resources.Body_ReferenceLevel + " Ln,0";
		}

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.RubberBall )
		{
			return Properties.Resources.Body_ReferenceLevel + " Li,Fmax,0";
		}

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.FullSizeTestOpening )
		{
			return Properties.Resources.Body_ReferenceLevel + " R'max";
		}

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeBuildingElement )
		{
			return Properties.Resources.Body_ReferenceLevel + " R'F";
		}

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeTechnicalElement )
		{
			return Properties.Resources.Body_ReferenceLevel + " Dn,e,F";
		}

		if( Standards.SupportsDoorMeasurement(StandardFamily, StandardPart) )
		{
			return Properties.Resources.Body_ReferenceLevel + " R'";
		}

		return string.Empty;
	}

	/// <summary>
	/// Decides whether another project can supply the special-import reference. A Din4109 impact
	/// project needs Din4109 airborne, an Iso10140 project needs the same Iso10140 configuration,
	/// and door measurements need Iso16283 airborne; anything else returns false.
	/// </summary>
	public bool SpecialImportProjectIsCompatible(MainViewModel mvm)
	{
		if( StandardFamily == StandardFamily.Din4109 && StandardPart == StandardPart.Impact )
			return mvm.StandardFamily == StandardFamily.Din4109 && mvm.StandardPart == StandardPart.Airborne;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.TappingMachine )
			return mvm.StandardFamily == StandardFamily.Iso10140 && mvm.StandardPart == StandardPart.Impact && mvm.SoundSource == SoundSource.TappingMachine;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.RubberBall )
			return mvm.StandardFamily == StandardFamily.Iso10140 && mvm.StandardPart == StandardPart.Impact && mvm.SoundSource == SoundSource.RubberBall;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.FullSizeTestOpening )
			return mvm.StandardFamily == StandardFamily.Iso10140 && mvm.StandardPart == StandardPart.Airborne && mvm.TestArrangement == TestArrangement.FullSizeTestOpening;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeBuildingElement )
			return mvm.StandardFamily == StandardFamily.Iso10140 && mvm.StandardPart == StandardPart.Airborne && mvm.TestArrangement == TestArrangement.ReducedSizeBuildingElement;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeTechnicalElement )
			return mvm.StandardFamily == StandardFamily.Iso10140 && mvm.StandardPart == StandardPart.Airborne && mvm.TestArrangement == TestArrangement.ReducedSizeTechnicalElement;

		if( Standards.SupportsDoorMeasurement(StandardFamily, StandardPart) )
			return mvm.StandardFamily == StandardFamily.Iso16283 && mvm.StandardPart == StandardPart.Airborne;

		return false;
	}

	/// <summary>
	/// Describes the required source project under the same conditions as
	/// SpecialImportProjectIsCompatible, and throws ArgumentOutOfRangeException when no special
	/// import applies.
	/// </summary>
	public string SpecialImportProjectNotCompatibleError()
	{
		if( StandardFamily == StandardFamily.Din4109 && StandardPart == StandardPart.Impact )
			return $"{Standards.FamilyToString(StandardFamily.Din4109)} {Standards.PartToString(StandardPart.Airborne)}";

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.TappingMachine )
			return $"{Standards.FamilyToString(StandardFamily.Iso10140)} {Standards.PartToString(StandardPart.Impact)} {SoundSources.GetDescription(SoundSource.TappingMachine)}";

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.RubberBall )
			return $"{Standards.FamilyToString(StandardFamily.Iso10140)} {Standards.PartToString(StandardPart.Impact)} {SoundSources.GetDescription(SoundSource.RubberBall)}";

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.FullSizeTestOpening )
			return $"{Standards.FamilyToString(StandardFamily.Iso10140)} {Standards.PartToString(StandardPart.Airborne)} {TestArrangements.GetDescription(TestArrangement.FullSizeTestOpening)}";

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeBuildingElement )
			return $"{Standards.FamilyToString(StandardFamily.Iso10140)} {Standards.PartToString(StandardPart.Airborne)} {TestArrangements.GetDescription(TestArrangement.ReducedSizeBuildingElement)}";

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeTechnicalElement )
			return $"{Standards.FamilyToString(StandardFamily.Iso10140)} {Standards.PartToString(StandardPart.Airborne)} {TestArrangements.GetDescription(TestArrangement.ReducedSizeTechnicalElement)}";

		if( Standards.SupportsDoorMeasurement(StandardFamily, StandardPart) )
			return $"{Standards.FamilyToString(StandardFamily.Iso16283)} {Standards.PartToString(StandardPart.Airborne)}";

		throw new ArgumentOutOfRangeException();
	}

	/// <summary>
	/// Picks the result in the other project that becomes the reference: a Din4109 impact project
	/// takes group D, and an Iso10140 tapping-machine project takes Ln. Returns null when the other
	/// project lacks that result.
	/// </summary>
	public Calculation SpecialImportGetResult(MainViewModel mvm)
	{
		if( StandardFamily == StandardFamily.Din4109 && StandardPart == StandardPart.Impact )
			return mvm.Results.FirstOrDefault(x => x.Block.Group == Group.D);

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.TappingMachine )
			return mvm.Results.FirstOrDefault(x => x.Block.Group == Group.Ln);

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.RubberBall )
			return mvm.Results.FirstOrDefault(x => x.Block.Group == Group.LiCommaFmax);

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.FullSizeTestOpening )
			return mvm.Results.FirstOrDefault(x => x.Block.Group == Group.R || x.Block.Group == Group.RPrime);

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeBuildingElement )
			return mvm.Results.FirstOrDefault(x => x.Block.Group == Group.R || x.Block.Group == Group.RPrimeM);

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeTechnicalElement )
			return mvm.Results.FirstOrDefault(x => x.Block.Group == Group.DnCommae || x.Block.Group == Group.DnCommaeCommaM);

		if( Standards.SupportsDoorMeasurement(StandardFamily, StandardPart) )
			return mvm.Results.FirstOrDefault(x => x.Block.Group == Group.RPrime);

		throw new ArgumentOutOfRangeException();
	}

	/// <summary>
	/// Maps the configuration to its special-import block under the same conditions that
	/// ValidateMeasurementBlock uses to keep that block, so an imported reference survives
	/// validation.
	/// </summary>
	private Block SpecialImportGetBlock()
	{
#pragma warning disable CS0618
		if( StandardFamily == StandardFamily.Din4109 && StandardPart == StandardPart.Impact )
			return Blocks.AirborneDifference;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.TappingMachine )
			return Blocks.ReferenceLevel;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.RubberBall )
			return Blocks.ReferenceLiCommaFmax;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.FullSizeTestOpening )
			return Blocks.ReferenceRPrimemax;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeBuildingElement )
			return Blocks.ReferenceRPrimeF;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeTechnicalElement )
			return Blocks.ReferenceDnCommaeCommaF;

		if( Standards.SupportsDoorMeasurement(StandardFamily, StandardPart) )
			return Blocks.ReferenceRPrime;

		throw new ArgumentOutOfRangeException();
#pragma warning restore CS0618
	}

	/// <summary>
	/// Display name for the imported measurement: the airborne-difference text for Din4109 impact,
	/// the reference-level text for the other supported cases, and an exception otherwise.
	/// </summary>
	private string SpecialImportGetName()
	{
		if( StandardFamily == StandardFamily.Din4109 && StandardPart == StandardPart.Impact )
			return Properties.Resources.Body_AirborneDifference;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.TappingMachine )
			return Properties.Resources.Body_ReferenceLevel;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Impact && SoundSource == SoundSource.RubberBall )
			return Properties.Resources.Body_ReferenceLevel;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.FullSizeTestOpening )
			return Properties.Resources.Body_ReferenceLevel;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeBuildingElement )
			return Properties.Resources.Body_ReferenceLevel;

		if( StandardFamily == StandardFamily.Iso10140 && StandardPart == StandardPart.Airborne && TestArrangement == TestArrangement.ReducedSizeTechnicalElement )
			return Properties.Resources.Body_ReferenceLevel;

		if( Standards.SupportsDoorMeasurement(StandardFamily, StandardPart) )
			return Properties.Resources.Body_ReferenceLevel;

		throw new ArgumentOutOfRangeException();
	}
	#endregion
}
