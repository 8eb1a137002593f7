/*
 * Binds the eight positional arguments for creating an exam, JSON keys Param0 to Param7, to named
 * properties.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddExamToDatabaseParams
	{
		[JsonPropertyName("Param0")]
		public long ProviderId { get; set; }

		[JsonPropertyName("Param1")]
		public string Category { get; set; }

		[JsonPropertyName("Param2")]
		public string ProcedureCode { get; set; }

		[JsonPropertyName("Param3")]
		public long? CustomTemplateId { get; set; }

		[JsonPropertyName("Param4")]
		public string Template { get; set; }

		[JsonPropertyName("Param5")]
		public string ExamName { get; set; }

		/// <summary>
		/// The date is a nullable long rather than a DateTime, so JSON null or a missing key gives
		/// null, while the non-nullable PatientId below would bind as 0 if missing.
		/// </summary>
		[JsonPropertyName("Param6")]
		public long? ExamDate { get; set; }

		[JsonPropertyName("Param7")]
		public long PatientId { get; set; }
	}
}
