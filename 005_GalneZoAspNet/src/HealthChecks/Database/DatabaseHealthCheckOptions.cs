/*
 * Settings for the database health check; the probe command defaults to SELECT 1.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.AspNet.HealthChecks.Database
{
    public class DatabaseHealthCheckOptions
    {
        public DataProvider DataProvider { get; set; }
        public string ConnectionString { get; set; }
        public string CommandText { get; set; } = "SELECT 1;";
    }
}
