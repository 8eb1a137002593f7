/*
 * Binds the patient-creation arguments, which are the name parts, gender and birth date, from JSON
 * keys Param0 to Param7.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
	public class AddPatientToDatabaseMethodParams
	{
		[JsonPropertyName("Param0")]
		public string FirstName { get; set; }

		[JsonPropertyName("Param1")]
		public string MiddleName { get; set; }

		[JsonPropertyName("Param2")]
		public string LastName { get; set; }

		[JsonPropertyName("Param3")]
		public string PreferredName { get; set; }

		[JsonPropertyName("Param4")]
		public string Title { get; set; }

		[JsonPropertyName("Param5")]
		public string NameSuffix { get; set; }

		[JsonPropertyName("Param6")]
		public string Gender { get; set; }

		/// <summary>
		/// This is a non-nullable long, so a missing key leaves 0, and a JSON null makes
		/// deserialization throw instead of binding.
		/// </summary>
		[JsonPropertyName("Param7")]
		public long DateOfBirth { get; set; }
	}
}
