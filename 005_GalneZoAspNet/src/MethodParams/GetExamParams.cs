/*
 * Reads an exam id, a category and a patient id from JSON keys Param0 to Param2; missing ids bind
 * as 0.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetExamParams
	{
		[JsonPropertyName("Param0")]
		public long ExamId { get; set; }

		[JsonPropertyName("Param1")]
		public string Category { get; set; }

		[JsonPropertyName("Param2")]
		public long PatientId { get; set; }
	}
}
