// Does the desktop program's part: builds a project from a standard and report files, prints the
// assigned blocks and the ratings, saves the project, loads it again and prints the same ratings.
// Usage: ProjectExample FAMILY PART SOURCE ARRANGEMENT METHOD REPORT...
// e.g.   ProjectExample Iso16283 Airborne TappingMachine FullSizeTestOpening ElementLoudspeaker samples/*.txt
using TordeZo.BuildingAcoustics.Core;
using TordeZo.BuildingAcoustics.Core.Data;

if( args.Length < 6 )
{
	Console.Error.WriteLine("usage: ProjectExample FAMILY PART SOURCE ARRANGEMENT METHOD REPORT...");
	return 1;
}

var family = Enum.Parse<StandardFamily>(args[0]);
var part = Enum.Parse<StandardPart>(args[1]);
var source = Enum.Parse<SoundSource>(args[2]);
var arrangement = Enum.Parse<TestArrangement>(args[3]);
var method = Enum.Parse<MeasurementMethod>(args[4]);
var files = args.Skip(5).ToList();

const string Xl3SiFirstLine = "XL3 Sound Insulation Report";
string FirstLine(string file) => File.ReadLines(file).FirstOrDefault() ?? string.Empty;

// An XL3 sound insulation report is pre-parsed first: it carries the standard, the positions, the
// unit, the volumes and the area, and its checksum must match.
Xl3SiProperties si = null;
foreach( var file in files.Where(f => FirstLine(f).StartsWith(Xl3SiFirstLine)) )
{
	using var reader = new StreamReader(file);
	try
	{
		si = Parser.PreParseXl3Si(reader);
	}
	catch( Exception e ) when( e is InvalidDataException or ArgumentException or FormatException )
	{
		Console.Error.WriteLine($"{Path.GetFileName(file)}: {e.Message}");
		return 1;
	}
	family = si.StandardFamily;
	part = si.StandardPart;
	source = si.ImpactSource;
	method = si.MeasurementMethod;
}

var applicationSettings = new ApplicationSettings { Mapping = Mapping.CreateDefault() };
var settings = applicationSettings.CopyTo(family, part, source, arrangement, method);
if( si != null )
{
	settings.Positions = si.SourcePositions;
	settings.Unit = si.Unit;
	settings.AstmMethod = si.AstmMethod;
}

// The microphone of the XL2 samples has a correction of +0.2 dB in every band.
var microphoneCorrections = new List<DataMicrophoneCorrection>
{
	new() { Type = "M2230", SerialNumber = "5001", Values = Enumerable.Repeat(0.2, Const.AirborneFrequenciesCount).ToArray() }
};

var project = new MainViewModel { MicrophoneCorrectionList = microphoneCorrections };
project.New(family, part, source, arrangement, method, settings);
if( si != null )
{
	project.SourceRoomVolume = si.SourceRoomVolume;
	project.ReceivingRoomVolume = si.ReceivingRoomVolume;
	project.AreaOfCommonPartition = si.AreaOfCommonPartition;
}

foreach( var file in files )
{
	var firstLine = FirstLine(file);
	var parser = new Parser(Path.GetFileName(file), project.Settings.Mapping, project.ImportLevel);
	try
	{
		using var reader = new StreamReader(file);
		parser.Parse(reader, firstLine.StartsWith("XL2"), firstLine.StartsWith(Xl3SiFirstLine));
	}
	catch( Exception e ) when( e is InvalidDataException or ArgumentException or FormatException )
	{
		Console.WriteLine($"{Path.GetFileName(file)}: {e.Message}");
		continue;
	}

	foreach( var parsedMeasurement in parser.ParsedMeasurementList )
		project.AddMeasurement(parsedMeasurement);
}
project.Calculate();

Console.WriteLine($"Standard: {project.Standard}");
Console.WriteLine();
foreach( var m in project.Measurements )
{
	Console.WriteLine(m.Info);
	Console.WriteLine();
}
PrintRatings(project);

project.View = MainView.Measurements;
Console.WriteLine("Copy (spectra):");
Console.Write(project.Copy(false));
Console.WriteLine("Copy (reverberation times):");
Console.Write(project.Copy(true));
Console.WriteLine(project.GetEquipment());
Console.WriteLine();

var path = Path.Combine(Path.GetTempPath(), "ProjectExample.project");
using( var writer = new BinaryWriter(File.Create(path)) )
	project.Save(writer);

var loaded = new MainViewModel { MicrophoneCorrectionList = microphoneCorrections };
using( var reader = new BinaryReader(File.OpenRead(path)) )
	loaded.Load(reader);

Console.WriteLine($"Reloaded from {path}: {loaded.Standard}, {loaded.Measurements.Count} measurements");
PrintRatings(loaded);
return 0;

static void PrintRatings(MainViewModel project)
{
	Console.WriteLine($"Message: {project.Message}");
	Console.WriteLine($"Ratings: {project.RatingValuesString}");
	Console.WriteLine($"Selected result: {project.RatingValue}");
	foreach( var row in project.DataTable )
		Console.WriteLine($"  {row.Frequency,5} Hz  {Const.ToNtiString(row.Value, "0.0"),6} {row.Flag}");
	Console.WriteLine();
}
