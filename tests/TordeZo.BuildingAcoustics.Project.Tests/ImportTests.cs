/*
 * Checks how the Parser turns the sample reports into parsed measurements and how it refuses
 * faulty ones. Each report kind is read in third-octave resolution and again in octave resolution
 * after its header is relabelled. Other tests cover which rows the import level and an RT report
 * yield, which resource text a broken report raises, and how not-a-number fields and a decimal
 * comma are read. Every case goes through Samples.Parse, which reads a sample, applies an optional
 * text edit and runs a new Parser, so no state passes between tests.
 */
using TordeZo.BuildingAcoustics.Core;
using TordeZo.BuildingAcoustics.Core.Properties;
using Xunit;
using static TordeZo.BuildingAcoustics.Project.Tests.Samples;

namespace TordeZo.BuildingAcoustics.Project.Tests;

public class ImportTests
{
	/// <summary>
	/// Only the resolution label changes and the band values stay as they are, so one sample file
	/// serves both resolutions.
	/// </summary>
	private static string Octave(string text) => text.Replace("1/3 Octave", "1/1 Octave");

	[Theory]
	// Third-octave: 21 bands from 50 Hz. Octave: the value of band i at slot 3i+1, NaN beside it.
	[InlineData(Xl2Rta, false, 1, 0, 88.4)]
	[InlineData(Xl2Rta, true, 1, 1, 60.0)]
	[InlineData(Xl2Append, false, 2, 0, 60.4)]
	[InlineData(Xl2Append, true, 2, 1, 20.0)]
	[InlineData(Xl2Rt60, false, 1, 20, 0.50)]
	[InlineData(Xl2Rt60, true, 1, 4, 0.80)]
	[InlineData(Xl3Spectrum, false, 1, 0, 30.0)]
	[InlineData(Xl3Spectrum, true, 1, 1, 10.0)]
	[InlineData(Xl3Rt, false, 1, 0, 0.85)]
	[InlineData(Xl3Rt, true, 1, 4, 0.83)]
	[InlineData(Xl3Si, false, 2, 0, 87.9)]
	[InlineData(Xl3Si, true, 2, 0, 87.9)]
	public void EachReportKindIsImportedInBothResolutions(string file, bool octave, int count, int index, double value)
	{
		// With a null edit, Parse reads the sample unchanged.
		var list = Parse(file, edit: octave ? Octave : null);

		Assert.Equal(count, list.Count);
		Assert.All(list, pm => Assert.Equal(!octave, pm.Is1ThirdOctave));
		// The precision of 6 decimal places absorbs binary rounding of values such as 88.4. In the
		// Xl2Rt60 octave row, index 4 is band 1, since 3·1+1 = 4.
		Assert.Equal(value, list[0].Data[index], 6);
		// Xl3Si is left out because its octave row keeps 87.9 at index 0. For the others, slots 0
		// and 2 flank band 0 at slot 1, and slot 19 = 3·6+1 holds band 6.
		if( octave && file != Xl3Si )
			Assert.True(double.IsNaN(list[0].Data[0]) && double.IsNaN(list[0].Data[2]) && !double.IsNaN(list[0].Data[19]));
	}

	[Fact]
	public void OnlyTheAverageRowOfAnRtReportIsImportedWhateverItsComment()
	{
		// Only the comment word of the row changes, so the expected 0.85 is the same value the
		// unedited Xl3Rt gives at index 0.
		var list = Parse(Xl3Rt, edit: t => t.Replace("\tReceiving\t", "\tLavatory\t"));

		// Single also fails if the renamed row brings in a second measurement.
		Assert.Equal(0.85, list.Single().Data[0], 6);
	}

	[Fact]
	public void SoundInsulationPropertiesAreReadWhenTheChecksumMatches()
	{
		// The SI report's checksum and properties are read by PreParseXl3Si on its own, apart from
		// Parse.
		var p = Parser.PreParseXl3Si(new StringReader(Text(Xl3Si)));

		Assert.Equal((StandardFamily.Iso16283, StandardPart.Airborne, 2, Unit.Meters), (p.StandardFamily, p.StandardPart, p.SourcePositions, p.Unit));
		Assert.Equal((12.5, 48.2, 55.0), (p.AreaOfCommonPartition, p.ReceivingRoomVolume, p.SourceRoomVolume));
	}

