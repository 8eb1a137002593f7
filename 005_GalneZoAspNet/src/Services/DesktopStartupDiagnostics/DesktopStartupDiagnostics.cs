/*
 * Defines the constants and immutable result records for desktop startup checks of database and
 * file-share connectivity. The constants name each step that can fail, the probe file's prefix,
 * extension and content, and the two diagnostic names. The result factories record whether the
 * check succeeded, which step failed, how long the attempt took and the exception raised.
 * File-share results keep a cleanup outcome apart from the main outcome, so a failed probe-file
 * delete can be reported alongside an earlier failure or on its own.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Npgsql;
using GalneZo.Common.DataAccess;
using System;
using System.Data.Common;

namespace GalneZo.AspNet.Services.DesktopStartupDiagnostics
{
    internal static class DesktopStartupDiagnosticConstants
    {
        internal const string DatabaseRevisionConfigurationName = "DatabaseRevision";
        internal const string ProbeFilePrefix = ".startup-diagnostics-";
        internal const string ProbeFileExtension = ".tmp";
        internal const string ProbeFileContent = "startup-diagnostics-probe";
        /// <summary>
        /// These operation names are the values put into FailedOperation to say which step of a
        /// check failed.
        /// </summary>
        internal const string OperationValidateStoragePath = "ValidateStoragePath";
        internal const string OperationRetrieveDatabaseRevision = "RetrieveDatabaseRevision";
        internal const string OperationWriteProbeFile = "WriteProbeFile";
        internal const string OperationReadProbeFile = "ReadProbeFile";
        internal const string OperationValidateProbeFile = "ValidateProbeFile";
        internal const string OperationDeleteProbeFile = "DeleteProbeFile";
        internal const string DiagnosticNameDatabase = "database";
        internal const string DiagnosticNameFileShare = "file share";
    }
}

namespace GalneZo.AspNet.Services.DesktopStartupDiagnostics
{
    /// <summary>
    /// Groups the two result types; since every property has a private init, instances come only
    /// from their static factories.
    /// </summary>
    internal static class DesktopStartupDiagnosticResults
    {
        /// <summary>
        /// Outcome of the database check: success carries the revision read, failure carries the
        /// failed operation and exception, and both carry the elapsed time.
        /// </summary>
        internal sealed class DatabaseConnectivity
        {
            public bool Succeeded { get; private init; }
            public string DatabaseRevision { get; private init; }
            public long ElapsedMilliseconds { get; private init; }
            public string FailedOperation { get; private init; }
            public Exception Exception { get; private init; }

            /// <summary>
            /// FailedOperation and Exception stay null, so callers can branch on Succeeded alone.
            /// </summary>
            internal static DatabaseConnectivity Success(string databaseRevision, long elapsedMilliseconds)
            {
                return new DatabaseConnectivity
                {
                    Succeeded = true,
                    DatabaseRevision = databaseRevision,
                    ElapsedMilliseconds = elapsedMilliseconds,
                };
            }

            /// <summary>
            /// DatabaseRevision stays null on failure.
            /// </summary>
            internal static DatabaseConnectivity Failure(string failedOperation, long elapsedMilliseconds,
                Exception exception)
            {
                return new DatabaseConnectivity
                {
                    Succeeded = false,
                    FailedOperation = failedOperation,
                    ElapsedMilliseconds = elapsedMilliseconds,
                    Exception = exception,
                };
            }
        }

        /// <summary>
        /// Outcome of the file-share check, with separate cleanup fields (CleanupFailed,
        /// CleanupElapsedMilliseconds, CleanupException) for the probe-file delete.
        /// </summary>
        internal sealed class FileShareConnectivity
        {
            public bool Succeeded { get; private init; }
            public long ElapsedMilliseconds { get; private init; }
            public string FailedOperation { get; private init; }
            public Exception Exception { get; private init; }
            public bool CleanupFailed { get; private init; }
            public long CleanupElapsedMilliseconds { get; private init; }
            public Exception CleanupException { get; private init; }

            /// <summary>
            /// Success record; every cleanup field keeps its default, so CleanupFailed is false.
            /// </summary>
            internal static FileShareConnectivity Success(long elapsedMilliseconds)
            {
                return new FileShareConnectivity
                {
                    Succeeded = true,
                    ElapsedMilliseconds = elapsedMilliseconds,
                };
            }

            /// <summary>
            /// The main step failed but no cleanup failure is recorded, so CleanupFailed is false
            /// and the cleanup fields keep their defaults.
            /// </summary>
            internal static FileShareConnectivity Failure(string failedOperation, long elapsedMilliseconds,
                Exception exception)
            {
                return new FileShareConnectivity
                {
                    Succeeded = false,
                    FailedOperation = failedOperation,
                    ElapsedMilliseconds = elapsedMilliseconds,
                    Exception = exception,
                };
            }

            /// <summary>
            /// The main step and the cleanup both failed; FailedOperation keeps the main step's
            /// name, while the cleanup fields describe the failed delete.
            /// </summary>
            internal static FileShareConnectivity FailureWithCleanupFailure(string failedOperation,
                long elapsedMilliseconds, Exception exception, long cleanupElapsedMilliseconds,
                Exception cleanupException)
            {
                return new FileShareConnectivity
                {
                    Succeeded = false,
                    FailedOperation = failedOperation,
                    ElapsedMilliseconds = elapsedMilliseconds,
                    Exception = exception,
                    CleanupFailed = true,
                    CleanupElapsedMilliseconds = cleanupElapsedMilliseconds,
                    CleanupException = cleanupException,
                };
            }

            /// <summary>
            /// Only the cleanup failed. The incoming elapsed time goes into
            /// CleanupElapsedMilliseconds, and the main ElapsedMilliseconds and Exception stay at
            /// their defaults. FailedOperation is set to the delete operation, and Succeeded is
            /// false.
            /// </summary>
            internal static FileShareConnectivity CleanupFailure(long elapsedMilliseconds, Exception exception)
            {
                return new FileShareConnectivity
                {
                    Succeeded = false,
                    CleanupFailed = true,
                    CleanupElapsedMilliseconds = elapsedMilliseconds,
                    CleanupException = exception,
                    FailedOperation = DesktopStartupDiagnosticConstants.OperationDeleteProbeFile,
                };
            }
        }
    }
}
