/*
 * Binds an exam image id, a name and a workup string from JSON keys Param0 to Param2.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddVolumeWorkupToDatabaseParams
	{
		[JsonPropertyName("Param0")]
		public long ExamImageId { get; set; }

		[JsonPropertyName("Param1")]
		public string Name { get; set; }

		[JsonPropertyName("Param2")]
		public string Workup { get; set; }
	}
}
