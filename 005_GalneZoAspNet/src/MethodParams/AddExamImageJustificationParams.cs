/*
 * Binds an exam image id and justification text from JSON keys Param0 and Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddExamImageJustificationParams
	{
		[JsonPropertyName("Param0")]
		public long ExamImageId { get; set; }

		[JsonPropertyName("Param1")]
		public string Justification { get; set; }
	}
}
