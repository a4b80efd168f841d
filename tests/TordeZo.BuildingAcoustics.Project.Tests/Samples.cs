/*
 * Builds the fixtures shared by the other test classes. It supplies the sample report names and
 * their text, read from the samples folder beside the test binaries, and a Parse helper that runs
 * a new Parser on optionally edited text. Project factories create, import into, calculate, save
 * and encode projects, and a plot view stub counts redraws. Imported calls New, adds every sample
 * in the order of All and calculates, so tests built on it see the same measurements in the same
 * order.
 */
using System.Text;
using OxyPlot;
using TordeZo.BuildingAcoustics.Core;
using TordeZo.BuildingAcoustics.Core.Data;

namespace TordeZo.BuildingAcoustics.Project.Tests;

/// <summary>
/// Shared setup: the example's sample reports, read as the desktop program reads them, and
/// projects built from them.
/// </summary>
internal static class Samples
{
	public const string Xl2Rta = "L1-1_SLM_RTA_3rd_Report.txt";
	public const string Xl2Append = "Append_SLM_RTA_3rd_Report.txt";
	public const string Xl2Rt60 = "T2_SLM_RT60_Report.txt";
	public const string Xl3Spectrum = "B2_Spectrum_Report.txt";
	public const string Xl3Rt = "T2_RT_Report.txt";
	public const string Xl3Si = "Site_SI_Report.txt";
	/// <summary>
	/// The order of All sets the order of measurements in Imported projects, and the expected block
	/// strings rely on it.
	/// </summary>
	public static readonly string[] All = { Xl2Rta, Xl2Append, Xl2Rt60, Xl3Spectrum, Xl3Rt, Xl3Si };

	/// <summary>
	/// Files are read from the output directory, so the samples must be copied there by the build.
	/// </summary>
	public static string Text(string file) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", file));

	/// <summary>
	/// Parses a sample (optionally changed by edit) under another file name, if one is given.
	/// </summary>
	public static List<ParsedMeasurement> Parse(string file, ImportLevel level = ImportLevel.Eq, Mapping mapping = null, Func<string, string> edit = null, string name = null)
	{
		var text = Text(file);
		if( edit != null )
			text = edit(text);
		// The name given to the Parser is what block assignment reads its prefix from, so passing
		// another name lets a sample stand for another block, such as C2-2.
		var parser = new Parser(name ?? file, mapping ?? Mapping.CreateDefault(), level);
		// Both flags are taken from the text after any edit, so changing the first line changes
		// them too, as the InvalidFirstLine case relies on.
		parser.Parse(new StringReader(text), text.StartsWith("XL2"), text.StartsWith("XL3 Sound Insulation Report"));
		return parser.ParsedMeasurementList;
	}

	/// <summary>
	/// The single entry adds 0.2 to each of 21 bands for microphone M2230 5001, which turns 88.4
	/// into 88.6 in ProjectTests.
	/// </summary>
	public static readonly List<DataMicrophoneCorrection> MicCorrections = new()
	{
		new() { Type = "M2230", SerialNumber = "5001", Values = Enumerable.Repeat(0.2, 21).ToArray() }
	};

	public static ProjectSettings Settings(StandardFamily family, StandardPart part, SoundSource source = SoundSource.TappingMachine, TestArrangement arrangement = TestArrangement.FullSizeTestOpening, int positions = 2)
	{
		// The application defaults for the chosen standard are copied into project settings, and
		// the number of positions is then overridden.
		var settings = new ApplicationSettings { Mapping = Mapping.CreateDefault() }.CopyTo(family, part, source, arrangement, MeasurementMethod.ElementLoudspeaker);
		settings.Positions = positions;
		return settings;
	}

	public static MainViewModel New(StandardFamily family = StandardFamily.Iso16283, StandardPart part = StandardPart.Airborne, SoundSource source = SoundSource.TappingMachine, TestArrangement arrangement = TestArrangement.FullSizeTestOpening, int positions = 2, double receivingRoomVolume = 50, Unit unit = Unit.Meters)
	{
		var settings = Settings(family, part, source, arrangement, positions);
		settings.Unit = unit;
		// The correction list is set before New and any import, because corrections are applied
		// when a measurement is added.
		var project = new MainViewModel { MicrophoneCorrectionList = MicCorrections };
		project.New(family, part, source, arrangement, MeasurementMethod.ElementLoudspeaker, settings);
		// Setting the volume reruns block validation, which here finds no measurements yet.
		project.ReceivingRoomVolume = receivingRoomVolume;
		return project;
	}

	/// <summary>
	/// A project with every sample imported and calculated.
	/// </summary>
	public static MainViewModel Imported(StandardFamily family = StandardFamily.Iso16283, StandardPart part = StandardPart.Airborne, SoundSource source = SoundSource.TappingMachine, TestArrangement arrangement = TestArrangement.FullSizeTestOpening)
	{
		var project = New(family, part, source, arrangement);
		foreach( var file in All )
			Import(project, file);
		project.Calculate();
		return project;
	}

	public static List<Measurement> Import(MainViewModel project, string file, ImportLevel? level = null, Func<string, string> edit = null)
	{
		// Without a level, the project's own ImportLevel is used, and the project's mapping
		// decides blocks from file names.
		foreach( var pm in Parse(file, level ?? project.ImportLevel, project.Settings.Mapping, edit) )
			project.AddMeasurement(pm);
		// The whole project list is returned, not just the new measurements, so callers use Except
		// or Single to pick the added ones.
		return project.Measurements.ToList();
	}

	public static MemoryStream Save(MainViewModel project)
	{
		var stream = new MemoryStream();
		project.Save(new BinaryWriter(stream));
		// The stream is rewound so it can be read back at once.
		stream.Position = 0;
		return stream;
	}

	/// <summary>
	/// The project file format: each UTF-8 byte of the JSON shifted by its position.
	/// </summary>
	public static MemoryStream Encode(string json)
	{
		var data = Encoding.UTF8.GetBytes(json);
		for( var i = 0; i < data.Length; i++ )
			data[i] = (byte)((data[i] - 53 - (15 * i)) % 256);
		return new MemoryStream(data);
	}
}

/// <summary>
/// A plot view as the desktop program attaches one; it counts the redraws asked for.
/// </summary>
internal sealed class CountingPlotView : IPlotView
{
	/// <summary>
	/// Every InvalidatePlot call is counted, with or without a data update.
	/// </summary>
	public int Invalidations;
	public PlotModel ActualModel { get; private set; }
	Model IView.ActualModel => ActualModel;
	public IController ActualController => null;
	/// <summary>
	/// A fixed, non-empty area gives the model a size to lay out against.
	/// </summary>
	public OxyRect ClientArea => new(0, 0, 100, 100);

	public static CountingPlotView Attach(PlotModel model)
	{
		var view = new CountingPlotView { ActualModel = model };
		((IPlotModel)model).AttachPlotView(view);
		return view;
	}

	public void InvalidatePlot(bool updateData = true) => Invalidations++;
	public void HideTracker() { }
	public void ShowTracker(TrackerHitResult trackerHitResult) { }
	public void SetClipboardText(string text) { }
	public void SetCursorType(CursorType cursorType) { }
	public void HideZoomRectangle() { }
	public void ShowZoomRectangle(OxyRect rectangle) { }
}
