// Stand-in for VistaDB.Provider.VistaDBDataAdapter: fills DataSets from a VistaDBCommand.
using System.Data.Common;

namespace VistaDB.Provider
{
	public class VistaDBDataAdapter : DbDataAdapter
	{
		public VistaDBDataAdapter(string selectCommandText, VistaDBConnection selectConnection)
		{
			SelectCommand = new VistaDBCommand(selectCommandText, selectConnection);
		}
	}
}
