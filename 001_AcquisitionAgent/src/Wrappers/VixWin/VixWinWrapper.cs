/*
 * Starts the imaging program from AgentSettings.VixWinApplicationPath for a patient, passing the
 * patient ID after -I and first^last name after -N. QuoteArgument quotes each value only when it
 * needs quoting. Unless the program is started minimized, the method waits for its main window to
 * appear and brings that window to the front before returning the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Acquisition_Agent.Win32;

namespace Acquisition_Agent.Wrappers.VixWin
{
    public static class VixWinWrapper
    {
        public static Process StartVixWin(string patientId, string lastName, string firstName, bool runMinimized)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo(Path.Combine(AgentSettings.VixWinApplicationPath, "vixwin.exe"))
            {
                Arguments = "-I " + QuoteArgument(patientId) + " -N " + QuoteArgument(firstName + "^" + lastName),
                UseShellExecute = false,
            };

            if (runMinimized)
            {
                processStartInfo.WindowStyle = ProcessWindowStyle.Minimized;
            }

            Process process = Process.Start(processStartInfo);

            // The loop ends only when the process exits or exposes a main window. Refresh is
            // needed because Process caches MainWindowHandle, and WaitForInputIdle paces each
            // check at up to 100 ms.
            if (!runMinimized && process != null)
            {
                // Wait till the window is active
                while (!process.HasExited)
                {
                    process.WaitForInputIdle(100);
                    process.Refresh();

                    // Try and force the main window to the foreground
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        User32.SetForegroundWindowEx(process.MainWindowHandle);
                        break;
                    }
                }
            }

            return process;
        }

        /// <summary>
        /// Returns values with no whitespace or quote unchanged. Otherwise it wraps them in quotes
        /// using the same backslash rules as EscapeQuotedArgument, so Ann Marie^Doe becomes "Ann
        /// Marie^Doe".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ' ', '\t', '\n', '\r', '\v', '"' }) < 0)
            {
                return value;
            }

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                sb.Append(c);
                backslashes = 0;
            }

            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
