/*
 * Binds Param0 to Param2 to an image id, a provider string and an analysis id string for an AI
 * analysis record.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddExamImageAIAnalysisParams
	{
		[JsonPropertyName("Param0")]
		public long ImageId { get; set; }

		[JsonPropertyName("Param1")]
		public string Provider { get; set; }

		[JsonPropertyName("Param2")]
		public string AnalysisId { get; set; }
	}
}
