/*
 * Registers the S3 health check under the name "AWS S3" unless another is given. The caller's
 * setup fills one options instance, which each check built by the registration's factory shares; a
 * null setup keeps the defaults.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace GalneZo.AspNet.HealthChecks.S3
{
    public static class S3HealthCheckBuilderExtensions
    {
        private const string NAME = "AWS S3";

        public static IHealthChecksBuilder AddS3(this IHealthChecksBuilder builder, Action<S3HealthCheckOptions> setup, string name = default, HealthStatus? failureStatus = default, IEnumerable<string> tags = default, TimeSpan? timeout = default)
        {
            var options = new S3HealthCheckOptions();
            setup?.Invoke(options);
            
            return builder.Add(new HealthCheckRegistration(
                name ?? NAME,
                _ => new S3HealthCheck(options),
                failureStatus,
                tags,
                timeout));
        }
    }
}
