/*
 * Reads an exam image id and an AI provider string from keys Param0 and Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetExamImageAIAnalysisParams
	{
		[JsonPropertyName("Param0")]
		public long ExamImageId { get; set; }

		[JsonPropertyName("Param1")]
		public string AIProvider { get; set; }
	}
}
