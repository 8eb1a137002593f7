using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace Acquisition_Agent.Wrappers.AirTechniques
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public static class VistaScan
    {
        /// <summary>
        /// Field order and types must match the native layout exactly. The string fields are
        /// fixed-size ANSI buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ImageInfo
        {
            public int Sizeof;
            public int Pixel_X;
            public int Pixel_Y;
            public int Res_X;
            public int Res_Y;
            public byte Grauwerte;
            public int Start_Slot;
            public byte Slot;
            public ushort time_year;
            public byte time_month;
            public byte time_day;
            public byte time_h;
            public byte time_m;
            public byte time_s;
            /// <summary>
            /// Strings longer than SizeConst - 1 characters are truncated when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string SN;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Res;
            public byte Rotation;
            public int Pixelsize;
            public float Scale;
            public ushort MaxPix;
            public ushort AvgPix;
            public byte ParamNr;
            public ushort MaxPixValue;
            public UInt64 ExtensionSize;
        }

        /// <summary>
        /// Bit layout of the status word. NumImages is a mask for a count in the low 8 bits, not a
        /// single flag, e.g. (status &amp; NumImages) gives the number of stored images.
        /// </summary>
        [Flags]
        public enum VistaStatus : uint
        {
            NumImages = 0x000000FF,
            Slot1 = 0x00000100,
            Slot2 = 0x00000200,
            Slot3 = 0x00000400,
            Slot4 = 0x00000800,
            Reserved1 = 0x0000F000,
            LED1Green = 0x00010000,
            LED1Red = 0x00020000,
            LED2Green = 0x00040000,
            LED2Red = 0x00080000,
            LED3Green = 0x00100000,
            LED3Red = 0x00200000,
            LED4Green = 0x00400000,
            LED4Red = 0x00800000,
            PrescanAvail = 0x01000000,
            Transport = 0x02000000,
            Activated = 0x04000000,
            DataAvail = 0x08000000,
            Reserved2 = 0x10000000,
            RAMHalfFull = 0x20000000,
            RAMFull = 0x40000000,
            Error = 0x80000000,
        }
        
        // Find the Vista Scan params
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_Paramcount();

        /// <summary>
        /// The caller supplies the StringBuilder, and its capacity limits the name that can be
        /// returned.
        /// </summary>
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_Paramname(StringBuilder name, int paramNumber);

        // Open Call: open the scanner and find scanner hardware parameters
        // The selected scan settings and the scanner hardware parameter must match.
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Open_Scanner(int paramNumber);

        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Close_Scanner();

        // Activation of the scanner.
        // Actuation of the belt drive and the laser light barrier
        // Belt drive runs now in standby.
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Aktivate_Scanner();

        //Occupancy of the belt drive speed. Speed can be optimized separately for each application 0 = Default.
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Run_Beltdrive(Byte speed);

        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Deaktivate_Scanner();

        //Determination of the scanner and imager status
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_Status();

        /// <summary>
        /// The length chosen here sets how long the lines returned by Get_Prescanline are.
        /// </summary>
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Set_Prescanmode(int length);

        /**
          Prescankanal is a pointer to 32-bit line as uint8_t * prescanbuf or from 32-bit int vector prescanbuf. The line length depends
          can vary depending on the selected prescan length.
          The address must (short) be .. There is NULL value of the INT return data
          no prescanline
          >0, prescanline Transmission was successful and the return value corresponds to the length of the kan # 228 line
         **/
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_Prescanline(IntPtr scanline);

        //Name from the last recorded image 
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_ImageName(StringBuilder name);

        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_ImageInfo(ref ImageInfo imageInfo, string name);

        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Delete_Image(string name);

        /// <summary>
        /// The image buffer is allocated by the caller and must be large enough for the image; the
        /// sizes come from Get_ImageInfo.
        /// </summary>
        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Read_DiskImage(IntPtr image, string name);

        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Set_ImageExtraHeader(UInt64 extensionSize, IntPtr extraHeader);

        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Opt_ImageGreyscale(IntPtr image, int width, int height,
            int limitLow, int limitHigh, int type);

        [DllImport("VistaScan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Invert_Image(IntPtr image, int width, int height);
    }
}
