using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace GalneZo.AspNet.HealthChecks.Storage
{
    /// <summary>
    /// Health Check registration logic for <see cref="StorageHealthCheck"/>.
    /// </summary>
    public static class StorageHealthCheckBuilderExtensions
    {
        private const string NAME = "Storage";

        /// <summary>
        /// Add a health check for network-shared storage access.
        /// </summary>
        /// <param name="builder">The <see cref="IHealthChecksBuilder"/>.</param>
        /// <param name="setup">Additional configuration.</param>
        /// <param name="name">The health check name. Optional. If null, the type name 'storage' will be used.</param>
        /// <param name="failureStatus">
        /// default - If this value is null then <see cref="HealthCheckRegistration.FailureStatus" /> will be used.
        /// This value will be used if the health check throws an exception.
        /// </param>
        /// <param name="tags">A list of tags that can be used to filter sets of health checks.</param>
        /// <param name="timeout">An optional <see cref="TimeSpan" /> representing the timeout of the check.</param>
        /// <returns>The <see cref="IHealthChecksBuilder"/>.</returns>
        public static IHealthChecksBuilder AddStorage(this IHealthChecksBuilder builder, Action<StorageHealthCheckOptions> setup, string name = default, HealthStatus? failureStatus = default, IEnumerable<string> tags = default, TimeSpan? timeout = default)
        {
            // Options are built once at registration and shared by every check instance, so later
            // changes to the delegate's sources are not picked up.
            var options = new StorageHealthCheckOptions();
            setup?.Invoke(options);

            return builder.Add(new HealthCheckRegistration(
                name ?? NAME,
                _ => new StorageHealthCheck(options),
                failureStatus,
                tags,
                timeout));
        }
    }
}
