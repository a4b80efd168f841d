/*
 * Tests settings and the small editable models around them. It checks copying project settings
 * into and out of the application settings per standard, text round trips of settings and lists,
 * and cancelled edits of a microphone correction and a device. It also covers the per-property
 * error container, the labels of every enum value, and names of standards and results. Each test
 * builds its own objects, so no state is shared between tests.
 */
using TordeZo.BuildingAcoustics.Core;
using TordeZo.BuildingAcoustics.Core.Data;
using TordeZo.BuildingAcoustics.Core.Properties;
using TordeZo.BuildingAcoustics.Core.ViewModel;
using Xunit;

namespace TordeZo.BuildingAcoustics.Project.Tests;

public class SettingsTests
{
	[Theory]
	// A project's positions, result list and devices go back to the slots of its standard only;
	// facade shares the airborne positions, DIN 4109 impact the airborne devices.
	[InlineData(StandardFamily.Iso16283, StandardPart.Airborne, SoundSource.TappingMachine, MeasurementMethod.ElementLoudspeaker, StandardPart.Impact, 4, 0)]
	[InlineData(StandardFamily.Iso16283, StandardPart.Impact, SoundSource.RubberBall, MeasurementMethod.ElementLoudspeaker, StandardPart.Airborne, 2, 0)]
	[InlineData(StandardFamily.Din4109, StandardPart.Impact, SoundSource.TappingMachine, MeasurementMethod.ElementLoudspeaker, StandardPart.Airborne, 2, 1)]
	[InlineData(StandardFamily.Iso16283, StandardPart.Facade, SoundSource.TappingMachine, MeasurementMethod.GlobalLoudspeaker, StandardPart.Airborne, 7, 1)]
	[InlineData(StandardFamily.Sia181_2020, StandardPart.Facade, SoundSource.TappingMachine, MeasurementMethod.ElementLoudspeaker, StandardPart.Airborne, 7, 1)]
	[InlineData(StandardFamily.Astm, StandardPart.Impact, SoundSource.TappingMachine, MeasurementMethod.ElementLoudspeaker, StandardPart.Impact, 7, 1)]
	[InlineData(StandardFamily.Iso10140, StandardPart.Impact, SoundSource.RubberBall, MeasurementMethod.ElementLoudspeaker, StandardPart.Airborne, 2, 0)]
	public void ProjectSettingsGoBackToTheSlotsOfTheirStandard(StandardFamily family, StandardPart part, SoundSource source, MeasurementMethod method, StandardPart otherPart, int otherPositions, int otherDevices)
	{
		var app = new ApplicationSettings { Mapping = Mapping.CreateDefault() };
		var project = app.CopyTo(family, part, source, TestArrangement.FullSizeTestOpening, method);
		// Every setting moves away from its default so the copy read back can be told apart from a
		// default slot.
		project.Positions = 7;
		project.ResultEnabledList[0].IsEnabled = false;
		project.RemoteDevices = new List<RemoteDevice> { new() { DeviceSN = "A2A-10001-E0", Room = Room.Source } };
		project.Mapping.List[0].Nickname = "S";

		// CopyFrom stores the project settings in the slots of the given standard, and CopyTo
		// reads them back.
		app.CopyFrom(project, family, part, source, TestArrangement.FullSizeTestOpening, method);
		var back = app.CopyTo(family, part, source, TestArrangement.FullSizeTestOpening, method);
		// In the Iso16283 airborne row, the other standard is Iso16283 impact, which still gives 4
		// positions and no devices.
		var other = app.CopyTo(StandardFamily.Iso16283, otherPart, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker);

		Assert.Equal((7, false, 1, "S"), (back.Positions, back.ResultEnabledList[0].IsEnabled, back.RemoteDevices.Count, back.Mapping.List[0].Nickname));
		// A slot without a device list counts as zero devices.
		Assert.Equal((otherPositions, true, otherDevices), (other.Positions, other.ResultEnabledList[0].IsEnabled, other.RemoteDevices?.Count ?? 0));
	}

