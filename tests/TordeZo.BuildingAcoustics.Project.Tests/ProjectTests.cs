/*
 * Exercises the project view model on projects built by Samples. It covers block assignment and
 * its revalidation when the settings or the room volume change, and microphone correction at
 * import. It also covers editing, deleting and copying measurements, saving, loading and migrating
 * project files, and taking over another project's result. Finally it checks chart colours and
 * redraws after a selection. Most tests start from Imported(), which adds every sample in a fixed
 * order and calculates, so their expected block strings and ratings follow from the sample files.
 */
using TordeZo.BuildingAcoustics.Core;
using TordeZo.BuildingAcoustics.Core.Data;
using TordeZo.BuildingAcoustics.Core.Properties;
using OxyPlot;
using OxyPlot.Series;
using Xunit;
using static TordeZo.BuildingAcoustics.Project.Tests.Samples;

namespace TordeZo.BuildingAcoustics.Project.Tests;

public class ProjectTests
{
	/// <summary>
	/// Each block is written as its file prefix under the project's mapping, in list order, so one
	/// string compares the assignment of all measurements.
	/// </summary>
	private static string BlocksOf(MainViewModel project) => string.Join(" ", project.Measurements.Select(m => m.Block.ToFilePrefix(project.Settings.Mapping)));

	[Fact]
	public void ImportedSamplesAreAssignedAndRated()
	{
		var project = Imported();

		// Eight entries follow the order of Samples.All: one each from Xl2Rta, Xl2Rt60,
		// Xl3Spectrum and Xl3Rt, and two each from Xl2Append and Xl3Si, as counted in ImportTests.
		Assert.Equal("L1-1 L2-1 L2-2 T2 B2 T2 T2 L1-2", BlocksOf(project));
		Assert.Equal(string.Empty, project.Message);
		Assert.Equal("D_{w}=48  D_{nT,w}=49  D_{n,w}=47  R'_{w}=53  ", project.RatingValuesString);
		Assert.Equal("D_{w}(C;C_{tr}) = 48 (-1; -4) dB", project.RatingValue);
		// The table has 21 rows, one per third-octave band.
		Assert.Equal(21, project.DataTable.Count);
	}

	[Fact]
	public void AChangedNicknameAssignsItsFiles()
	{
		var project = New();
		var old = Import(project, Xl2Rta).Single();
		var settings = Settings(StandardFamily.Iso16283, StandardPart.Airborne);
		// Renaming the L1 nickname to S changes the prefix the mapping reads from file names for
		// L1.
		settings.Mapping.List.Single(x => x.Group == Group.L1).Nickname = "S";

		// The new mapping takes effect here, and the measurement already imported is expected to
		// follow it with its block name.
		project.UpdateSettings(settings, StandardPart.Airborne, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker);
		// The Xl2Rta sample is parsed again under a name with the new S-2 prefix, so the updated
		// mapping should give it group L1 at position 2.
		project.AddMeasurement(Parse(Xl2Rta, mapping: project.Settings.Mapping, name: "S-2_SLM_RTA_3rd_Report.txt").Single());

		var added = project.Measurements.Single(m => m != old);
		Assert.Equal("S - 1", old.BlockName);
		Assert.Equal((Group.L1, 2, "S - 2"), (added.Block.Group, added.Block.Position, added.BlockName));
	}

	[Fact]
	public void AssignBlocksSkipsOtherLevelsAndOctaves()
	{
		var project = New();
		// At Max level, Xl2Rta yields an Eq and a Max measurement.
		var eqAndMax = Import(project, Xl2Rta, ImportLevel.Max);
		// Import returns the whole project list, so Except removes the two earlier measurements
		// and leaves the octave spectrum.
		var octave = Import(project, Xl3Spectrum, edit: t => t.Replace("1/3 Octave", "1/1 Octave")).Except(eqAndMax).Single();

		// Every measurement is offered to L2-1, but only the third-octave Eq one is expected to
		// move. The Max one keeps L1 and the octave one stays unassigned.
		project.AssignBlocks(project.Measurements.ToList(), new Block(Group.L2, 1));

		Assert.Equal(Group.L2, eqAndMax.Single(m => m.Level == ImportLevel.Eq).Block.Group);
		Assert.Equal(Group.L1, eqAndMax.Single(m => m.Level == ImportLevel.Max).Block.Group);
		Assert.Equal(Group.NA, octave.Block.Group);
	}

