/*
 * Looks up by a template string and an optional custom template id, read from Param0 and Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetCustomTemplateOrdersParams
	{
		[JsonPropertyName("Param0")]
		public string Template { get; set; }

		[JsonPropertyName("Param1")]
		public long? CustomTemplateId { get; set; }
	}
}
