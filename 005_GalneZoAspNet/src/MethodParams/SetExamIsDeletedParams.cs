/*
 * Reads an exam id, a deleted flag and a patient id from keys Param0 to Param2.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetExamIsDeletedParams
	{
		[JsonPropertyName("Param0")]
		public long ExamId { get; set; }

		[JsonPropertyName("Param1")]
		public bool IsDeleted { get; set; }

		[JsonPropertyName("Param2")]
		public long PatientId { get; set; }
	}
}
