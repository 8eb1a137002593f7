/*
 * Runs a native 2D/3D acquisition library's calls on the main form's UI thread: each method, when
 * called off that thread, re-invokes itself through Program.MainForm.Invoke and returns that
 * result. The static ImageInfo is shared: AcquireImageOrVolume creates it, GetImageOrVolume fills
 * it by reference, and SaveVolume passes it along with patient DICOM details, so those calls must
 * run in that order.
 */
using System;

using GalneZo.Common;

namespace Acquisition_Agent.Wrappers.Owandy
{
	public static class OwandyWrapper
	{
		public static OwandyLib.IMaxImageInfo ImageInfo;

		public static bool AcquireImageOrVolume()
		{
			if (Program.MainForm.InvokeRequired)
				return (bool)Program.MainForm.Invoke(new Func<bool>(AcquireImageOrVolume));

			//The structure size is assumed to be the first 32bit value in the struct buffer, followed by (in this case) 8=2D (not used), 12=3D
			ImageInfo = new OwandyLib.IMaxImageInfo()
			{
				dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(OwandyLib.IMaxImageInfo)),
				dwBitsPerPixel2D = 8,
				dwBitsPerPixel3D = 12
			};
			// The native call gets the main form's window handle and the 8 and 12 bit depths just
			// stored in ImageInfo.
			return OwandyLib.PanOw3D_AcquireImageOrVolume(Program.MainForm.Handle, (int)ImageInfo.dwBitsPerPixel2D, (int)ImageInfo.dwBitsPerPixel3D);
		}

		public static bool GetImageOrVolume()
		{
			if (Program.MainForm.InvokeRequired)
				return (bool)Program.MainForm.Invoke(new Func<bool>(GetImageOrVolume));

			return OwandyLib.PanOw3D_GetImageOrVolume(ref ImageInfo);
		}

		public static bool SaveVolume(string dicomFolder, Agent.Common.Models.AcquisitionParameters parameters)
		{
			if (Program.MainForm.InvokeRequired)
				return (bool)Program.MainForm.Invoke(new Func<string, Agent.Common.Models.AcquisitionParameters, bool>(SaveVolume), new object[] { dicomFolder, parameters });

			// Formatted as eight yyyyMMdd digits after ToDateTimeFromEpochMilliseconds; a null
			// DateOfBirth gives an empty string.
			string birthDate = parameters.DateOfBirth != null ? parameters.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd") : String.Empty;

			string sex;
			// Matching is exact and case-sensitive, so "male", null or any other value gives "O".
			switch (parameters.Gender)
			{
				case "Male":
					sex = "M";
					break;

				case "Female":
					sex = "F";
					break;

				default:
					sex = "O";
					break;
			}

			// Sixteen digits down to hundredths of a second; the three UIDs below share it and
			// differ only in the suffixes .1, .2 and .3.
			string uidStamp = DateTime.Now.ToString("yyyyMMddHHmmssff", System.Globalization.CultureInfo.InvariantCulture);

			var volumeDicomInfo = new OwandyLib.VolumeDicomInfo()
			{
				Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(OwandyLib.VolumeDicomInfo)),
				Folder = dicomFolder,
				FileName = "Slice",
				PatientName = parameters.FirstName + " " + parameters.LastName,
				PatientID = parameters.PreferredPatientId,
				BirthDate = birthDate,
				Sex = sex,
				//Optional for Pan3D, but required for IMAX 3D
				MediaStorageSOPInstanceUID = "1.0.000.0.0.0000000.0.0000." + uidStamp + ".1",
				StudyInstanceUID = "1.0.000.0.0.0000000.0.0000." + uidStamp + ".2",
				SeriesInstanceUID = "1.0.000.0.0.0000000.0.0000." + uidStamp + ".3",
				StudyID = "",
				AccessionNumber = String.Empty,
				AcquisitionDate = String.Empty,
				AcquisitionTime = String.Empty,
				InstitutionAddress = String.Empty,
				FrameOfReferenceUID = String.Empty,
				InstitutionName = String.Empty,
				ReferringPhysiciansName = String.Empty,
				rsrv = new String[110] // the "reserved" block of the structure, presently not used.
			};
			// The reserved array starts as 110 nulls; each becomes an empty string before the
			// struct reaches native code.
			for (int i = 0; i < volumeDicomInfo.rsrv.Length; i++)
				volumeDicomInfo.rsrv[i] = string.Empty;

			return OwandyLib.PanOw3D_SaveVolume(ref volumeDicomInfo, ref ImageInfo);
		}

		public static bool FinishLastAcquisition()
		{
			if (Program.MainForm.InvokeRequired)
				return (bool)Program.MainForm.Invoke(new Func<bool>(FinishLastAcquisition));

			return OwandyLib.PanOw3D_FinishLastAcquisition(null);
		}
	}
}
