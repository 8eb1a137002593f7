/*
 * Binds an image's display and calibration settings from keys Param0 to Param12, with the patient
 * id last at Param12. Flip, mirror, rotation, inversion, gamma and contrast are non-nullable here,
 * so an omitted key binds as false or 0 instead of leaving the value unset. Only the two
 * calibration numbers can be null.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetImageAdditionalDataParams
	{
		[JsonPropertyName("Param0")]
		public long ImageId { get; set; }

		[JsonPropertyName("Param1")]
		public bool IsFlipped { get; set; }

		[JsonPropertyName("Param2")]
		public bool IsMirrored { get; set; }

		[JsonPropertyName("Param3")]
		public short AdditionalRotation { get; set; }

		[JsonPropertyName("Param4")]
		public bool IsInverted { get; set; }

		[JsonPropertyName("Param5")]
		public double Gamma { get; set; }

		[JsonPropertyName("Param6")]
		public int Contrast { get; set; }

		[JsonPropertyName("Param7")]
		public string Annotations { get; set; }

		[JsonPropertyName("Param8")]
		public string Measurements { get; set; }

		[JsonPropertyName("Param9")]
		public string CalibrationLine { get; set; }

		[JsonPropertyName("Param10")]
		public double? CalibrationValue { get; set; }

		[JsonPropertyName("Param11")]
		public double? CalibratedPixelSize { get; set; }

		[JsonPropertyName("Param12")]
		public long PatientId { get; set; }
	}
}
