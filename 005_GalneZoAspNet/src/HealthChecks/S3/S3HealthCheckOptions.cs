/*
 * Settings for the S3 check: the bucket, keys per listing (default one), and AWS client options.
 */
using Amazon.Extensions.NETCore.Setup;

namespace GalneZo.AspNet.HealthChecks.S3
{
    public class S3HealthCheckOptions
    {
        public string BucketName { get; set; }
        public int MaxKeys { get; set; } = 1;
        public AWSOptions AwsOptions { get; set; }
    }
}
