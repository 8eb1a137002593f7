/*
 * Database provider choices numbered from 0, since no values are assigned.
 */
namespace GalneZo.Common.DataAccess
{
    public enum DataProvider
    {
        MSSQL,
        Postgresql,
        VistaDB
    }
}
