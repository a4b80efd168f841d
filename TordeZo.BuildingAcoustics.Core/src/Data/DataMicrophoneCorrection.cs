/*
 * Holds microphone correction records (type, serial number, values) and converts a whole list of
 * them to and from one JSON string with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TordeZo.BuildingAcoustics.Core.Data
{
	public class DataMicrophoneCorrection
	{
		#region Data

		/// <summary>
		/// The microphone type.
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// The SN.
		/// </summary>
		public string SerialNumber { get; set; }

		/// <summary>
		/// The correction values.
		/// </summary>
		public double[] Values { get; set; }

		#endregion

		#region Constructors

		public DataMicrophoneCorrection()
		{
		}

		#endregion
	}

	public static class DataMicrophoneCorrectionList
	{
		/// <summary>
		/// Produces a single JSON array holding every record in the list.
		/// </summary>
		public static string Serialize(List<DataMicrophoneCorrection> list)
		{
			return JsonConvert.SerializeObject(list);
		}

		/// <summary>
		/// Rebuilds a list from a JSON array such as the one Serialize writes.
		/// </summary>
		public static List<DataMicrophoneCorrection> Deserialize(string s)
		{
			return JsonConvert.DeserializeObject<List<DataMicrophoneCorrection>>(s);
		}
	}
}
