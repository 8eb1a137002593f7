/*
 * Reads a category and a patient id from JSON keys Param0 and Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetFirstExamParams
	{
		[JsonPropertyName("Param0")]
		public string Category { get; set; }

		[JsonPropertyName("Param1")]
		public long PatientId { get; set; }
	}
}
