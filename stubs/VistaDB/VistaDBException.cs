// Stand-in for VistaDB's VistaDBException (namespace VistaDB): errors raised by the engine.
using System;

namespace VistaDB
{
	public class VistaDBException : Exception
	{
		public VistaDBException(string message, Exception inner = null) : base(message, inner) { }
	}
}
