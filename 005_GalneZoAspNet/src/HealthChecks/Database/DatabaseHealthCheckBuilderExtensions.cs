/*
 * Registers a database health check named "Database" unless another name is given. The caller's
 * setup fills one options instance, and the registration's factory builds each DatabaseHealthCheck
 * over that shared instance.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace GalneZo.AspNet.HealthChecks.Database
{
    public static class DatabaseHealthCheckBuilderExtensions
    {
        private const string NAME = "Database";

        public static IHealthChecksBuilder AddDatabase(this IHealthChecksBuilder builder, Action<DatabaseHealthCheckOptions> setup, string name = default, HealthStatus? failureStatus = default, IEnumerable<string> tags = default, TimeSpan? timeout = default)
        {
            var options = new DatabaseHealthCheckOptions();
            // With a null setup the defaults stay, so ConnectionString is null.
            setup?.Invoke(options);
            
            return builder.Add(new HealthCheckRegistration(
                name ?? NAME,
                _ => new DatabaseHealthCheck(options),
                failureStatus,
                tags,
                timeout));
        }
    }
}
