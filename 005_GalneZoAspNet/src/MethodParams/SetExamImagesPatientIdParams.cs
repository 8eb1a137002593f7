/*
 * Carries image, patient and exam ids as three separate arrays under Param0 to Param2; their
 * lengths are not checked here.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetExamImagesPatientIdParams
	{
		[JsonPropertyName("Param0")]
		public long[] ImageIds { get; set; }

		[JsonPropertyName("Param1")]
		public long[] PatientIds { get; set; }

		[JsonPropertyName("Param2")]
		public long[] ExamIds { get; set; }
	}
}
