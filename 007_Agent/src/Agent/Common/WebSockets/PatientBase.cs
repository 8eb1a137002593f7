/*
 * Patient fields shared by request payloads, plus two read-only values derived from them.
 */
using System.Globalization;

namespace Agent.Common.WebSockets
{
	/// <summary>
	/// Holds the patient attributes.
	/// </summary>
	public abstract class PatientBase
	{
		#region Public Static Properties

		public static bool UseInternalPatientId { get; set; }

		#endregion
		#region Public Properties

		public string ExternalPatientId { get; set; }

		public long PatientId { get; set; }

		public string FirstName { get; set; }

		public string LastName { get; set; }

		public long? DateOfBirth { get; set; }

		public string Gender { get; set; }

		/// <summary>
		/// Male gives M, Female gives F, and anything else, including null, gives O.
		/// </summary>
		public string PatientSex
		{
			get {
				switch (Gender)
				{
					case "Male":
						return "M";
					case "Female":
						return "F";
					default:
						return "O";
				}
			}
		}

		/// <summary>
		/// The static flag applies to every instance. When it is set, PatientId 42 yields "42" in
		/// invariant culture; otherwise the external ID is returned as is.
		/// </summary>
		public string PreferredPatientId
		{
			get
			{
				return UseInternalPatientId ? PatientId.ToString(CultureInfo.InvariantCulture) : ExternalPatientId;
			}
		}

		#endregion
	}
}
