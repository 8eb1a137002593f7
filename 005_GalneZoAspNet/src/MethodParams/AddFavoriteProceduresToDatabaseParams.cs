/*
 * Carries names, procedure codes and nullable custom template ids as three separate arrays under
 * keys Param0 to Param2; nothing here checks that their lengths match.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddFavoriteProceduresToDatabaseParams
	{
		[JsonPropertyName("Param0")]
		public string[] Names { get; set; }

		[JsonPropertyName("Param1")]
		public string[] ProcedureCodes { get; set; }

		[JsonPropertyName("Param2")]
		public long?[] CustomTemplateIds { get; set; }
	}
}
