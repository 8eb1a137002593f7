/*
 * Reads an exam image id and an integer filter level from JSON keys Param0 and Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddExamImageCustomFilterLevelParams
	{
		[JsonPropertyName("Param0")]
		public long ExamImageId { get; set; }

		[JsonPropertyName("Param1")]
		public int FilterLevel { get; set; }
	}
}
