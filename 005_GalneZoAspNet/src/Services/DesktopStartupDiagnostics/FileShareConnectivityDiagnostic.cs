using System.Diagnostics;
using System.Linq;
using System.IO;

namespace GalneZo.AspNet.Services.DesktopStartupDiagnostics;

/// <summary>
/// Performs desktop startup file share connectivity checks.
/// </summary>
internal static class FileShareConnectivityDiagnostic
{
  /// <summary>
  /// Tests storage path access by writing, reading, and deleting a probe file.
  /// </summary>
  public static DesktopStartupDiagnosticResults.FileShareConnectivity Run(string storagePath)
  {
    // Failure timings run from this start through the failed step. Delete time after a read
    // failure is measured on its own stopwatch.
    Stopwatch stopwatch = Stopwatch.StartNew();

    if (!TryValidateStoragePath(storagePath, out Exception? validationException))
    {
      return DesktopStartupDiagnosticResults.FileShareConnectivity.Failure(
          "ValidateStoragePath",
          stopwatch.ElapsedMilliseconds,
          validationException);
    }

    // The machine name and a fresh Guid keep probes from several machines or runs on the same
    // share from colliding.
    string probeFilePath = Path.Combine(storagePath!, BuildProbeFileName());

    if (!TryWriteProbeFile(probeFilePath, out Exception? writeException))
    {
      return DesktopStartupDiagnosticResults.FileShareConnectivity.Failure(
          "WriteProbeFile",
          stopwatch.ElapsedMilliseconds,
          writeException);
    }

    // A failed read or mismatch still tries to delete the probe. When the delete also fails, both
    // errors are returned.
    if (!TryReadAndValidateProbeFile(probeFilePath, out string? failedOperation, out Exception? readException))
    {
      // Captured before cleanup so that delete time is not added to the read failure's timing.
      long readElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
      Stopwatch cleanupStopwatch = Stopwatch.StartNew();

      if (!TryDeleteProbeFile(probeFilePath, out Exception? cleanupException))
      {
        return DesktopStartupDiagnosticResults.FileShareConnectivity.FailureWithCleanupFailure(
            failedOperation!,
            readElapsedMilliseconds,
            readException,
            cleanupStopwatch.ElapsedMilliseconds,
            cleanupException);
      }

      return DesktopStartupDiagnosticResults.FileShareConnectivity.Failure(
          failedOperation!,
          readElapsedMilliseconds,
          readException);
    }

    Stopwatch deleteStopwatch = Stopwatch.StartNew();

    if (!TryDeleteProbeFile(probeFilePath, out Exception? deleteException))
    {
      // Write and read passed, so this result carries only the cleanup time and error.
      return DesktopStartupDiagnosticResults.FileShareConnectivity.CleanupFailure(
          deleteStopwatch.ElapsedMilliseconds,
          deleteException);
    }

    return DesktopStartupDiagnosticResults.FileShareConnectivity.Success(stopwatch.ElapsedMilliseconds);
  }

  /// <summary>
  /// Builds a diagnostic probe file name using the known prefix and a sanitized machine name.
  /// </summary>
  private static string BuildProbeFileName()
  {
    string safeMachineName = SanitizeMachineNameForFileName(Environment.MachineName);

    // Example: machine "host" gives ".startup-diagnostics-host-" plus 32 hex digits, the "N" Guid
    // format without hyphens, then ".tmp".
    return ".startup-diagnostics-" +
        safeMachineName +
        "-" +
        Guid.NewGuid().ToString("N") +
        ".tmp";
  }

  /// <summary>
  /// Removes invalid file name characters from a machine name.
  /// </summary>
  private static string SanitizeMachineNameForFileName(string machineName)
  {
    // Each invalid character is replaced with '_' in turn, so "a/b" becomes "a_b".
    return Path.GetInvalidFileNameChars()
        .Aggregate(machineName, (current, invalidCharacter) => current.Replace(invalidCharacter, '_'));
  }

  /// <summary>
  /// Validates that the storage path is configured and points to an existing directory.
  /// </summary>
  private static bool TryValidateStoragePath(string? storagePath, out Exception? exception)
  {
    try
    {
      // Null, empty and whitespace-only paths fail before any disk access.
      if (string.IsNullOrWhiteSpace(storagePath))
      {
        // Thrown only to be caught below, so every failure comes back through the out exception
        // instead of escaping.
        throw new Exception("The storage path is not configured.");
      }

      if (!Directory.Exists(storagePath))
      {
        throw new DirectoryNotFoundException("The storage path does not exist: " + storagePath);
      }

      exception = null;
      return true;
    }
    catch (Exception validationException)
    {
      exception = validationException;
      return false;
    }
  }

  /// <summary>
  /// Writes the diagnostic probe file content used for startup diagnostics.
  /// </summary>
  private static bool TryWriteProbeFile(string probeFilePath, out Exception? exception)
  {
    try
    {
      // This text must match the literal compared at the read step. Change both together.
      File.WriteAllText(
          probeFilePath,
          "startup-diagnostics-probe");

      exception = null;
      return true;
    }
    catch (Exception writeException)
    {
      exception = writeException;
      return false;
    }
  }

  /// <summary>
  /// Reads the diagnostic probe file and verifies that the content matches the expected value.
  /// </summary>
  private static bool TryReadAndValidateProbeFile(string probeFilePath, out string? failedOperation, out Exception? exception)
  {
    try
    {
      string readText = File.ReadAllText(probeFilePath);

      // Ordinal comparison requires an exact character match, with no culture or case folding.
      if (!string.Equals(readText, "startup-diagnostics-probe", StringComparison.Ordinal))
      {
        failedOperation = "ValidateProbeFile";
        exception = new InvalidDataException("Probe file content did not match the expected value.");
        return false;
      }

      failedOperation = null;
      exception = null;
      return true;
    }
    catch (Exception readException)
    {
      // Reported separately from "ValidateProbeFile" so that I/O errors are distinguishable from a
      // content mismatch.
      failedOperation = "ReadProbeFile";
      exception = readException;
      return false;
    }
  }

  /// <summary>
  /// Deletes the diagnostic probe file and reports whether cleanup succeeded.
  /// </summary>
  private static bool TryDeleteProbeFile(string probeFilePath, out Exception? exception)
  {
    try
    {
      // File.Delete does not throw for a file that is already gone, so a missing probe counts as
      // cleaned up.
      File.Delete(probeFilePath);

      exception = null;
      return true;
    }
    catch (Exception deleteException)
    {
      exception = deleteException;
      return false;
    }
  }
}
