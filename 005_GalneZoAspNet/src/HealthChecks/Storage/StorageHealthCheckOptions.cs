/*
 * Holds the directory path that the storage health check probes.
 */
namespace GalneZo.AspNet.HealthChecks.Storage
{
    public class StorageHealthCheckOptions
    {
        public string StoragePath { get; set; }
    }
}