	[Theory]
	// The corner limit is 24.5 m³: 700 ft³ are 19.8 m³, 1000 ft³ are 28.3 m³.
	[InlineData(Unit.Meters, 20, 30)]
	[InlineData(Unit.Feet, 700, 1000)]
	public void ALargerReceivingRoomSendsCornerBlocksBack(Unit unit, double small, double large)
	{
		// The volume starts below the corner limit, so C2 blocks are accepted at first.
		var project = New(receivingRoomVolume: small, unit: unit);
		var l2 = Import(project, Xl2Append);
		// One C2 block is set by hand and the other through the C2-2 file name, so both ways of
		// assigning a block are covered.
		project.AssignBlocks(l2.Take(1).ToList(), new Block(Group.C2, 1));
		project.AddMeasurement(Parse(Xl2Rta, mapping: project.Settings.Mapping, name: "C2-2_SLM_RTA_3rd_Report.txt").Single());
		var named = project.Measurements.Single(m => m.Name.StartsWith("C2-2"));
		// Setting the volume runs the block validation again.
		project.ReceivingRoomVolume = small;
		Assert.Equal(Group.C2, l2[0].Block.Group);
		Assert.Equal("C2 - 2", named.BlockName);

		// Crossing the limit invalidates both C2 blocks. They are expected to become the shared
		// Blocks.NonAssigned instance, which is why Assert.Same is used.
		project.ReceivingRoomVolume = large;

		Assert.Same(Blocks.NonAssigned, l2[0].Block);
		Assert.Same(Blocks.NonAssigned, named.Block);
	}

	[Theory]
	[InlineData(StandardPart.Airborne, 1, "L1-1 L2-1 NA T2 B2 T2 T2 NA")]
	[InlineData(StandardPart.Impact, 2, "NA L2-1 L2-2 T2 B2 T2 T2 NA")]
	public void UpdateSettingsSendsBlocksTheNewSettingsRefuseBack(StandardPart part, int positions, string blocks)
	{
		var project = Imported();

		// In the expected strings, one airborne position sends back the position-2 blocks L2-2 and
		// L1-2. Under impact, both L1 blocks are sent back.
		project.UpdateSettings(Settings(StandardFamily.Iso16283, part, positions: positions), part, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker);

		Assert.Equal(blocks, BlocksOf(project));
		Assert.Equal(Standards.GetStandard(StandardFamily.Iso16283, part, true), project.Standard);
	}

	[Fact]
	public void TheMicrophoneCorrectionOfTheListIsAddedAtImport()
	{
		var project = New();
		// Xl2Rta's microphone has an entry in MicCorrections, so its first band rises by 0.2, from
		// 88.4 to 88.6. Rounding to 6 digits removes binary noise from the sum.
		var corrected = Import(project, Xl2Rta).Single();
		// Except drops the Rta measurement, leaving the single one that Xl2Rt60 adds, which is
		// expected to be uncorrected.
		var rt60 = Import(project, Xl2Rt60).Except(new[] { corrected }).Single();
		// This microphone has no entry in MicCorrections, so the 30.0 that ImportTests reads at
		// index 0 is kept.
		var otherMicrophone = Import(project, Xl3Spectrum).Single(m => m.Block.Group == Group.B2);

		Assert.Equal((true, 88.6), (corrected.MicCorrection, Math.Round(corrected.Data[0], 6)));
		Assert.Equal((false, 0.82), (rt60.MicCorrection, rt60.Data[0]));
		Assert.Equal((false, 30.0), (otherMicrophone.MicCorrection, otherMicrophone.Data[0]));
	}

