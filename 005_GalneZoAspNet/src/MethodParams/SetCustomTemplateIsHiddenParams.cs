/*
 * Reads a custom template id and a hidden flag from keys Param0 and Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class SetCustomTemplateIsHiddenParams
	{
		[JsonPropertyName("Param0")]
		public long CustomTemplateId { get; set; }

		[JsonPropertyName("Param1")]
		public bool IsHidden { get; set; }
	}
}
