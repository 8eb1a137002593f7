/*
 * Reads image and thumbnail content type strings plus a patient id from JSON keys Param0 to
 * Param2.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetFileUploadParametersParams
	{
		[JsonPropertyName("Param0")]
		public string ImageContentType { get; set; }

		[JsonPropertyName("Param1")]
		public string ThumbContentType { get; set; }

		[JsonPropertyName("Param2")]
		public long PatientId { get; set; }
	}
}
