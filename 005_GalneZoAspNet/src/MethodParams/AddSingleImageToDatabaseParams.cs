/*
 * Binds the thirty-one positional arguments for adding one exam image, JSON keys Param0 to
 * Param30, to named properties. They cover storage identity, the exam and patient links,
 * acquisition details, dimensions and hash, and optional display state. The keys are positional,
 * so adding or reordering a property means renumbering the keys and the JSON that produces them
 * together. Compared with the template-image parameters, flip and mirror are nullable and sit at
 * Param18 and Param19, and there is no template index.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddSingleImageToDatabaseParams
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
		public string Filter { get; set; }

		[JsonPropertyName("Param8")]
		public long? AcquisitionDate { get; set; }

		/// <summary>
		/// Tooth numbers arrive as a JSON array; an absent key leaves null rather than an empty
		/// array.
		/// </summary>
		[JsonPropertyName("Param9")]
		public int[] Toothnumbers { get; set; }

		[JsonPropertyName("Param10")]
		public string AcquisitionDeviceAttributes { get; set; }

		[JsonPropertyName("Param11")]
		public int ImageWidth { get; set; }

		[JsonPropertyName("Param12")]
		public int ImageHeight { get; set; }

		[JsonPropertyName("Param13")]
		public string ImageHash { get; set; }

		[JsonPropertyName("Param14")]
		public int ThumbnailWidth { get; set; }

		[JsonPropertyName("Param15")]
		public int ThumbnailHeight { get; set; }

		[JsonPropertyName("Param16")]
		public bool IsGrayscale { get; set; }

		[JsonPropertyName("Param17")]
		public long PatientId { get; set; }

		/// <summary>
		/// The display settings from here on are nullable, so a JSON null or a missing key leaves
		/// them unset instead of false or zero.
		/// </summary>
		[JsonPropertyName("Param18")]
		public bool? IsFlipped { get; set; }

		[JsonPropertyName("Param19")]
		public bool? IsMirrored { get; set; }

		[JsonPropertyName("Param20")]
		public short? AdditionalRotation { get; set; }

		[JsonPropertyName("Param21")]
		public bool? IsInverted { get; set; }

		[JsonPropertyName("Param22")]
		public double? Gamma { get; set; }

		[JsonPropertyName("Param23")]
		public int? Contrast { get; set; }

		[JsonPropertyName("Param24")]
		public string Annotations { get; set; }

		[JsonPropertyName("Param25")]
		public string Measurements { get; set; }

		[JsonPropertyName("Param26")]
		public string CalibrationLine { get; set; }

		[JsonPropertyName("Param27")]
		public double? CalibrationValue { get; set; }

		[JsonPropertyName("Param28")]
		public double? CalibratedPixelSize { get; set; }

		[JsonPropertyName("Param29")]
		public bool? IsHidden { get; set; }

		[JsonPropertyName("Param30")]
		public bool? IsDeleted { get; set; }
	}
}
