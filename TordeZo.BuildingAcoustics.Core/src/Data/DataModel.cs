/*
 * Holds one test project and turns it to and from JSON text. Serialize stamps the current format
 * number into Version before writing, and Deserialize refuses any text that does not begin with
 * that number. Deserialize then rewrites the per-result on/off list in Settings and some
 * measurement groups, so projects stored under earlier rules match what the current standards
 * allow. Each repair is keyed on the standard family, standard part, sound source, test
 * arrangement or measurement method. Several repairs change those keys as well, so a repaired
 * project no longer meets the condition that triggered its repair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core.Data
{
    public class DataModel
    {
        // NOTE: when changing the data model:
        // - increment the version number below

        private const int CurrentVersion = 1;

        /// <summary>
        /// Serialize overwrites this on each save, so any value a caller sets is not kept.
        /// </summary>
        public int Version { get; set; }

        public StandardFamily StandardFamily { get; set; }

        public StandardPart StandardPart { get; set; }

        public SoundSource SoundSource { get; set; }

        public TestArrangement TestArrangement { get; set; }

        public MeasurementMethod MeasurementMethod { get; set; }

        public string Client { get; set; }
        public string Object { get; set; }
        public string Description { get; set; }
        public DateTime DateOfTest { get; set; }

        public double SourceRoomVolume { get; set; }
        public double ReceivingRoomVolume { get; set; }
        public double AreaOfCommonPartition { get; set; }

        /// <summary>
        /// In degrees; impact: should always be 45
        /// </summary>
        public int AngleOfIncidence { get; set; }

        public string Appendix { get; set; }

        public List<DataMeasurement> Measurements { get; set; }

        /// <summary>
        /// Deserialize reads Settings.ResultEnabledList without a null check, so stored projects
        /// are expected to carry settings.
        /// </summary>
        public ProjectSettings Settings { get; set; }

        public DateTime? Date { get; set; }

        public string NumberOfTest { get; set; }

        /// <summary>
        /// Newtonsoft.Json writes a byte array as a base64 string.
        /// </summary>
        public byte[] Image { get; set; }

        public string Serialize()
        {
            Version = CurrentVersion;
            return JsonConvert.SerializeObject(this);
        }

        public static DataModel Deserialize(string s)
        {
            // The check is a plain prefix match on the raw text. With CurrentVersion 1 the text
            // must begin exactly with {"Version":1, so another number, leading whitespace or a
            // different first member is rejected before any parsing.
            if (!s.StartsWith($"{{\"Version\":{CurrentVersion},", StringComparison.InvariantCulture))
            {
                throw new ArgumentException(Resources.Error_OpenOldVersion);
            }

            var o = JsonConvert.DeserializeObject<DataModel>(s);

            // Wrong ResultEnabled values should be removed
            if(o.StandardFamily == StandardFamily.Iso10140)
            {
                // For full-size airborne tests exactly one of DnCommae and R should stay. If
                // DnCommae is on and R is off, the test is reclassified as a reduced-size
                // technical element and R is dropped; in every other case DnCommae is dropped.
                if(o.StandardPart == StandardPart.Airborne && o.TestArrangement == TestArrangement.FullSizeTestOpening)
                { 
                    if (o.Settings.ResultEnabledList.Any(x => x.Group == Group.DnCommae))
                    { 
                        if(o.Settings.ResultEnabledList.First(x => x.Group == Group.DnCommae).IsEnabled==true
                            && o.Settings.ResultEnabledList.First(x => x.Group == Group.R).IsEnabled==false)
                        {
                            o.TestArrangement = TestArrangement.ReducedSizeTechnicalElement;

                            o.Settings.ResultEnabledList.Remove(o.Settings.ResultEnabledList.First(x => x.Group == Group.R));
                        }
                        else
                        {
                            o.Settings.ResultEnabledList.Remove(o.Settings.ResultEnabledList.First(x => x.Group == Group.DnCommae));
                        }
                    }
                }

                if(o.StandardPart == StandardPart.Impact && o.SoundSource == SoundSource.TappingMachine)
                {
                    // The added DeltaL entry starts disabled, so loading does not switch on a
                    // result the user never chose.
                    if(o.Settings.ResultEnabledList.All(x => x.Group != Group.DeltaL))
                    {
                        o.Settings.ResultEnabledList.Add(new ResultEnabled(Group.DeltaL, false));
                    }

                    // Only the first measurement in the Ln group is moved to LnComma0.
                    var ln = o.Measurements.FirstOrDefault(m => m.Group == Group.Ln);

                    if (ln != null)
                    {
                        ln.Group = Group.LnComma0;
                    }
                }
            }

            // The following if statement is the whole body of this condition, so LPrimeiCommaFmax
            // is added only for ISO 16283 rubber-ball impact tests that lack it.
            if(o.StandardFamily == StandardFamily.Iso16283 && o.StandardPart == StandardPart.Impact
                && o.SoundSource == SoundSource.RubberBall)

                if (o.Settings.ResultEnabledList.All(x => x.Group != Group.LPrimeiCommaFmax))
                {
                    o.Settings.ResultEnabledList.Add(new ResultEnabled(Group.LPrimeiCommaFmax, false));
                }

            if (Standards.SupportsMeasurementMethod(o.StandardFamily, o.StandardPart)
                && o.MeasurementMethod == MeasurementMethod.ElementLoudspeaker)
            {
                // A DlsComma2m entry marks the older loudspeaker layout. Both branches below
                // either remove it or change the method, so these steps run at most once per
                // project.
                if (o.Settings.ResultEnabledList.Any(x => x.Group == Group.DlsComma2m))
                {
                    // RPrime45Degree being on means element data, whose D results take over the
                    // flags of the Dls results. Off means global loudspeaker data.
                    if (o.Settings.ResultEnabledList.First(x => x.Group == Group.RPrime45Degree).IsEnabled == true)
                    {
                        // Old data DAMP has D 45 enabled --> migrate now
                        o.Settings.ResultEnabledList.Insert(0, new ResultEnabled(
                            Group.D,
                            o.Settings.ResultEnabledList.First(x => x.Group == Group.DlsComma2m).IsEnabled));
                        
                        // For SIA 181 2020 a second entry is inserted at index 1, directly after
                        // D, and takes the flag of DlsComma2mCommanT.
                        if (o.StandardFamily == StandardFamily.Sia181_2020)
                        {
                            o.Settings.ResultEnabledList.Insert(1, new ResultEnabled(
                                Group.D45DegreeCommanT,
                                o.Settings.ResultEnabledList.First(x => x.Group == Group.DlsComma2mCommanT).IsEnabled));
                        }
                        
                        // The Dls entries are removed only after the inserts have copied their
                        // flags; removing them first would make those First lookups throw.
                        o.Settings.ResultEnabledList.Remove(o.Settings.ResultEnabledList.First(x => x.Group == Group.DlsComma2m));
                        o.Settings.ResultEnabledList.Remove(o.Settings.ResultEnabledList.First(x => x.Group == Group.DlsComma2mComman));
                        o.Settings.ResultEnabledList.Remove(o.Settings.ResultEnabledList.First(x => x.Group == Group.DlsComma2mCommanT));
                    }
                    else
                    {
                        // Element is not enabled -> Loudspeaker now by default
                        // (most likely old loudspeaker data DAMP)
                        o.MeasurementMethod = MeasurementMethod.GlobalLoudspeaker;
                        
                        // Remove RPrime45 - not allowed for Global Loudspeaker
                        // except DIN4109 where D itself is calculated based on DLs
                        if (o.StandardFamily != StandardFamily.Din4109)
                        {
                            o.Settings.ResultEnabledList.Remove(o.Settings.ResultEnabledList.First(x => x.Group == Group.RPrime45Degree));                            
                        }
                    }
                }
            }

            // The migrations exist only in the returned object; the stored text stays unchanged
            // until Serialize is called again.
            return o;
        }
    }
}
