using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace GalneZo.AspNet.HealthChecks.Version
{
    /// <summary>
    /// Health Check to assist with reporting the server components version.
    /// PLEASE ensure the appropriate package versions are also incremented in the appropriate csproj.
    /// </summary>
    public class VersionHealthCheck : IHealthCheck
    {
        public VersionHealthCheck()
        {
        }

        /// <summary>
        /// Reports the executing assembly version, so the value tracks the assembly attributes set
        /// at build time, not any package or deployment version.
        /// </summary>
        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            try
            {
                System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version == null)
                    throw new NullReferenceException("Executing assembly version was null!");

                return Task.FromResult(new HealthCheckResult(HealthStatus.Healthy,
                    version.ToString()));
            }
            catch (Exception ex)
            {
                // Failures map to the status given at registration, which defaults to Unhealthy
                // when none was set.
                return Task.FromResult(new HealthCheckResult(context.Registration.FailureStatus, ex.Message, ex));
            }
        }
    }
}
