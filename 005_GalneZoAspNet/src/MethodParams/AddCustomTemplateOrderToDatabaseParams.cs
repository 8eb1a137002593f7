/*
 * Carries a template, an optional custom template id, a name and an integer order array, read from
 * JSON keys Param0 to Param3; an absent key leaves null.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddCustomTemplateOrderToDatabaseParams
	{
		[JsonPropertyName("Param0")]
		public string Template { get; set; }

		[JsonPropertyName("Param1")]
		public long? CustomTemplateId { get; set; }

		[JsonPropertyName("Param2")]
		public string Name { get; set; }

		[JsonPropertyName("Param3")]
		public int[] CustomOrder { get; set; }
	}
}
