/*
 * Checks S3 by creating a client from the configured AWS options and listing at most MaxKeys
 * objects in the configured bucket. A listing that completes counts as healthy. Any exception,
 * whether from building the client, from the request or from cancellation, is reported with the
 * registration's failure status.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalneZo.AspNet.HealthChecks.S3
{
    public class S3HealthCheck : IHealthCheck
    {
        private readonly S3HealthCheckOptions _options;

        public S3HealthCheck(S3HealthCheckOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            try
            {
                // A new client is created and disposed on each run, so no client state carries
                // over between checks.
                using (var client = _options.AwsOptions.CreateServiceClient<IAmazonS3>())
                {
                    var request = new ListObjectsRequest()
                    {
                        BucketName = _options.BucketName,
                        MaxKeys = _options.MaxKeys,
                    };

                    await client.ListObjectsAsync(request, cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);
                }

                return HealthCheckResult.Healthy();
            }
            catch (Exception ex)
            {
                return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
            }
        }
    }
}
