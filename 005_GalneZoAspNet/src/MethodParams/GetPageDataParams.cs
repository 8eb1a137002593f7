/*
 * Takes the patient id as a string under Param0 and an optional numeric internal id under Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class GetPageDataParams
	{
		[JsonPropertyName("Param0")]
		public string PatientId { get; set; }

		[JsonPropertyName("Param1")]
		public long? InternalPatientId { get; set; }
	}
}
