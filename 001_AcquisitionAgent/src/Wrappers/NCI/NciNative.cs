/*
 * Declares the managed shapes for a native library called through function pointers. These are
 * cdecl delegates for its open, show, close and client-activity exports and for the event callback
 * it invokes, plus the enums and event record those calls exchange.
 */
using System;
using System.Runtime.InteropServices;

namespace Acquisition_Agent.Wrappers.NCI
{
    public class NciNative
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int NciClientActivity(int arg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int NciClose(int arg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int NciEventCallback(int param0, ref NciEvent param1, IntPtr param2);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int NciOpen(IntPtr arg, ENciParamInterp interp, NciEventCallback cbf, IntPtr cbarg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int NciShow(int arg);

        /// <summary>
        /// NciWrapper casts event_id to this enum only for logging. Its image and cancel checks
        /// compare raw integers equal to NciImageReady, NciDead and NciGuiVisibility.
        /// </summary>
        public enum NciStatus
        {
            NciImageReady = 1,
            NciImageProcessing = 2,
            NciOpen = 3,
            NciClose = 4,
            NciConfigure = 5,
            NciError = 6,
            NciTimeout = 7,
            NciDead = 8,
            NciLostConnection = 9,
            NciDeviceState = 10,
            NciGuiVisibility = 11
        }

        public enum ENciParamInterp
        {
            NciDefault = 0, 
            NciXmlUtf8 = 1, 
            NciXmlUtf16 = 2, 
            NciStringUtf8 = 3, 
            NciStringUtf16 = 4
        }

        /// <summary>
        /// NciWrapper reads the datasize bytes at data as an ANSI string of datasize - 1
        /// characters.
        /// </summary>
        public struct NciEvent
        {
            public int event_id;
            public uint datasize;
            public IntPtr data;
        }
    }
}
