/*
 * Probes a database by opening a connection with the configured connection string and running one
 * scalar command. The DataProvider in the options picks the driver: SQL Server through
 * Microsoft.Data.SqlClient, or PostgreSQL through Npgsql. Both branches run the same steps: open,
 * execute, then close. Any exception is caught and reported with the registration's failure status
 * instead of being thrown, whether it comes from an unsupported provider, a bad connection string,
 * a failing command or cancellation.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Npgsql;
using GalneZo.Common.DataAccess;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace GalneZo.AspNet.HealthChecks.Database
{
    public class DatabaseHealthCheck : IHealthCheck
    {
        /// <summary>
        /// Settings handed over at registration; every run reads DataProvider, ConnectionString and
        /// CommandText from here.
        /// </summary>
        private readonly DatabaseHealthCheckOptions _options;
        public DatabaseHealthCheck(DatabaseHealthCheckOptions options)
        {
            // Rejects null options at construction, so the run never fails later inside the try
            // block with a NullReferenceException that would be reported as unhealthy.
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            try
            {
                switch (_options.DataProvider)
                {
                    case DataProvider.MSSQL: // Calls to 'await' moved into these case blocks to reduce amount of duplicate code.
                        await using (var connection = new Microsoft.Data.SqlClient.SqlConnection(_options.ConnectionString))
                        {
                            await connection
                                .OpenAsync(cancellationToken)
                                .ConfigureAwait(continueOnCapturedContext: false);

                            await using (var command = connection.CreateCommand())
                            {
                                command.CommandText = _options.CommandText;

                                // The scalar result is discarded; health depends only on whether
                                // the command completes without throwing.
                                await command
                                    .ExecuteScalarAsync(cancellationToken)
                                    .ConfigureAwait(continueOnCapturedContext: false);

                                await connection.CloseAsync()
                                    .ConfigureAwait(continueOnCapturedContext: false);
                            }
                        }
                        break;
                    case DataProvider.Postgresql:
                        await using (var connection = new Npgsql.NpgsqlConnection(_options.ConnectionString)) // Newer driver allows for NpgsqlConnection
                        {
                            await connection
                                .OpenAsync(cancellationToken)
                                .ConfigureAwait(continueOnCapturedContext: false);

                            await using (var command = connection.CreateCommand())
                            {
                                command.CommandText = _options.CommandText;

                                await command
                                    .ExecuteScalarAsync(cancellationToken)
                                    .ConfigureAwait(continueOnCapturedContext: false);

                                await connection.CloseAsync()
                                    .ConfigureAwait(continueOnCapturedContext: false);
                            }
                        }
                        break;
                    default:
                        // Reached by any provider value other than the two handled ones; the catch
                        // below turns the throw into a failure result.
                        throw new ArgumentOutOfRangeException(nameof(_options.DataProvider));
                }
 
                return HealthCheckResult.Healthy();
            }
            catch (Exception ex)
            {
                // The registration's FailureStatus applies here, and it is Unhealthy when the
                // registration was given null.
                return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
            }
        }
    }
}
