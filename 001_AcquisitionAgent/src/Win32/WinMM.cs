using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Acquisition_Agent.Win32
{
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public static class WinMM
    {
        /// <summary>
        /// Return codes from joyGetPos.
        /// </summary>
        public const UInt32 JOYERR_NOERROR = (UInt32)0;
        public const UInt32 JOYERR_UNPLUGGED = (UInt32)167;
        
        /// <summary>
        /// Button masks for the wButtons field. Each button has its own bit, separate from the
        /// bits of the other buttons.
        /// </summary>
        public const Int32 JOY_BUTTON1 = 0x0001;
        public const Int32 JOY_BUTTON2 = 0x0002;
        public const Int32 JOY_BUTTON3 = 0x0004;
        public const Int32 JOY_BUTTON4 = 0x0008;
        
        [DllImport("winmm.dll")]
        public static extern UInt32 joyGetNumDevs();
        
        [DllImport("winmm.dll")]
        public static extern UInt32 joyGetPos(Int32 ujoyID, ref JOYINFO pji);
        /// <summary>
        /// The field order matches the native JOYINFO layout, and it must stay unchanged for the
        /// ref marshalling.
        /// </summary>
        public struct JOYINFO
        {
            public uint wXpos;
            public uint wYpos;
            public uint wZpos;
            public uint wButtons;
        }
    }
}
