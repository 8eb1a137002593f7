/*
 * Checks that a configured directory exists and can be written to, by creating and then deleting a
 * uniquely named probe file in it. A blank path, a missing directory or any I/O error is caught.
 * It is reported with the registration's failure status and the exception's message. The work is
 * synchronous, and the result is wrapped in a completed task.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalneZo.AspNet.HealthChecks.Storage
{
    /// <summary>
    /// Health Check to determine if the server has access to the network-shared storage path.
    /// </summary>
    public class StorageHealthCheck : IHealthCheck
    {
        private readonly StorageHealthCheckOptions _options;

        public StorageHealthCheck(StorageHealthCheckOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_options.StoragePath))
                    throw new Exception("The storage path is not configured.");

                if (!Directory.Exists(_options.StoragePath))
                    throw new DirectoryNotFoundException($"The storage path does not exist: {_options.StoragePath}");

                // A fresh GUID in the name keeps overlapping runs from writing or deleting the
                // same probe file.
                string probeFile = Path.Combine(_options.StoragePath, $".healthcheck-{Guid.NewGuid():N}.tmp");
                File.WriteAllText(probeFile, "healthcheck");
                File.Delete(probeFile);

                return Task.FromResult(HealthCheckResult.Healthy());
            }
            catch (Exception ex)
            {
                return Task.FromResult(new HealthCheckResult(context.Registration.FailureStatus, ex.Message, ex));
            }
        }
    }
}
