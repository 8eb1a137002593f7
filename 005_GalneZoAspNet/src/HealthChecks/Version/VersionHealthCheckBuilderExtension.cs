using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace GalneZo.AspNet.HealthChecks.Version
{
    /// <summary>
    /// Health Check registration logic for <see cref="VersionHealthCheck"/>.
    /// </summary>
    public static class VersionHealthCheckBuilderExtension
    {
        /// <summary>
        /// Default registration name, used when the caller passes none.
        /// </summary>
        private const string NAME = "Version";

        /// <summary>
        /// Add a health check for the server version.
        /// PLEASE ensure the appropriate package versions are also incremented in the appropriate csproj when deploying.
        /// </summary>
        /// <param name="builder">The <see cref="IHealthChecksBuilder"/>.</param>
        /// <param name="name">The health check name. Optional. If null, the type name 'version' will be used.</param>
        /// <param name="failureStatus">
        /// default - If this value is null then <see cref="HealthCheckRegistration.FailureStatus" /> will be used.
        /// This value will be used if the health check throws an exception.
        /// </param>
        /// <param name="tags">A list of tags that can be used to filter sets of health checks.</param>
        /// <param name="timeout">An optional <see cref="TimeSpan" /> representing the timeout of the check.</param>
        /// <returns>The <see cref="IHealthChecksBuilder"/>.</returns>
        public static IHealthChecksBuilder AddVersion(this IHealthChecksBuilder builder, string name = default, HealthStatus? failureStatus = default, IEnumerable<string> tags = default, TimeSpan? timeout = default)
           => builder.Add(new HealthCheckRegistration(
               name ?? NAME,
               _ => new VersionHealthCheck(),
               failureStatus,
               tags,
               timeout));
    }
}
