// Stand-in for the Owandy libraries: the intraoral sensor (XRaySensor*) and the I-Max pan / 3D
// unit (PanOw3D_*). It behaves like working devices: the sensor is ready half a second after
// opening and has an 8-bit grey DIB two seconds later; the unit returns an 8-bit pan DIB in
// global memory, or with OWANDY_VOLUME=1 a volume that SaveVolume writes as DICOM slices
// (Slice0001.dcm ...). Calls return nonzero/true for success. OWANDY_DEVICES=0 makes the open and
// acquire calls fail.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Acquisition_Agent.StandIns;

namespace Acquisition_Agent.Wrappers.Owandy
{
    public static class OwandyLib
    {
        public struct IMaxImageInfo
        {
            public uint dwSize;
            public uint dwIsVolume;
            public IntPtr hDib;
            public uint dwBitsPerPixel2D;
            public uint dwBitsPerPixel3D;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct VolumeDicomInfo
        {
            public uint Size;
            public string Folder, FileName, PatientName, PatientID, BirthDate, Sex, MediaStorageSOPInstanceUID, StudyInstanceUID,
                SeriesInstanceUID, StudyID, AccessionNumber, AcquisitionDate, AcquisitionTime, InstitutionAddress,
                FrameOfReferenceUID, InstitutionName, ReferringPhysiciansName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 110, ArraySubType = UnmanagedType.LPStr)] public string[] rsrv;
        }

        private static Stopwatch _sensor;
        private static IntPtr _dib;

        private static bool Connected => StandIn.Devices("OWANDY") > 0;

        private static IntPtr NewDib(int width, int height)
        {
            if (_dib != IntPtr.Zero) Marshal.FreeHGlobal(_dib);
            var dib = StandIn.Dib8(width, height);
            _dib = Marshal.AllocHGlobal(dib.Length);
            Marshal.Copy(dib, 0, _dib, dib.Length);
            return _dib;
        }

        public static int XRaySensorOpen(IntPtr window)
        {
            if (!Connected) return 0;
            _sensor = Stopwatch.StartNew();
            return 1;
        }

        public static int XRaySensorGetSensorState() => _sensor?.ElapsedMilliseconds > 500 ? 2 : 1;

        public static int XRaySensorIsImageAvailable() => _sensor?.ElapsedMilliseconds > 2500 ? 1 : 0;

        public static IntPtr XRaySensorGetDIB() => NewDib(1000, 1400);

        public static int XRaySensorClose()
        {
            var wasOpen = _sensor != null;
            _sensor = null;
            return wasOpen ? 1 : 0;
        }

        public static bool PanOw3D_AcquireImageOrVolume(IntPtr window, int bitsPerPixel2D, int bitsPerPixel3D) => Connected;

        public static bool PanOw3D_GetImageOrVolume(ref IMaxImageInfo info)
        {
            info.dwIsVolume = Environment.GetEnvironmentVariable("OWANDY_VOLUME") == "1" ? 1u : 0u;
            info.hDib = info.dwIsVolume == 1 ? IntPtr.Zero : NewDib(2400, 1200);
            return true;
        }

        public static bool PanOw3D_SaveVolume(ref VolumeDicomInfo dicomInfo, ref IMaxImageInfo info)
        {
            if (info.dwIsVolume != 1) return false;
            StandIn.WriteVolume(dicomInfo.Folder, dicomInfo.FileName, dicomInfo.PatientID, dicomInfo.PatientName);
            return true;
        }

        public static bool PanOw3D_FinishLastAcquisition(object reserved) => true;
    }
}
