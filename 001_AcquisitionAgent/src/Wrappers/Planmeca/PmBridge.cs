/*
 * Declares entry points of a native imaging bridge library with its status codes and image-type
 * constants, plus two helpers. Every entry point except DxStart returns a short status, which
 * CheckPmBridgeReturn turns into an exception unless it equals PMB_OK. DxToothMaskToToothNumbers
 * converts a short-array tooth mask into tooth numbers via ToothUtility.UniversalToFdi.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GalneZo.Common;

namespace Acquisition_Agent.Wrappers.Planmeca
{
    public static class PmBridge
    {
        /// <summary>
        /// Status codes returned by the short-valued calls; only PMB_OK counts as success in
        /// CheckPmBridgeReturn.
        /// </summary>
        public const short PMB_OK = 0;
        public const short PMB_DX_NOT_RUNNING = 1;
        public const short PMB_PATIENT_NOT_FOUND = 3;
        public const short PMB_DX_BUSY = 9;
        public const short PMB_WRITE_IMAGE_FAILED = 14;

        public const int DX_IT_PAN = 0;
        public const int DX_IT_CEPH = 1;
        public const int DX_IT_INTRA = 2;
        public const int DX_IT_INTRACAM = 3;
        public const int DX_IT_TWAIN = 4;
        public const int DX_IT_CR_SCANNER = 5;
        public const int DX_IT_CR = 6;
        public const int DX_IT_CBCT = 7;
        public const int DX_IT_SURFACE_MODEL = 8;
        public const int DX_IT_BINARY = 9;
        public const int DX_IT_SMARTPAN = 10;
        public const int DX_IT_PLANSCAN = 11;
        public const int DX_IT_ORTHO_CASE = 12;

        /// <summary>
        /// Unlike the other entry points it returns a 64-bit value rather than a short status, so
        /// it cannot be passed to CheckPmBridgeReturn without a cast.
        /// </summary>
        [DllImport("PmBridge.dll", EntryPoint = "DxStart", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern UInt64 DxStart();

        /// <summary>
        /// The image count is written back through the ref struct, which wraps a single short so
        /// the native side receives a pointer to it.
        /// </summary>
        [DllImport("PmBridge.dll", EntryPoint = "DxSelectPatient_Ext", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxSelectPatient_Ext(string strID, ref ImageCount pnImageCount);

        /// <summary>
        /// Patient ID and birth date go as raw byte arrays that the caller encodes, while the names
        /// and doctor go as UTF-16 strings; ExactSpelling stops the runtime from looking for other
        /// name variants.
        /// </summary>
        [DllImport("PmBridge.dll", EntryPoint = "DxInsertPatientW", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxInsertPatientW(
            [MarshalAs(UnmanagedType.LPArray)] byte[] bytePatientIDAscii,
            [MarshalAs(UnmanagedType.LPWStr)] string wszFamilyName,
            [MarshalAs(UnmanagedType.LPWStr)] string wszFirstName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] byteBirthDateAscii,
            [MarshalAs(UnmanagedType.LPWStr)] string wszDoctor);

        [DllImport("PmBridge.dll", EntryPoint = "DxUpdatePatientW", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxUpdatePatientW(
            [MarshalAs(UnmanagedType.LPArray)] byte[] bytePatientIDAscii,
            [MarshalAs(UnmanagedType.LPWStr)] string wszFamilyName,
            [MarshalAs(UnmanagedType.LPWStr)] string wszFirstName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] byteBirthDateAscii,
            [MarshalAs(UnmanagedType.LPWStr)] string wszDoctor);

        [DllImport("PmBridge.dll", EntryPoint = "DxDeselectPatient", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxDeselectPatient();

        [DllImport("PmBridge.dll", EntryPoint = "DxSetWindowPlacement", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxSetWindowPlacement(UInt32 nImageID);

        [DllImport("PmBridge.dll", EntryPoint = "DxSelectRmxModule", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxSelectRmxModule(int nModule);

        [DllImport("PmBridge.dll", EntryPoint = "DxExit", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxExit();

        /// <summary>
        /// Both lParams and arrToothMask are passed by reference as single values, so the native
        /// side gets the address of the caller's variable.
        /// </summary>
        [DllImport("PmBridge.dll", EntryPoint = "DxInquireImage", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxInquireImage(short index,  ref int lParams, ref short arrToothMask);

        /// <summary>
        /// The output file name is passed as a byte array the caller prepares, not as a string.
        /// </summary>
        [DllImport("PmBridge.dll", EntryPoint = "DxGetOverviewImageByID", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxGetOverviewImageByID(
            int nImageID,
            short nFileFormat,
            [MarshalAs(UnmanagedType.LPArray)] byte[] byteFileName);

        /// <summary>
        /// nConvertTo8bit and nEnhance are short flags passed straight through; the file name uses
        /// the same byte-array form as DxGetOverviewImageByID.
        /// </summary>
        [DllImport("PmBridge.dll", EntryPoint = "DxGetImageByID", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxGetImageByID(
            int nImageID,
            short nConvertTo8bit,
            short nEnhance,
            short nFileFormat,
            [MarshalAs(UnmanagedType.LPArray)] byte[] byteFileName);

        [DllImport("PmBridge.dll", EntryPoint = "DxOpenImage", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern short DxOpenImage(short nIndex, int nImageID);

        /// <summary>
        /// Example: CheckPmBridgeReturn("DxSelectPatient_Ext", 3) throws "PmBridge
        /// DxSelectPatient_Ext returned 3", while 0 returns silently.
        /// </summary>
        public static void CheckPmBridgeReturn(string functionName, short returnCode)
        {
            if (returnCode != PMB_OK)
                throw new Exception($"PmBridge {functionName} returned {returnCode}");
        }

        /// <summary>
        /// Index 0 of the mask is skipped, and each non-zero slot i adds one tooth. Before
        /// UniversalToFdi, slots 1 to 8 are reversed to universal 9 - i, slots 17 to 24 become 41 -
        /// i, and all other slots pass through as i. For example, slot 1 gives universal 8, slot 17
        /// gives 24, and slot 10 stays 10. Output order follows the mask indices.
        /// </summary>
        public static int[] DxToothMaskToToothNumbers(short[] toothMask)
        {
            var toothNumbers = new List<int>();

            for (int i = 1; i < toothMask.Length; i++)
            {
                if (toothMask[i] != 0)
                {
                    if (i < 9)
                    {
                        toothNumbers.Add(ToothUtility.UniversalToFdi(9 - i, true));
                    }
                    else if (i > 16 && i < 25)
                    {
                        toothNumbers.Add(ToothUtility.UniversalToFdi(16 + (25 - i), true));
                    }
                    else
                    {
                        toothNumbers.Add(ToothUtility.UniversalToFdi(i, true));
                    }
                }
            }
            return toothNumbers.ToArray();
        }

        /// <summary>
        /// A C# struct has sequential layout by default, so the native side sees just one 16-bit
        /// count.
        /// </summary>
        public struct ImageCount
        {
            public short nImageCount;
        }
    }
}
