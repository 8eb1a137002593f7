/*
 * Carries the settings from a SetParameters message that BeginAcquisition routines read, together
 * with the inherited patient fields.
 */
namespace Agent.Common.WebSockets
{
	/// <summary>
	/// Holds the acquisition parameters.
	/// </summary>
	public class AcquisitionParameters : PatientBase
	{
		#region Public Properties

		public string Name { get; set; }

		public string Category { get; set; }

		public bool IsSingleAcquisition { get; set; }

		public bool IsImageAcquisition { get; set; }

		public int[] ToothNumbers { get; set; }

		public bool RecoverThisPatientOnly { get; set; }

		#endregion
	}
}
