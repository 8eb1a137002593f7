/*
 * Scans only the top level of a directory for itero_export_*_vN.xml files, reads the Surface/Jaw
 * objects in each, and returns a case-insensitive map from bare file name to "Upper", "Lower" or
 * "Bite". GetFileNameToTemplateRegionMap runs the loop. ReadJawMappingsFromExportFile walks one
 * document's ExportedObjects, and ReadJawMappingFromObject filters one element and writes it into
 * a shared aggregation dictionary. That dictionary keeps each entry's export version, so a
 * higher-versioned export overrides a lower one; at equal versions, the file enumerated later
 * wins. Unreadable files are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Acquisition_Agent.Wrappers.ITero
{
	/// <summary>
	/// Builds a template-region dictionary from iTero ExportXml files in the extract directory.
	/// </summary>
	public static class ITeroExportHelper
	{
		/// <summary>
		/// Lookup is case-insensitive, so a JawId of "upper" still yields the canonical "Upper";
		/// any other JawId drops the object.
		/// </summary>
		private static readonly Dictionary<string, string> JawIdToTemplateRegion =
			new(StringComparer.OrdinalIgnoreCase)
			{
				{ "Upper",  "Upper"  },
				{ "Lower",  "Lower"  },
				{ "Bite",   "Bite"   }
			};

		/// <summary>
		/// Captures the digits of a trailing _v&lt;digits&gt;.xml, e.g. "itero_export_x_v12.xml"
		/// gives 12.
		/// </summary>
		private static readonly Regex ExportXmlVersionSuffix =
			new(@"_v(\d+)\.xml\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		private const string ObjectTypeSurface = "Surface";
		private const string SubTypeJaw = "Jaw";

		public static Dictionary<string, string> GetFileNameToTemplateRegionMap(string extractDirectory)
		{
			var aggregated =
				new Dictionary<string, FileVersionAndRegion>(StringComparer.OrdinalIgnoreCase);

			if (string.IsNullOrWhiteSpace(extractDirectory) || !Directory.Exists(extractDirectory))
			{
				return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			}

			var exportFiles = Directory.GetFiles(extractDirectory, "itero_export_*.xml", SearchOption.TopDirectoryOnly);
			foreach (string xmlPath in exportFiles)
			{
				int version = ParseVersionFromExportFileName(Path.GetFileName(xmlPath));
				// Files without a parsable version suffix are ignored entirely.
				if (version < 0)
				{
					continue;
				}

				// The aggregate is filled in place, so any entries added before an exception in
				// this file stay in it.
				try
				{
					ReadJawMappingsFromExportFile(xmlPath, version, aggregated);
				}
				catch (Exception ex)
				{
					Program.Logger.LogWarning("Couldn't parse iTero export metadata. " + xmlPath);
					Program.Logger.LogWarning(ex);
				}
			}

			// Drops the version bookkeeping and keeps only the region.
			var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var pair in aggregated)
			{
				result[pair.Key] = pair.Value.Region;
			}

			return result;
		}

		private static void ReadJawMappingsFromExportFile(
			string xmlPath,
			int fileVersion,
			Dictionary<string, FileVersionAndRegion> fileNameToFileVersionAndRegion)
		{
			XDocument doc = XDocument.Load(xmlPath, LoadOptions.None);
			XElement? root = doc.Root;
			XElement? exportedObjects = root?.Element("ExportedObjects");
			if (exportedObjects == null)
			{
				return;
			}

			foreach (XElement objectElement in exportedObjects.Elements("Object"))
			{
				ReadJawMappingFromObject(objectElement, fileVersion, fileNameToFileVersionAndRegion);
			}
		}

		private static void ReadJawMappingFromObject(
			XElement objectElement,
			int fileVersion,
			Dictionary<string, FileVersionAndRegion> fileNameToFileVersionAndRegion)
		{
			XAttribute? objectTypeAttribute = objectElement.Attribute("ObjectType");
			XAttribute? subTypeAttribute = objectElement.Attribute("SubType");
			XAttribute? jawIdAttribute = objectElement.Attribute("JawId");
			XAttribute? fileNameAttribute = objectElement.Attribute("FileName");

			if (objectTypeAttribute == null ||
				subTypeAttribute == null ||
				jawIdAttribute == null ||
				fileNameAttribute == null)
			{
				return;
			}

			if (!string.Equals(objectTypeAttribute.Value, ObjectTypeSurface, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			if (!string.Equals(subTypeAttribute.Value, SubTypeJaw, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			// Keys are bare names, so "scans/upper.stl" and "upper.stl" collide; a blank attribute
			// yields an empty name and is skipped.
			string fileName = Path.GetFileName(fileNameAttribute.Value.Trim());
			if (fileName.Length == 0)
			{
				return;
			}

			string jawIdKey = jawIdAttribute.Value.Trim();
			if (!JawIdToTemplateRegion.TryGetValue(jawIdKey, out string? region))
			{
				return;
			}

			if (fileNameToFileVersionAndRegion.TryGetValue(fileName, out FileVersionAndRegion existing))
			{
				// Ties overwrite. If v2 maps a.stl to Upper and v5 maps it to Lower, the result is
				// Lower whichever file is read first; with two v5 files, the one read last wins.
				if (fileVersion < existing.Version)
				{
					return;
				}
			}

			fileNameToFileVersionAndRegion[fileName] = new FileVersionAndRegion(fileVersion, region);
		}

		private static int ParseVersionFromExportFileName(string fileName)
		{
			Match m = ExportXmlVersionSuffix.Match(fileName);
			// Returning -1 also covers digit runs too long for an int.
			if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
			{
				return v;
			}

			return -1;
		}

		private readonly struct FileVersionAndRegion
		{
			public FileVersionAndRegion(int version, string region)
			{
				Version = version;
				Region = region;
			}

			public int Version { get; }
			public string Region { get; }
		}
	}
}
