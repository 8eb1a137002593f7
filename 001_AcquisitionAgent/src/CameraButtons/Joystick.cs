using System;
using System.Threading;
using Acquisition_Agent.Win32;
using Agent.Common;

namespace Acquisition_Agent.CameraButtons
{
    /// <summary>
    /// Capture buttons wired as a joystick (winmm), joystick number JoyNum. The buttons are polled
    /// and each press raises its event once.
    /// </summary>
    public class Joystick : ICameraButton
    {
        private const int PollInterval = 50;

        private Timer _timer;
        private uint _lastButtons;

        public event EventHandler ButtonOne;

        public event EventHandler ButtonTwo;

        public void Initialize(string captureDevice)
        {
            // The first read happens here, so a missing winmm fails the caller rather than the timer.
            _lastButtons = ReadButtons() ?? 0;
            _timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
        }

        public void Close()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private static uint? ReadButtons()
        {
            var joyInfo = new WinMM.JOYINFO();
            return WinMM.joyGetPos(AgentSettings.JoyNum, ref joyInfo) == WinMM.JOYERR_NOERROR ? joyInfo.wButtons : (uint?)null;
        }

        private void Poll()
        {
            // An unplugged joystick reads nothing and raises nothing.
            var buttons = ReadButtons();
            if (buttons == null)
                return;

            var pressed = buttons.Value & ~_lastButtons;
            _lastButtons = buttons.Value;
            if ((pressed & WinMM.JOY_BUTTON1) != 0)
                ButtonOne?.Invoke(this, EventArgs.Empty);
            if ((pressed & WinMM.JOY_BUTTON2) != 0)
                ButtonTwo?.Invoke(this, EventArgs.Empty);
        }
    }
}
