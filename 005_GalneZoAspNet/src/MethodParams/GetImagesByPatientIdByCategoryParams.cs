/*
 * Reads a patient id and an exam category from keys Param0 and Param1, in that order.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetImagesByPatientIdByCategoryParams
	{
		[JsonPropertyName("Param0")]
		public long PatientId { get; set; }

		[JsonPropertyName("Param1")]
		public string ExamCategory { get; set; }
	}
}
