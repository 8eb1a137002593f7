/*
 * Lets provider-neutral code add named parameters by casting the collection to the SQL Server,
 * Npgsql or VistaDB type and calling that type's own AddWithValue.
 */
using System;
using Microsoft.Data.SqlClient;
using VistaDB.Provider;
using Npgsql;
using System.Data.Common;

namespace GalneZo.Common.DataAccess {
	public static class Extensions {
		public static void AddWithValue(this DbParameterCollection parameters, string parameterName, object value) {
			if (parameters is SqlParameterCollection) {
				((SqlParameterCollection)parameters).AddWithValue(parameterName, value);
			}
			else if (parameters is NpgsqlParameterCollection) {
				((NpgsqlParameterCollection)parameters).AddWithValue(parameterName, value);
			}
			else if (parameters is VistaDBParameterCollection) {
				((VistaDBParameterCollection)parameters).AddWithValue(parameterName, value);
			}
			else {
				// Any other collection type fails here with a plain Exception.
				throw new Exception("Type not supported.");
			}
		}
	}
}
