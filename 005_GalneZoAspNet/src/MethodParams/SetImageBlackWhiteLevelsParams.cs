/*
 * Reads an image id, black and white levels as shorts and a patient id from Param0 to Param3;
 * values beyond short's range fail deserialization.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetImageBlackWhiteLevelsParams
	{
		[JsonPropertyName("Param0")]
		public long ImageId { get; set; }

		[JsonPropertyName("Param1")]
		public short BlackLevel { get; set; }

		[JsonPropertyName("Param2")]
		public short WhiteLevel { get; set; }

		[JsonPropertyName("Param3")]
		public long PatientId { get; set; }
	}
}