	[Fact]
	public void SettingsAndListsRoundTripAsText()
	{
		// A non-default position count and a byte array must both survive the text form.
		var app = new ApplicationSettings { Mapping = Mapping.CreateDefault(), ImpactPositions = 3, Logo = new byte[] { 1, 2 } };
		// Copying once back in fills the Iso16283 airborne slot before the text is written.
		app.CopyFrom(app.CopyTo(StandardFamily.Iso16283, StandardPart.Airborne, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker),
			StandardFamily.Iso16283, StandardPart.Airborne, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.ElementLoudspeaker);
		var project = app.CopyTo(StandardFamily.Din4109, StandardPart.Facade, SoundSource.TappingMachine, TestArrangement.FullSizeTestOpening, MeasurementMethod.GlobalLoudspeaker);
		var corrections = new List<DataMicrophoneCorrection> { new() { Type = "M2230", SerialNumber = "5001", Values = new[] { 0.5, -0.25 } } };
		var devices = new List<DataSlmDeviceDefinition> { new() { DeviceSN = "A2A-10001-E0", Password = "p", IpAddress = "10.0.0.2" } };

		// Serialising, parsing and serialising again must give the same string, so any field lost
		// in parsing shows up as a difference.
		Assert.Equal(app.ToString(), ApplicationSettings.FromString(app.ToString()).ToString());
		Assert.Equal(project.ToString(), ProjectSettings.FromString(project.ToString()).ToString());
		// Each list serialiser is checked through one value: the correction values and the
		// device's IP field.
		Assert.Equal(corrections[0].Values, DataMicrophoneCorrectionList.Deserialize(DataMicrophoneCorrectionList.Serialize(corrections)).Single().Values);
		Assert.Equal("10.0.0.2", DataSlmDeviceDefinitionList.Deserialize(DataSlmDeviceDefinitionList.Serialize(devices)).Single().IpAddress);
	}

	[Fact]
	public void CancelledEditsAreUndone()
	{
		var correction = new MicrophoneCorrection(new DataMicrophoneCorrection { Type = "M2230", SerialNumber = "5001", Values = new double[21] });
		var device = new SlmDeviceDefinition { DeviceSN = "A2A-10001-E0", IpAddress = "10.0.0.2" };

		correction.BeginEdit();
		correction.Type = "M4261";
		// The indexer edits band 3, which the cancel must reset to 0.
		correction[3] = 1.5;
		correction.CancelEdit();
		device.BeginEdit();
		device.IpAddress = "10.0.0.3";
		device.CancelEdit();
		// The second device edit is ended before CancelEdit, so the later cancel must keep the new
		// password.
		device.BeginEdit();
		device.Password = "p";
		device.EndEdit();
		device.CancelEdit();

		// MicInfo joins type and serial number, so the cancelled type shows as M2230 again.
		Assert.Equal(("M2230: 5001", 0.0), (correction.MicInfo, correction.ToDataMicrophoneCorrection.Values[3]));
		Assert.Equal(("10.0.0.2", "p"), (device.IpAddress, device.ToDataSlmDeviceDefinition.Password));
	}

	[Fact]
	public void ErrorsAreKeptPerPropertyUntilCleared()
	{
		var raised = new List<string>();
		// The callback receives each property name whose errors change, and the list records them
		// in order.
		var errors = new ErrorsContainer<string>(raised.Add);

		// The property is given as an expression, and its name Count is what gets raised and
		// stored.
		errors.SetErrors(() => raised.Count, new[] { "too many" });
		// A null name stands for the whole object and is stored and raised under the empty string.
		errors.SetErrors(null, new[] { "whole object" });
		var hadErrors = errors.HasErrors;
		// Clearing raises Count again, while setting an empty list for Other raises nothing, which
		// gives the recorded sequence Count, empty, Count.
		errors.ClearErrors("Count");
		errors.SetErrors("Other", Array.Empty<string>());

		Assert.True(hadErrors);
		Assert.Equal(new[] { "Count", "", "Count" }, raised);
		// A cleared property yields an empty sequence, not null.
		Assert.Empty(errors.GetErrors("Count"));
		Assert.Equal(new[] { "whole object" }, errors.GetErrors(""));
	}