	[Theory]
	[InlineData(Xl2Rta, "XL2 Sound", "XL1 Sound", "InvalidFirstLine")]
	[InlineData(Xl2Rt60, "\tMic Sensitivity:", "\tMic:", "Mic Sensitivity")]
	[InlineData(Xl3Spectrum, "1\tBackground", "", "NoData")]
	[InlineData(Xl2Append, "1\t1\tL2-1", "", "NoDataInAppendMode")]
	[InlineData(Xl3Si, "48.2", "48.3", "WrongChecksum")]
	public void FaultyReportsAreRefusedWithTheResourceText(string file, string from, string to, string error)
	{
		// Cutting at "from" drops that data row and the rows after it.
		string Edit(string text) => to == "" ? text[..text.IndexOf(from)] : text.Replace(from, to);
		// Named cases map to their own resource strings. Any other name is a missing field
		// formatted into Error_Parser_NotFound; renaming "Mic Sensitivity:" to "Mic:" gives that
		// text with "Mic Sensitivity".
		var expected = error switch
		{
			"InvalidFirstLine" => Resources.Error_Parser_InvalidFirstLine,
			"NoData" => Resources.Error_Parser_NoData,
			"NoDataInAppendMode" => Resources.Error_Parser_NoDataInAppendMode,
			"WrongChecksum" => Resources.Error_WrongChecksum,
			_ => string.Format(Resources.Error_Parser_NotFound, error)
		};

		// Any exception type is accepted because only its message is compared.
		var e = Assert.ThrowsAny<Exception>(() =>
		{
			// The checksum error comes from PreParseXl3Si, so the SI case calls it directly.
			if( file == Xl3Si )
				Parser.PreParseXl3Si(new StringReader(Edit(Text(file))));
			else
				Parse(file, edit: Edit);
		});
		Assert.Equal(expected, e.Message);
	}

	[Theory]
	// Eq takes the Leq row only; Max takes Leq and Lmax for a block that is neither L2 nor B2.
	[InlineData(ImportLevel.Eq, new[] { ImportLevel.Eq })]
	[InlineData(ImportLevel.Max, new[] { ImportLevel.Eq, ImportLevel.Max })]
	public void TheImportLevelPicksTheRows(ImportLevel level, ImportLevel[] levels)
	{
		// The sequence of levels, in parse order, must equal the expected array.
		Assert.Equal(levels, Parse(Xl2Rta, level).Select(pm => pm.Level));
	}

	[Theory]
	[InlineData("-.-", false)]
	[InlineData("-,-", true)]
	[InlineData("", false)]
	public void NotANumberFormsAndTheDecimalCommaAreRead(string nan, bool comma)
	{
		// The 50 Hz band is blanked out; a comma in the sensitivity makes the comma the decimal sign.
		string Edit(string text)
		{
			// Splitting on '\n' may leave a '\r' on the row, but the row is replaced in the full
			// text as found, so line endings are kept.
			var row = text.Split('\n').First(l => l.StartsWith("LZeq"));
			// The tabs around 88.4 make only the whole field match, never a longer number that
			// contains it.
			var newRow = row.Replace("\t88.4\t", "\t" + nan + "\t");
			// With the comma flag, every '.' in the row becomes ',', so the next band reaches the
			// parser as 90,1. That is why "-,-" is the form paired with the comma.
			return text.Replace(row, comma ? newRow.Replace('.', ',') : newRow).Replace("42.0 mV/Pa", comma ? "42,0 mV/Pa" : "42.0 mV/Pa");
		}

		var data = Parse(Xl2Rta, edit: Edit).Single().Data;

		Assert.True(double.IsNaN(data[0]));
		// The second band still reads 90.1, so a blank first field does not shift the bands after
		// it.
		Assert.Equal(90.1, data[1], 6);
	}
}
