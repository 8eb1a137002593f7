/*
 * Binds a positional JSON argument object, keys Param0 to Param2, to a patient id, an action and a
 * description.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddAuditParams
	{
		[JsonPropertyName("Param0")]
		public long PatientId { get; set; }

		[JsonPropertyName("Param1")]
		public string Action { get; set; }

		[JsonPropertyName("Param2")]
		public string Description { get; set; }
	}
}