	[Fact]
	public void EveryAcceptedChoiceHasALabel()
	{
		var labels = new List<string>();
		foreach( var family in Enum.GetValues<StandardFamily>() )
		{
			labels.Add(Standards.FamilyToString(family));
			foreach( var part in Enum.GetValues<StandardPart>() )
			{
				// Iso10140 facade has no standard name and is expected to throw, which is checked
				// separately below.
				if( family != StandardFamily.Iso10140 || part != StandardPart.Facade )
					labels.Add(Standards.GetStandard(family, part, true));
				labels.Add(Standards.GetRatingStandard(family, part));
				// Report titles are still gathered for every family, part and sound source,
				// including Iso10140 facade.
				labels.AddRange(Enum.GetValues<SoundSource>().Select(s => Standards.ReportTitleFormat(family, part, s)));
			}
		}
		labels.AddRange(Enum.GetValues<StandardPart>().Select(Standards.PartToString));
		labels.AddRange(Enum.GetValues<MeasurementMethod>().Select(MeasurementMethods.GetDescription));
		labels.AddRange(Enum.GetValues<AstmMethod>().Select(AstmMethods.GetDescription));
		labels.AddRange(Enum.GetValues<SoundSource>().Select(SoundSources.GetDescription));
		labels.AddRange(Enum.GetValues<TestArrangement>().Select(TestArrangements.GetDescription));
		labels.AddRange(Enum.GetValues<Room>().Select(Rooms.RoomToString));
		labels.AddRange(Enum.GetValues<InputRange>().Select(InputRanges.InputRangeToString));
		labels.AddRange(Enum.GetValues<Unit>().Select(Units.GetAbbreviation));

		Assert.All(labels, label => Assert.False(string.IsNullOrWhiteSpace(label)));
		Assert.Throws<ArgumentOutOfRangeException>(() => Standards.GetStandard(StandardFamily.Iso10140, StandardPart.Facade, false));
		// A Room value outside the labelled ones is expected to be refused rather than given a
		// blank label.
		Assert.Throws<ArgumentOutOfRangeException>(() => Rooms.RoomToString((Room)9));
	}

	[Theory]
	[InlineData(StandardFamily.Iso16283, StandardPart.Impact, "ISO 16283-2", "ISO 717-2")]
	[InlineData(StandardFamily.Gbt19889, StandardPart.Facade, "GB/T 19889:2005.5", "GB/T 50121")]
	[InlineData(StandardFamily.Astm, StandardPart.Facade, "ASTM-E966", "ASTM E1332")]
	[InlineData(StandardFamily.Iso10140, StandardPart.Airborne, "ISO 10140-2", "ISO 717-1")]
	[InlineData(StandardFamily.DocE, StandardPart.Airborne, "Approved Document E (2003)", "ISO 717-1")]
	public void StandardsAreNamedWithTheirPartNumbers(StandardFamily family, StandardPart part, string standard, string rating)
	{
		Assert.Equal((standard, rating), (Standards.GetStandard(family, part, false), Standards.GetRatingStandard(family, part)));
	}

	[Theory]
	[InlineData(Group.DlsComma2mCommanT, MeasurementMethod.GlobalRoadTraffic, "D_{tr,2m,nT}")]
	[InlineData(Group.RPrime45Degree, MeasurementMethod.ElementAircraftTraffic, "R'_{45°}")]
	[InlineData(Group.RPrime, MeasurementMethod.ElementLoudspeaker, "R'")]
	public void ResultNamesTakeTheMeasurementMethod(Group group, MeasurementMethod method, string name)
	{
		var result = new ResultEnabled(group, true);
		// Applying the method changes the subscripted name: road traffic adds tr, while the
		// loudspeaker method leaves R' plain.
		result.ApplyMeasurementMethod(method);

		Assert.Equal(name, result.ResultNameWithSubscript);
	}
}
