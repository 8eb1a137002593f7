namespace Agent.Common.WebSockets
{
	/// <summary>
	/// Holds the open image recipe and patient attributes.
	/// </summary>
	public class OpenImage : PatientBase
	{
		#region Public Properties

		public string Name { get; set; }

		public string BridgeKey { get; set; }

		#endregion
	}
}
