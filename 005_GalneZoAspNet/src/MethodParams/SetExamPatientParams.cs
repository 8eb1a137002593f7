/*
 * Reads an exam id, the associated exam ids and a nested PatientPageData object, which is
 * deserialized from the Param2 JSON object.
 */
using System.Text.Json.Serialization;
using GalneZo.Common.Models;

namespace GalneZo.AspNet.MethodParams
{
	public class SetExamPatientParams
	{
		[JsonPropertyName("Param0")]
		public long ExamId { get; set; }

		[JsonPropertyName("Param1")]
		public long[] AssociatedExamIds { get; set; }

		[JsonPropertyName("Param2")]
		public PatientPageData PatientData { get; set; }
	}
}
