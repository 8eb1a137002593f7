using System.Diagnostics;
using GalneZo.Common.DataAccess;

namespace GalneZo.AspNet.Services.DesktopStartupDiagnostics;

/// <summary>
/// Performs the desktop startup database check by reading the database revision.
/// </summary>
internal static class DatabaseConnectivityDiagnostic
{
  public static DesktopStartupDiagnosticResults.DatabaseConnectivity Run()
  {
    Stopwatch stopwatch = Stopwatch.StartNew();
    try
    {
      string revision = DataStore.GetShardConfigurationValue(DesktopStartupDiagnosticConstants.DatabaseRevisionConfigurationName);
      return DesktopStartupDiagnosticResults.DatabaseConnectivity.Success(revision, stopwatch.ElapsedMilliseconds);
    }
    catch (Exception exception)
    {
      return DesktopStartupDiagnosticResults.DatabaseConnectivity.Failure(
          DesktopStartupDiagnosticConstants.OperationRetrieveDatabaseRevision, stopwatch.ElapsedMilliseconds, exception);
    }
  }
}