	[Fact]
	public void AnEditedT2IsAddedBesideAndThenReplaced()
	{
		var project = Imported();
		var t2 = project.Measurements.First(m => m.IsRt60);
		var ratings = project.RatingValuesString;

		// Editing an imported T2 adds a new editable measurement beside it. Editing that editable
		// one again replaces it in place, so only the second edit remains, right after t2 in both
		// the list and the chart series.
		var edited = project.EditT2Measurement(t2, "T2 edited", Enumerable.Repeat(1.0, 21).ToArray());
		var again = project.EditT2Measurement(edited, "T2 edited again", Enumerable.Repeat(1.0, 21).ToArray());

		Assert.Equal(project.Measurements.IndexOf(t2) + 1, project.Measurements.IndexOf(again));
		Assert.DoesNotContain(project.Measurements, m => ReferenceEquals(m, edited));
		Assert.Equal(project.Rt60Chart.Series.IndexOf(t2.Series) + 1, project.Rt60Chart.Series.IndexOf(again.Series));
		Assert.True(again.IsEditable && again.Block.Group == Group.T2);
		// Twenty-one values of 1.0 change the T2 data behind the calculation, so the rating string
		// must differ from before.
		Assert.NotEqual(ratings, project.RatingValuesString);
	}

	[Fact]
	public void DeletedMeasurementsLeaveListAndChart()
	{
		var project = Imported();
		var l1 = project.Measurements.Where(m => m.Block.Group == Group.L1).ToList();

		project.DeleteMeasurements(l1);

		Assert.DoesNotContain(project.Measurements, m => m.Block.Group == Group.L1);
		// The series of the deleted measurements must also be gone from the RTA chart.
		Assert.DoesNotContain(project.RtaChart.Series, s => l1.Any(m => m.Series == s));
	}

	[Theory]
	// A header line and one line per measurement: spectra or reverberation times, the averages of
	// L1, L2 and B2, the selected result with its shifted reference.
	[InlineData(MainView.Measurements, false, 6)]
	[InlineData(MainView.Measurements, true, 4)]
	[InlineData(MainView.Calculations, false, 6)]
	[InlineData(MainView.Results, false, 3)]
	public void CopyTakesTheShownView(MainView view, bool isRt60, int lines)
	{
		var project = Imported();
		project.View = view;

		// TrimEnd drops the final line break, so the count is the header plus the data lines. For
		// Results, that is 1 + 2 = 3.
		var text = project.Copy(isRt60).TrimEnd().Split('\n');

		Assert.Equal(lines, text.Length);
		Assert.StartsWith(Resources.Text_Frequency, text[0]);
	}

	[Fact]
	public void EquipmentListsEachDeviceOnce()
	{
		// A new project returns null rather than an empty text. After import, each device is
		// listed once even though several measurements come from it.
		Assert.Null(New().GetEquipment());
		Assert.Equal(Resources.Text_Equipment1 + "A2A-10001-E0 (M2230: 5001), X3A-20001-E0 (M2340: 7002)", Imported().GetEquipment());
	}

	[Fact]
	public void ASavedProjectLoadsWithTheSameRatings()
	{
		var project = Imported();
		// The loaded project gets the same correction list as the saved one, so both see the same
		// corrections.
		var loaded = new MainViewModel { MicrophoneCorrectionList = MicCorrections };

		// Save rewinds its stream, so Load reads from the first byte.
		loaded.Load(new BinaryReader(Save(project)));

		Assert.Equal(BlocksOf(project), BlocksOf(loaded));
		Assert.Equal(project.RatingValuesString, loaded.RatingValuesString);
		// A freshly loaded project is expected not to count as changed.
		Assert.Equal((project.ReceivingRoomVolume, project.DateOfTest, false), (loaded.ReceivingRoomVolume, loaded.DateOfTest, loaded.HasChanged));
	}

