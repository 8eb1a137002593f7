/*
 * Binds the thirty-two positional arguments for adding an image into an exam template slot, JSON
 * keys Param0 to Param31. It mirrors the single-image parameters but differs in key order. Mirror
 * and flip are plain bools at Param7 and Param8, so a missing key gives false. TemplateIndex at
 * Param18 shifts every later key by one compared with that class.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddTemplateImageToDatabaseParams
	{
		[JsonPropertyName("Param0")]
		public string ImageGuid { get; set; }

		[JsonPropertyName("Param1")]
		public string ImageContentType { get; set; }

		[JsonPropertyName("Param2")]
		public string ThumbContentType { get; set; }

		[JsonPropertyName("Param3")]
		public long ExamId { get; set; }

		[JsonPropertyName("Param4")]
		public string Category { get; set; }

		[JsonPropertyName("Param5")]
		public string Device { get; set; }

		[JsonPropertyName("Param6")]
		public string Rotation { get; set; }

		[JsonPropertyName("Param7")]
		public bool IsMirrored { get; set; }

		[JsonPropertyName("Param8")]
		public bool IsFlipped { get; set; }

		[JsonPropertyName("Param9")]
		public string Filter { get; set; }

		[JsonPropertyName("Param10")]
		public long? AcquisitionDate { get; set; }

		/// <summary>
		/// An absent array key leaves null, not an empty array.
		/// </summary>
		[JsonPropertyName("Param11")]
		public int[] Toothnumbers { get; set; }

		[JsonPropertyName("Param12")]
		public string AcquisitionDeviceAttributes { get; set; }

		[JsonPropertyName("Param13")]
		public int ImageWidth { get; set; }

		[JsonPropertyName("Param14")]
		public int ImageHeight { get; set; }

		[JsonPropertyName("Param15")]
		public string ImageHash { get; set; }

		[JsonPropertyName("Param16")]
		public int ThumbnailWidth { get; set; }

		[JsonPropertyName("Param17")]
		public int ThumbnailHeight { get; set; }

		/// <summary>
		/// This is a non-nullable int, so an absent key binds as 0, which cannot be told apart here
		/// from an explicit first index.
		/// </summary>
		[JsonPropertyName("Param18")]
		public int TemplateIndex { get; set; }

		[JsonPropertyName("Param19")]
		public bool IsGrayscale { get; set; }

		[JsonPropertyName("Param20")]
		public long PatientId { get; set; }

		/// <summary>
		/// From here on the display and calibration values are nullable; JSON null or an omitted
		/// key leaves null.
		/// </summary>
		[JsonPropertyName("Param21")]
		public short? AdditionalRotation { get; set; }

		[JsonPropertyName("Param22")]
		public bool? IsInverted { get; set; }

		[JsonPropertyName("Param23")]
		public double? Gamma { get; set; }

		[JsonPropertyName("Param24")]
		public int? Contrast { get; set; }

		[JsonPropertyName("Param25")]
		public string Annotations { get; set; }

		[JsonPropertyName("Param26")]
		public string Measurements { get; set; }

		[JsonPropertyName("Param27")]
		public string CalibrationLine { get; set; }

		[JsonPropertyName("Param28")]
		public double? CalibrationValue { get; set; }

		[JsonPropertyName("Param29")]
		public double? CalibratedPixelSize { get; set; }

		[JsonPropertyName("Param30")]
		public bool? IsHidden { get; set; }

		[JsonPropertyName("Param31")]
		public bool? IsDeleted { get; set; }
	}
}
