/*
 * Binds an exam image id, grade text and a comment from JSON keys Param0 through Param2.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddExamImageGradeParams
	{
		[JsonPropertyName("Param0")]
		public long ExamImageId { get; set; }

		[JsonPropertyName("Param1")]
		public string Grade { get; set; }

		[JsonPropertyName("Param2")]
		public string Comment { get; set; }
	}
}
