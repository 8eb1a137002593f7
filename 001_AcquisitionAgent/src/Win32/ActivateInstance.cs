using System;

namespace Acquisition_Agent.Win32
{
    public static class ActivateInstance
    {
        /// <summary>
        /// Brings the top-level window with this title to the front, restoring it first when
        /// restore is set. Returns false when there is no such window or no Windows API.
        /// </summary>
        public static bool Activate(string windowTitle, bool restore)
        {
            try
            {
                var hWnd = User32.FindWindow(null, windowTitle);
                if (hWnd == IntPtr.Zero)
                    return false;

                return restore ? User32.SetForegroundWindowEx(hWnd) : User32.SetForegroundWindow(hWnd);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
