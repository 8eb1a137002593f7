/*
 * Reads an exam id, the new name and a patient id from keys Param0 to Param2.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetExamNameParams
	{
		[JsonPropertyName("Param0")]
		public long ExamId { get; set; }

		[JsonPropertyName("Param1")]
		public string Name { get; set; }

		[JsonPropertyName("Param2")]
		public long PatientId { get; set; }
	}
}
