/*
 * Unlike the add variant, the patient id comes first at Param0, followed by the exam image id and
 * the filter level.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetExamImageCustomFilterLevelParams
	{
		[JsonPropertyName("Param0")]
		public long PatientId { get; set; }

		[JsonPropertyName("Param1")]
		public long ExamImageId { get; set; }

		[JsonPropertyName("Param2")]
		public int FilterLevel { get; set; }
	}
}
