/*
 * Drives an imaging application through two shared static objects from the JMPATIENTINFOLib and
 * JMACCESSIMAGELib libraries. PatientInfo opens, creates or updates a patient and opens a single
 * image; AccessImage lists a patient's images and copies one out as a bitmap. Each patient call
 * sets strPatientID and strPatientInformation, plus strImageUID when opening an image, then
 * invokes a method and reads the outcome through GetDixelError. Patient IDs always pass through
 * TrimPatientID first, so lookup and creation use the same key. A non-zero result code surfaces as
 * a plain Exception that carries the code and text.
 */
using Agent.Common.Models;
using IniParser;
using IniParser.Parser;
using JMACCESSIMAGELib;
using JMPATIENTINFOLib;
using System;
using System.Collections.Generic;
using Extensions = GalneZo.Common.Extensions;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Wrappers.IDixel
{
    public class IDixelWrapper
    {
        /// <summary>
        /// FindImageInfo and TransferImageFile both receive this folder, and RetrieveDiagnostic
        /// creates and removes its temporary bitmap here.
        /// </summary>
        public static readonly string ImageFolderPath = Path.Combine(Path.GetTempPath(), "IDixel");

        /// <summary>
        /// Shared by every patient call. Inputs are assigned as properties before each call, and
        /// outcomes are read back from strInformationFrom3DX afterwards.
        /// </summary>
        private static readonly IPatientInfo PatientInfo = new PatientInfoClass();

        private static readonly IAccessImage AccessImage = new AccessImageClass();

        /// <summary>
        /// Maps each number from 1 through 52 in an image's part string to the tooth number
        /// returned to callers. For example, 9 gives 41 and 33 gives 51. Any number outside these
        /// keys makes GetDixelTeeth throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<int, int> ToothNumberDictionary = new Dictionary<int, int>
        {
            {1, 11},
            {2, 12},
            {3, 13},
            {4, 14},
            {5, 15},
            {6, 16},
            {7, 17},
            {8, 18},
            {9, 41},
            {10, 42},
            {11, 43},
            {12, 44},
            {13, 45},
            {14, 46},
            {15, 47},
            {16, 48},
            {17, 21},
            {18, 22},
            {19, 23},
            {20, 24},
            {21, 25},
            {22, 26},
            {23, 27},
            {24, 28},
            {25, 31},
            {26, 32},
            {27, 33},
            {28, 34},
            {29, 35},
            {30, 36},
            {31, 37},
            {32, 38},
            {33, 51},
            {34, 52},
            {35, 53},
            {36, 54},
            {37, 55},
            {38, 81},
            {39, 82},
            {40, 83},
            {41, 84},
            {42, 85},
            {43, 61},
            {44, 62},
            {45, 63},
            {46, 64},
            {47, 65},
            {48, 71},
            {49, 72},
            {50, 73},
            {51, 74},
            {52, 75}
        };

        /// <summary>
        /// Opens the patient, creating it when the first open reports code 989, and throws unless
        /// the final reported code is 0.
        /// </summary>
        public static void OpenOrCreateDixelPatient(AcquisitionParameters parameters)
        {
            PatientInfo.strPatientID = TrimPatientID(parameters.PreferredPatientId);
            PatientInfo.strPatientInformation = CreatePatientInfo(parameters.FirstName, parameters.LastName, parameters.DateOfBirth, parameters.Gender);

            var error = TryOpenPatient();
            if (error.ErrorCode == 989)
            {
                PatientInfo.CreatePatient();
                // If creation reports 990, ChangePatient runs with the same ID and information
                // still set. Other creation codes are not checked, because the reopen below
                // replaces error.
                error = GetDixelError();

                if (error.ErrorCode == 990)
                {
                    PatientInfo.ChangePatient();
                }

                error = TryOpenPatient();
            }

            if (error.ErrorCode != 0)
            {
                throw new Exception($"Unable to create or open patient! {error}");
            }
        }

        public static IDixelImage[] RetrieveImageInfo(string patientId)
        {
            var tempPatientId = TrimPatientID(patientId);
            var result = AccessImage.FindImageInfo("0", tempPatientId, 0, ImageFolderPath);
            if (result != 0)
            {
                throw new Exception($"Unable to retrieve Image Information from IDixel! Error: {result}");
            }

            var imageList = new List<IDixelImage>();
            // Studies, modalities and images are 1-based. Each level stops at the first index
            // whose getter returns null, so an empty level adds no entries instead of failing.
            for (var i = 1; AccessImage.dsptchPatientCaseInfoGroup.get_sStudyInfo(i) != null; i++)
            {
                for (var j = 1; AccessImage.dsptchPatientCaseInfoGroup.get_sStudyInfo(i).get_sModality(j) != null; j++)
                {
                    for (var k = 1; AccessImage.dsptchPatientCaseInfoGroup.get_sStudyInfo(i).get_sModality(j).get_sImageInfo(k) != null; k++)
                    {
                        imageList.Add(new IDixelImage
                        {
                            ImageId = AccessImage.dsptchPatientCaseInfoGroup.get_sStudyInfo(i).get_sModality(j).get_sImageInfo(k).lpszUID,
                            ToothNumbers = GetDixelTeeth(AccessImage.dsptchPatientCaseInfoGroup.get_sStudyInfo(i).get_sModality(j).get_sImageInfo(k).lpszPart)
                        });
                    }
                }
            }

            return imageList.ToArray();
        }

        public static Image RetrieveDiagnostic(string guid)
        {
            var tempImageFilePath = Path.Combine(ImageFolderPath, "IDixelImage.bmp");
            // Removing a leftover file first ensures that an older bitmap is never loaded in place
            // of this transfer's output.
            if (File.Exists(tempImageFilePath))
            {
                File.Delete(tempImageFilePath);
            }

            var result = AccessImage.TransferImageFile(guid, ImageFolderPath, "IDixelImage.bmp", 1, 0);
            if (result != 0)
            {
                throw new Exception($"Unable to transfer IDixel image! Error: {result}");
            }

            var image = Image.Load(tempImageFilePath);

            // The decoded image no longer needs the file. If Image.Load throws, the file stays
            // until the next call removes it.
            File.Delete(tempImageFilePath);

            return image;
        }

        public static void OpenIDixelImage(OpenImage openImage)
        {
            PatientInfo.strPatientID = TrimPatientID(openImage.PreferredPatientId);
            PatientInfo.strPatientInformation = CreatePatientInfo(openImage.FirstName, openImage.LastName, openImage.DateOfBirth, openImage.Gender);
            PatientInfo.strImageUID = openImage.BridgeKey;

            PatientInfo.OpenPatientWithImageUID();

            var dixelError = GetDixelError();
            if (dixelError.ErrorCode != 0)
            {
                throw new Exception($"Unable to open patient image! {dixelError}");
            }
        }

        /// <summary>
        /// Keeps only letters and digits, then takes the last 12 of them. For example,
        /// "PAT-0001-2345-6789" becomes "PAT000123456789" (15 characters), which is cut to
        /// "000123456789". A null ID throws NullReferenceException.
        /// </summary>
        public static string TrimPatientID(string patientId)
        {
            var tempPatientId = new string(Array.FindAll(patientId.ToCharArray(), char.IsLetterOrDigit));
            if (tempPatientId.Length <= 12)
            {
                return tempPatientId;
            }

            return tempPatientId.Substring(tempPatientId.Length - 12, 12);
        }

        /// <summary>
        /// Builds newline-separated key=value lines. The epoch-millisecond birthday becomes
        /// yyyyMMdd, or an empty value when absent. Gender is lowercased, so a null gender throws.
        /// </summary>
        private static string CreatePatientInfo(string firstName, string lastName, long? birthday, string gender)
        {
            var patientDob = birthday.HasValue ? Extensions.ToDateTimeFromEpochMilliseconds(birthday.Value).ToString("yyyyMMdd", CultureInfo.InvariantCulture) : string.Empty;

            return $"PatientName_Alphabet_Given={firstName}\nPatientName_Alphabet_Family={lastName}\nPatient_DateOfBirth={patientDob}\nPatient_Sex={gender.ToLower()}";
        }

        /// <summary>
        /// Repeats OpenPatient every 250 ms while the reported code is 996. Returns the last error
        /// once another code appears or 30 seconds have passed.
        /// </summary>
        private static IDixelError TryOpenPatient()
        {
            var start = DateTime.Now;
            PatientInfo.OpenPatient();


            var error = GetDixelError();
            while (error.ErrorCode == 996)
            {
                // The elapsed check runs before sleeping, so the last attempt can start about 250
                // ms after the 30-second mark.
                if (DateTime.Now - start > TimeSpan.FromSeconds(30))
                {
                    break;
                }

                Thread.Sleep(250);
                PatientInfo.OpenPatient();
                error = GetDixelError();
            }

            return error;
        }

        /// <summary>
        /// Splits a comma-separated list such as "3,9" into [13, 41]. Null or empty input gives an
        /// empty array; a non-numeric or unmapped entry throws.
        /// </summary>
        private static int[] GetDixelTeeth(string toothNumberString)
        {
            if (string.IsNullOrEmpty(toothNumberString))
            {
                return new int[0];
            }

            var dixelTeethStrings = toothNumberString.Split(',');
            var dixelTeeth = new int[dixelTeethStrings.Length];
            for (var i = 0; i < dixelTeeth.Length; i++)
            {
                dixelTeeth[i] = ToothNumberDictionary[int.Parse(dixelTeethStrings[i])];
            }

            return dixelTeeth;
        }

        /// <summary>
        /// strInformationFrom3DX holds INI text with keys outside any section, which is why
        /// AllowKeysWithoutSection is enabled and values come from Global. int.Parse throws if
        /// ErrorCode is not a number.
        /// </summary>
        private static IDixelError GetDixelError()
        {
            var parser = new IniDataParser();
            parser.Configuration.AllowKeysWithoutSection = true;
            var data = parser.Parse(PatientInfo.strInformationFrom3DX);

            return new IDixelError
            {
                ErrorCode = int.Parse(data.Global["ErrorCode"]),
                ErrorTitle = data.Global["ErrorTitle"],
                ErrorContents = data.Global["ErrorContents"]
            };
        }

        private class IDixelError
        {
            public int ErrorCode;
            public string ErrorTitle;
            public string ErrorContents;

            public override string ToString()
            {
                return $"Code: {ErrorCode}, Title: {ErrorTitle}, Contents: {ErrorContents}";
            }
        }

        /// <summary>
        /// One RetrieveImageInfo entry: the image's lpszUID, plus its lpszPart numbers mapped
        /// through ToothNumberDictionary.
        /// </summary>
        public class IDixelImage
        {
            public string ImageId;
            public int[] ToothNumbers;
        }
    }
}
