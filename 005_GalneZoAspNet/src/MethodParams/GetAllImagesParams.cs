/*
 * Reads a tooth number array and a patient id from JSON keys Param0 and Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetAllImagesParams
	{
		[JsonPropertyName("Param0")]
		public int[] ToothNumbers { get; set; }

		[JsonPropertyName("Param1")]
		public long PatientId { get; set; }
	}
}
