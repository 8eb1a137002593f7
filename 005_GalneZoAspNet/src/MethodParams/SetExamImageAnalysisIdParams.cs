/*
 * Reads an exam image id, an AI provider and an analysis id string from JSON keys Param0 to
 * Param2.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetExamImageAnalysisIdParams
	{
		[JsonPropertyName("Param0")]
		public long ExamImageId { get; set; }

		[JsonPropertyName("Param1")]
		public string AIProvider { get; set; }

		[JsonPropertyName("Param2")]
		public string AnalysisId { get; set; }
	}
}
