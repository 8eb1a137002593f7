/*
 * Reads first and last name strings from JSON keys Param0 and Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetPatientsByFirstLastParams
	{
		[JsonPropertyName("Param0")]
		public string FirstName { get; set; }

		[JsonPropertyName("Param1")]
		public string LastName { get; set; }
	}
}