	[Fact]
	public void AFileOfAnotherVersionIsRefused()
	{
		// The Replace relies on the serialised JSON starting with Version set to 1. The edited
		// text is encoded like a saved file so that Load reaches the version check.
		var json = new DataModel().Serialize().Replace("{\"Version\":1,", "{\"Version\":2,");

		var e = Assert.Throws<ArgumentException>(() => new MainViewModel().Load(new BinaryReader(Encode(json))));

		Assert.Equal(Resources.Error_OpenOldVersion, e.Message);
	}

	[Fact]
	public void MeasurementsOfAnotherProjectAreAddedAndChecked()
	{
		var project = New(part: StandardPart.Impact);

		// The eight measurements of a saved airborne project are checked against impact rules, so
		// both L1 blocks become NA, as in the impact case of UpdateSettings.
		var list = project.LoadMeasurements(new BinaryReader(Save(Imported())));

		Assert.Equal(8, list.Count);
		Assert.Equal("NA L2-1 L2-2 T2 B2 T2 T2 NA", BlocksOf(project));
	}

	[Theory]
	// Result lists before and after, "-" marking a result switched off.
	[InlineData(StandardFamily.Iso10140, StandardPart.Airborne, MeasurementMethod.ElementLoudspeaker, "R DnCommae", "R", TestArrangement.FullSizeTestOpening)]
	[InlineData(StandardFamily.Iso10140, StandardPart.Airborne, MeasurementMethod.ElementLoudspeaker, "R- DnCommae", "DnCommae", TestArrangement.ReducedSizeTechnicalElement)]
	[InlineData(StandardFamily.Iso10140, StandardPart.Impact, MeasurementMethod.ElementLoudspeaker, "Ln", "Ln DeltaL-", TestArrangement.FullSizeTestOpening)]
	[InlineData(StandardFamily.Iso16283, StandardPart.Facade, MeasurementMethod.ElementLoudspeaker, "DlsComma2m- DlsComma2mComman DlsComma2mCommanT RPrime45Degree", "D- RPrime45Degree", TestArrangement.FullSizeTestOpening)]
	[InlineData(StandardFamily.Iso16283, StandardPart.Facade, MeasurementMethod.GlobalLoudspeaker, "DlsComma2m DlsComma2mComman DlsComma2mCommanT RPrime45Degree-", "DlsComma2m DlsComma2mComman DlsComma2mCommanT", TestArrangement.FullSizeTestOpening)]
	public void OldProjectsAreMigratedOnLoad(StandardFamily family, StandardPart part, MeasurementMethod method, string before, string after, TestArrangement arrangement)
	{
		// The model holds one third-octave Ln measurement flagged IsMax. On load this should
		// become ImportLevel.Max, and under impact its group should become LnComma0.
		var dm = new DataModel
		{
			StandardFamily = family, StandardPart = part, SoundSource = SoundSource.TappingMachine, MeasurementMethod = MeasurementMethod.ElementLoudspeaker,
			Measurements = new List<DataMeasurement> { new() { Group = Group.Ln, IsMax = true, Is1ThirdOctave = true, Data = new double[21] } },
			Settings = new ProjectSettings
			{
				Mapping = Mapping.CreateDefault(), Positions = 2,
				ResultEnabledList = before.Split(' ').Select(x => new ResultEnabled(Enum.Parse<Group>(x.TrimEnd('-')), !x.EndsWith('-'))).ToList()
			}
		};
		var project = new MainViewModel { MicrophoneCorrectionList = MicCorrections };

		project.Load(new BinaryReader(Encode(dm.Serialize())));

		// In the Iso10140 airborne rows, R switched on loads R alone with the full-size
		// arrangement. R switched off loads DnCommae alone with the reduced-size arrangement.
		Assert.Equal(after, string.Join(" ", project.Settings.ResultEnabledList.Select(x => x.Group + (x.IsEnabled ? "" : "-"))));
		// The model always stores ElementLoudspeaker, so the GlobalLoudspeaker expected in the
		// last row must come from migrating the result list.
		Assert.Equal((arrangement, method), (project.TestArrangement, project.MeasurementMethod));
		Assert.Equal(ImportLevel.Max, project.Measurements.Single().Level);
		Assert.Equal(part == StandardPart.Impact ? Group.LnComma0 : Group.Ln, project.Measurements.Single().Block.Group);
	}

