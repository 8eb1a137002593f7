/*
 * Binds a favorite procedure's name, procedure code and optional custom template id from keys
 * Param0 to Param2.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddFavoriteProcedureToDatabaseParams
	{
		[JsonPropertyName("Param0")]
		public string Name { get; set; }

		[JsonPropertyName("Param1")]
		public string ProcedureCode { get; set; }

		[JsonPropertyName("Param2")]
		public long? CustomTemplateId { get; set; }
	}
}
