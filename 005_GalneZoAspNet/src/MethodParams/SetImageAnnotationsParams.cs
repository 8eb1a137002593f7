/*
 * Reads an image id, an annotations string and a patient id from keys Param0 to Param2.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetImageAnnotationsParams
	{
		[JsonPropertyName("Param0")]
		public long ImageId { get; set; }

		[JsonPropertyName("Param1")]
		public string Annotations { get; set; }

		[JsonPropertyName("Param2")]
		public long PatientId { get; set; }
	}
}
