using System;
using System.Runtime.InteropServices;

namespace Acquisition_Agent.Win32
{
    /// <summary>
    /// user32 imports. Off Windows IsWindowVisible reaches the stand-in libuser32; the others throw
    /// EntryPointNotFoundException, which the callers catch.
    /// </summary>
    public static class User32
    {
        public static class Messages
        {
            public const uint WM_CLOSE = 0x0010;
        }

        private const int SW_RESTORE = 9;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Restores the window if it is minimized, then brings it to the foreground.
        /// </summary>
        public static bool SetForegroundWindowEx(IntPtr hWnd)
        {
            if (IsIconic(hWnd))
                ShowWindow(hWnd, SW_RESTORE);

            return SetForegroundWindow(hWnd);
        }
    }
}
