using System;
using System.IO;
using System.IO.Compression;

namespace Agent.Common
{
	/// <summary>
	/// A static class for general utility methods.
	/// </summary>
	public static class Utility
	{
		/// <summary>
		/// Truncates a string if is exceeds the maximum allowed length.
		/// </summary>
		/// <param name="input">The input string to evaluate.</param>
		/// <param name="maxLength">The maximum length allowed for the string.</param>
		/// <returns>The truncated string, or the original string if not truncated.</returns>
		public static string Truncate(string input, int maxLength)
		{
			// Null and empty input both yield an empty string, so callers never get null back.
			if (string.IsNullOrEmpty(input))
			{
				return string.Empty;
			}

			// Clamping to the input length keeps Substring from throwing when the string is
			// already short enough.
			maxLength = Math.Min(input.Length, maxLength);

			return input.Substring(0, maxLength);
		}

		/// <summary>
		/// Gets whether a file is locked for reading/writing.
		/// </summary>
		/// <param name="fileName">The full path of the file to check if locked.</param>
		/// <returns>True if the file is locked, otherwise returns false.</returns>
		public static bool IsFileLocked(string fileName)
		{
			FileInfo file = new FileInfo(fileName);
			FileStream stream = null;

			try
			{
				// Opening with shared read access detects writers holding the file; any
				// IOException, including a missing file, is reported as locked.
				stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (IOException)
			{
				return true;
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
				}
			}

			return false;
		}

		/// <summary>
		/// Decompresses a byte array.
		/// </summary>
		/// <param name="input">The byte array to decompress.</param>
		/// <returns>The decompressed byte array.</returns>
		public static byte[] DecompressBytes(byte[] input)
		{
			using (MemoryStream inputStream = new MemoryStream(input))
			{
				using (MemoryStream outputStream = new MemoryStream())
				{
					using (GZipStream decompressStream = new GZipStream(inputStream, CompressionMode.Decompress))
					{
						// The buffer size only limits each read; the loop continues until Read
						// returns zero, so any size gives the same output.
						byte[] bytes = new byte[4069];
						int length;
						do
						{
							length = decompressStream.Read(bytes, 0, 4069);
							if (length > 0)
							{
								outputStream.Write(bytes, 0, length);
							}
						}
						while (length > 0);
					}

					return outputStream.ToArray();
				}
			}
		}
	}
}
