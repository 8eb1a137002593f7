using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Acquisition_Agent.Win32;

namespace Acquisition_Agent.Wrappers.Sidexis
{
    /// <summary>
    /// SLIDA mailbox exchange with SIDEXIS. Each record is a 2-byte little-endian length (whole
    /// record), a type letter, NUL-separated fields and CR LF. Requests are appended to the SIDEXIS
    /// mailbox; SIDEXIS answers with 'I' records (image transfers) in the agent mailbox.
    /// </summary>
    public static class Slida
    {
        private const string DateFormat = "dd.MM.yyyy";

        public class ImageTransfer
        {
            public string CardId { get; set; }
            public string ImageNumber { get; set; }
            public string ImageType { get; set; }
            /// <summary>
            /// Relative to AgentSettings.AgentMailboxPath: an image, a .dcm file or a folder of them.
            /// </summary>
            public string ImageFile { get; set; }
        }

        public static string PatientIdToCardId(string patientId)
        {
            return patientId.Trim();
        }

        /// <summary>
        /// Creates or updates the patient in SIDEXIS.
        /// </summary>
        public static void WriteN(string lastName, string firstName, DateTime dateOfBirth, string cardId)
        {
            Write('N', lastName, firstName, dateOfBirth.ToString(DateFormat), cardId);
        }

        /// <summary>
        /// Selects the patient in SIDEXIS and shows the image with the given number ("0" for none).
        /// </summary>
        public static void WriteA(string lastName, string firstName, DateTime dateOfBirth, string cardId, string imageNumber)
        {
            Write('A', lastName, firstName, dateOfBirth.ToString(DateFormat), cardId, imageNumber);
        }

        /// <summary>
        /// Asks SIDEXIS for an exposure of the category, with the teeth space-separated.
        /// </summary>
        public static void WriteX(string lastName, string firstName, DateTime dateOfBirth, string cardId, string category, int[] toothNumbers)
        {
            Write('X', lastName, firstName, dateOfBirth.ToString(DateFormat), cardId, category, string.Join(" ", toothNumbers ?? new int[0]));
        }

        private static void Write(char type, params string[] fields)
        {
            var body = Encoding.Default.GetBytes(type + string.Join("\0", fields) + "\0\r\n");
            var length = body.Length + 2;

            using (var stream = new FileStream(Path.Combine(AgentSettings.SlidaMailboxPath, AgentSettings.SlidaMailboxFile), FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                stream.WriteByte((byte)length);
                stream.WriteByte((byte)(length >> 8));
                stream.Write(body, 0, body.Length);
            }
        }

        /// <summary>
        /// Starts SIDEXIS, or brings the running one to the front.
        /// </summary>
        public static void ActivateSidexis()
        {
            var executable = Path.Combine(AgentSettings.SidexisPath, "SIDEXIS4.exe");
            var process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)).FirstOrDefault();

            if (process == null)
            {
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false });
            }
            else if (process.MainWindowHandle != IntPtr.Zero)
            {
                User32.SetForegroundWindowEx(process.MainWindowHandle);
            }
        }

        /// <summary>
        /// Takes the image transfers out of the agent mailbox and empties it. While SIDEXIS holds
        /// the file, nothing is returned and the next call tries again.
        /// </summary>
        public static List<ImageTransfer> ReadMailbox()
        {
            var transfers = new List<ImageTransfer>();
            var mailbox = Path.Combine(AgentSettings.AgentMailboxPath, AgentSettings.AgentMailboxFile);
            byte[] data;

            try
            {
                using (var stream = new FileStream(mailbox, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    stream.SetLength(0);
                }
            }
            catch (IOException)
            {
                return transfers;
            }

            for (var position = 0; position + 5 <= data.Length;)
            {
                var length = data[position] | data[position + 1] << 8;
                var fields = Encoding.Default.GetString(data, position + 3, length - 5).Split('\0');

                // I: last name, first name, birth date, card id, image number, image type, file.
                if (data[position + 2] == 'I' && fields.Length >= 7)
                {
                    transfers.Add(new ImageTransfer { CardId = fields[3], ImageNumber = fields[4], ImageType = fields[5], ImageFile = fields[6] });
                }

                position += length;
            }

            return transfers;
        }
    }
}
