/*
 * Reads a patient id, two include flags and a tooth number array from keys Param0 to Param3;
 * omitted flags bind as false.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetImagesForDashboardParams
	{
		[JsonPropertyName("Param0")]
		public long PatientId { get; set; }

		[JsonPropertyName("Param1")]
		public bool IncludeMouth { get; set; }

		[JsonPropertyName("Param2")]
		public bool IncludeTeeth { get; set; }

		[JsonPropertyName("Param3")]
		public int[] ToothNumbers { get; set; }
	}
}
