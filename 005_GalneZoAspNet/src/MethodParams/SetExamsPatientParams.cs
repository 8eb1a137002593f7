/*
 * Reads an array of exam ids and one patient id from keys Param0 and Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetExamsPatientParams
	{
		[JsonPropertyName("Param0")]
		public long[] ExamIds { get; set; }

		[JsonPropertyName("Param1")]
		public long PatientId { get; set; }
	}
}
