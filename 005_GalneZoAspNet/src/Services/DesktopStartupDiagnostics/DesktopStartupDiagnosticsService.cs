/*
 * Runs a database connectivity check and a file-share connectivity check once, after the host
 * reports it has started, and logs how each went. ExecuteAsync waits for the ApplicationStarted
 * signal, then runs both checks in parallel on the thread pool. Each check is wrapped so that an
 * exception is logged instead of faulting the service or stopping the other check.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GalneZo.Common.DataAccess;

namespace GalneZo.AspNet.Services.DesktopStartupDiagnostics;

/// <summary>
/// Runs one-off startup diagnostics for desktop connectivity checks.
/// </summary>
public class DesktopStartupDiagnosticsService : BackgroundService
{
  /// <summary>
  /// Service state used by desktop-only diagnostics.
  /// </summary>
  private readonly IHostApplicationLifetime _applicationLifetime;
  private readonly ILogger<DesktopStartupDiagnosticsService> _logger;

  public DesktopStartupDiagnosticsService(
    IHostApplicationLifetime applicationLifetime,
    ILogger<DesktopStartupDiagnosticsService> logger)
  {
    _applicationLifetime = applicationLifetime;
    _logger = logger;
  }

  protected override async Task ExecuteAsync(CancellationToken cancellationToken)
  {
    await WaitForApplicationStartupAsync(cancellationToken);

    _logger.LogDebug("Running desktop startup environment diagnostics.");

    // Passing the token to Task.Run keeps a check from starting if shutdown is requested first. A
    // check that is already running is not interrupted.
    await Task.WhenAll(
        Task.Run(() => RunDiagnosticSafely(RunDatabaseDiagnostic, "database"), cancellationToken),
        Task.Run(() => RunDiagnosticSafely(RunFileShareDiagnostic, "file share"), cancellationToken));
  }

  /// <summary>
  /// Turns the ApplicationStarted token into an awaitable task. If the stopping token fires first,
  /// the task is cancelled and the await throws, so no check runs.
  /// </summary>
  private async Task WaitForApplicationStartupAsync(CancellationToken cancellationToken)
  {
    // Continuations run asynchronously so that the code after the await does not run inline inside
    // the lifetime's callback.
    TaskCompletionSource<bool> applicationStarted = new TaskCompletionSource<bool>(
        TaskCreationOptions.RunContinuationsAsynchronously);

    using CancellationTokenRegistration applicationStartedRegistration = _applicationLifetime.ApplicationStarted.Register(
        () => applicationStarted.TrySetResult(true));
    using CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(
        () => applicationStarted.TrySetCanceled(cancellationToken));

    // If startup has already happened, Register runs the callback at once, so this await completes
    // immediately.
    await applicationStarted.Task;
  }

  private void RunDiagnosticSafely(Action diagnosticAction, string diagnosticName)
  {
    try
    {
      diagnosticAction();
    }
    catch (Exception exception)
    {
      _logger.LogError(
          exception,
          "Desktop startup {DiagnosticName} diagnostic encountered an unexpected error.",
          diagnosticName);
    }
  }

  private void RunDatabaseDiagnostic()
  {
    DesktopStartupDiagnosticResults.DatabaseConnectivity result = DatabaseConnectivityDiagnostic.Run();

    if (result.Succeeded)
    {
      _logger.LogInformation(
          "Desktop startup database diagnostic succeeded. Database revision: {DatabaseRevision}. Elapsed: {ElapsedMilliseconds} ms.",
          result.DatabaseRevision,
          result.ElapsedMilliseconds);
      return;
    }

    _logger.LogError(
        result.Exception,
        "Desktop startup database diagnostic failed. Operation: {Operation}. Elapsed: {ElapsedMilliseconds} ms.",
        result.FailedOperation,
        result.ElapsedMilliseconds);
  }

  private void RunFileShareDiagnostic()
  {
    DesktopStartupDiagnosticResults.FileShareConnectivity result = FileShareConnectivityDiagnostic.Run(DataStore.StoragePath);

    // The three checks below are independent. A read failure whose cleanup also failed therefore
    // logs two errors, and a failure that carries no exception is not logged here.
    if (!result.Succeeded && result.Exception != null)
    {
      _logger.LogError(
          result.Exception,
          "Desktop startup file share diagnostic failed. Operation: {Operation}. Elapsed: {ElapsedMilliseconds} ms.",
          result.FailedOperation,
          result.ElapsedMilliseconds);
    }

    if (result.CleanupFailed)
    {
      // The operation name is fixed because this entry always concerns deleting the probe file.
      _logger.LogError(
          result.CleanupException,
          "Desktop startup file share diagnostic cleanup failed. Operation: {Operation}. Elapsed: {ElapsedMilliseconds} ms.",
          "DeleteProbeFile",
          result.CleanupElapsedMilliseconds);
    }

    if (result.Succeeded)
    {
      _logger.LogInformation(
          "Desktop startup file share diagnostic succeeded. Elapsed: {ElapsedMilliseconds} ms.",
          result.ElapsedMilliseconds);
    }
  }
}