	[Theory]
	[InlineData(StandardFamily.Din4109, StandardPart.Impact, StandardPart.Airborne, Group.D)]
	[InlineData(StandardFamily.Iso10140, StandardPart.Impact, StandardPart.Impact, Group.LnComma0)]
	public void ASpecialImportTakesTheResultOfACompatibleProject(StandardFamily family, StandardPart part, StandardPart sourcePart, Group group)
	{
		var project = New(family, part);
		var source = Imported(family, sourcePart);
		var other = Imported(StandardFamily.Iso16283, StandardPart.Impact);

		// The result is taken from a compatible source project and added twice, yet only one
		// measurement is expected to remain.
		var result = project.SpecialImportGetResult(source);
		project.AddSpecialImportMeasurement(result.Data, "A2A-10001-E0");
		project.AddSpecialImportMeasurement(result.Data, "A2A-10001-E0");

		Assert.True(project.SpecialImportProjectIsCompatible(source));
		Assert.False(project.SpecialImportProjectIsCompatible(other));
		// The incompatibility text begins with the project's family and the source part, here for
		// a project whose own part may differ.
		Assert.StartsWith($"{Standards.FamilyToString(family)} {Standards.PartToString(sourcePart)}", project.SpecialImportProjectNotCompatibleError());
		var m = project.Measurements.Single();
		Assert.Equal((group, result.Data), (m.Block.Group, m.Data));
	}

	[Fact]
	public void SelectedMeasurementsKeepTheirColour()
	{
		var project = Imported();
		// The counting views record how many redraws each chart requests.
		var rta = CountingPlotView.Attach(project.RtaChart);
		var rt60 = CountingPlotView.Attach(project.Rt60Chart);
		var selected = project.Measurements[0];

		project.ChangeMeasurementsSelection(new List<Measurement> { selected });

		Assert.Equal(selected.Color, selected.Series.Color);
		// Unselected series keep their colour at alpha 50, and one selection change redraws each
		// chart exactly once.
		Assert.All(project.Measurements.Skip(1), m => Assert.Equal(OxyColor.FromAColor(50, m.Color), m.Series.Color));
		Assert.Equal((1, 1), (rta.Invalidations, rt60.Invalidations));
	}

	[Fact]
	public void AHighlightedMeasurementIsDrawnBlackInItsCalculation()
	{
		var project = Imported();
		var view = CountingPlotView.Attach(project.CalculationsChart);
		// Selecting the T2 calculation fills EnableDisableList with its member measurements.
		project.CalculationsSelection = project.Calculations.Single(c => c.Block.Group == Group.T2);
		var t2 = project.EnableDisableList.ToList();

		project.HighlightMeasurementInCalculation(t2[1]);

		// The pattern excludes lines tagged with a Calculation, leaving only the member
		// measurement lines, of which three are expected.
		var series = project.CalculationsChart.Series.OfType<LineSeries>().Where(s => s.Tag is Measurement and not Calculation).ToList();
		Assert.Equal(3, series.Count);
		Assert.Equal(OxyColors.Black, series.Single(s => s.Tag == t2[1]).Color);
		Assert.All(series.Where(s => s.Tag != t2[1]), s => Assert.Equal(50, s.Color.A));
		Assert.True(view.Invalidations > 0);
	}
}
