/*
 * Reads an exam image id, a grade and a comment from keys Param0 to Param2, in the same order as
 * the add variant.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetExamImageGradeParams
	{
		[JsonPropertyName("Param0")]
		public long ExamImageId { get; set; }

		[JsonPropertyName("Param1")]
		public string Grade { get; set; }

		[JsonPropertyName("Param2")]
		public string Comment { get; set; }
	}
}
