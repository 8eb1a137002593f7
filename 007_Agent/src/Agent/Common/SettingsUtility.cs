/*
 * Maps settings between an IniParser IniData model and typed values so that preferences can be
 * kept in an INI file. Generic values are found through attributes on a property of a given type:
 * SettingSectionAttribute names the section, and SettingDefaultAttribute supplies fallback text. A
 * TypeConverter turns that text into the property's type and back using invariant culture. The
 * remaining method pairs handle per-device entries: JPEG compression and alternate button flags
 * are stored as device-name keys in fixed sections, while image filter parameters get one section
 * per device. Every method works on the IniData passed in and does no file input or output.
 */
using IniParser;
using IniParser.Model;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Agent.Common
{
    public static class SettingsUtility
    {
        /// <summary>
        /// Section whose keys are trimmed device names, with JPEG compression flags written as
        /// "True" or "False".
        /// </summary>
        const string JpegSection = "Jpeg Compression";

        /// <summary>
        /// Section holding one trimmed device-name key per device with its alternate button flag,
        /// in the same form as JpegSection.
        /// </summary>
        const string AlternateSection = "Alternate Button Workflow";

        /// <summary>
        /// Finds propertyName on parentType by reflection and returns its stored text converted to
        /// the property's type. Reading also seeds the data: a missing section or key is added with
        /// the default text, so saving afterwards writes every property that was read. If the
        /// stored text does not convert, the default text is converted instead. For a bool property
        /// with default "False" and stored text "maybe", the result is false. If the default text
        /// also fails to convert, that exception leaves the method.
        /// </summary>
        public static object ReadPropertyValue(IniData iniData, string propertyName, Type parentType)
        {
            PropertyInfo info = parentType.GetProperty(propertyName);
            TypeConverter converter = TypeDescriptor.GetConverter(info.PropertyType);
            if (converter == null)
            {
                throw new Exception("A TypeConverter does not exist for this property type.");
            }

            // Without a SettingDefaultAttribute the default text is the empty string, and that is
            // what gets stored for a new key.
            string section = null;
            string value = string.Empty;
            // Only attributes on the property itself are inspected (inherit is false). Neither
            // attribute type allows multiple instances, so at most one section and one default are
            // found.
            object[] attributes = info.GetCustomAttributes(false);
            foreach (object attribute in attributes)
            {
                if (attribute is SettingSectionAttribute)
                {
                    section = ((SettingSectionAttribute)attribute).Section;
                }
                else if (attribute is SettingDefaultAttribute)
                {
                    value = ((SettingDefaultAttribute)attribute).Value;
                }
            }

            // The section is mandatory, and this check runs before iniData is touched, so a
            // property without one leaves the data unchanged.
            if (string.IsNullOrEmpty(section))
            {
                throw new Exception("The property does not have a settings section defined.");
            }

            if (!iniData.Sections.ContainsSection(section))
            {
                iniData.Sections.AddSection(section);
            }
            // An existing key keeps its stored text, even if that text is empty; the default is
            // written only when the key is absent.
            if (!iniData.Sections[section].ContainsKey(propertyName))
            {
                iniData.Sections[section].AddKey(propertyName, value);
            }

            string iniValue = iniData[section][propertyName];
            object convertedValue;
            try
            {
                // Invariant culture keeps text such as "1.5" readable regardless of the machine's
                // regional settings, and it matches what WritePropertyValue produces.
                convertedValue = converter.ConvertFromInvariantString(iniValue);
            }
            catch (Exception)
            {
                convertedValue = converter.ConvertFromInvariantString(value);
            }

            // A converter can return null without throwing, for example for empty text on a
            // nullable type; that case is reported as an error instead of being returned.
            if (convertedValue == null)
            {
                throw new Exception("Could not read preference value. Possible invalid default value.");
            }

            return convertedValue;
        }

        /// <summary>
        /// Counterpart of ReadPropertyValue: formats value with the property's converter in
        /// invariant culture and stores it under the property's section, creating the section and
        /// key when needed. The value is converted before anything else, so a value the converter
        /// rejects raises an exception without changing iniData. SettingDefaultAttribute plays no
        /// part here.
        /// </summary>
        public static void WritePropertyValue(IniData iniData, string propertyName, Type parentType, object value)
        {
            PropertyInfo info = parentType.GetProperty(propertyName);
            TypeConverter converter = TypeDescriptor.GetConverter(info.PropertyType);
            if (converter == null)
            {
                throw new Exception("A TypeConverter does not exist for this property type.");
            }

            string newValue = converter.ConvertToInvariantString(value);

            string section = null;
            object[] attributes = info.GetCustomAttributes(false);
            foreach (object attribute in attributes)
            {
                if (attribute is SettingSectionAttribute)
                {
                    section = ((SettingSectionAttribute)attribute).Section;
                }
            }

            if (string.IsNullOrEmpty(section))
            {
                throw new Exception("The property does not have a settings section defined.");
            }

            if (!iniData.Sections.ContainsSection(section))
            {
                iniData.Sections.AddSection(section);
            }
            if (!iniData.Sections[section].ContainsKey(propertyName))
            {
                // The key is added without a value and filled on the next line, which also
                // overwrites any text already stored.
                iniData.Sections[section].AddKey(propertyName);
            }
            iniData[section][propertyName] = newValue;
        }

        /// <summary>
        /// Returns true when the device has no entry, so compression is on by default. bool.Parse
        /// accepts "True" or "False" in any letter case and throws FormatException for other text.
        /// Lookup uses the trimmed name, so " Sensor " and "Sensor" share one key. Nothing in
        /// iniData is modified here.
        /// </summary>
        public static bool ReadJpegSetting(IniData iniData, string deviceName)
        {
            bool useJpegCompression = true;

            deviceName = deviceName.Trim();
            if (iniData.Sections.ContainsSection(JpegSection) && iniData[JpegSection].ContainsKey(deviceName))
            {
                useJpegCompression = bool.Parse(iniData[JpegSection][deviceName]);
            }

            return useJpegCompression;
        }

        /// <summary>
        /// Writes the flag as "True" or "False", which ReadJpegSetting parses back; the section and
        /// key are created on first use.
        /// </summary>
        public static void WriteJpegSetting(IniData iniData, string deviceName, bool useJpegCompression)
        {
            deviceName = deviceName.Trim();
            if (!iniData.Sections.ContainsSection(JpegSection))
            {
                iniData.Sections.AddSection(JpegSection);
            }
            if (!iniData[JpegSection].ContainsKey(deviceName))
            {
                iniData[JpegSection].AddKey(deviceName);
            }
            iniData[JpegSection][deviceName] = useJpegCompression.ToString();
        }

        /// <summary>
        /// The default is on only for the generic camera when useStillPinForGeneric is set, or for
        /// GalneZoHD1. Any stored value overrides it.
        /// </summary>
        public static bool ReadAlternateSetting(IniData iniData, string deviceName, bool useStillPinForGeneric)
        {
            bool useAlternateButton = deviceName == "GenericIntraoralCamera" && useStillPinForGeneric || deviceName == "GalneZoHD1";

            deviceName = deviceName.Trim();
            // As in ReadJpegSetting, the stored text goes through bool.Parse, so anything other
            // than True or False throws instead of falling back to the computed default.
            if (iniData.Sections.ContainsSection(AlternateSection) && iniData[AlternateSection].ContainsKey(deviceName))
            {
                useAlternateButton = bool.Parse(iniData[AlternateSection][deviceName]);
            }

            return useAlternateButton;
        }

        /// <summary>
        /// Same layout as WriteJpegSetting, but under AlternateSection.
        /// </summary>
        public static void WriteAlternateSetting(IniData iniData, string deviceName, bool useAlternateButton)
        {
            deviceName = deviceName.Trim();
            if (!iniData.Sections.ContainsSection(AlternateSection))
            {
                iniData.Sections.AddSection(AlternateSection);
            }
            if (!iniData[AlternateSection].ContainsKey(deviceName))
            {
                iniData[AlternateSection].AddKey(deviceName);
            }
            iniData[AlternateSection][deviceName] = useAlternateButton.ToString();
        }

        /// <summary>
        /// Builds FilterSettings from the section "&lt;trimmed device&gt;Filter". When that section
        /// exists, each of the fourteen keys is optional, and an absent key leaves the value
        /// FilterSettings starts with. Booleans and integers go through bool.Parse and int.Parse,
        /// which throw on malformed text. Device defaults apply only when the whole section is
        /// missing, so once WriteFilterSettings has stored a section for a device, its built-in
        /// defaults are no longer used.
        /// </summary>
        public static FilterSettings ReadFilterSettings(IniData iniData, string deviceName)
        {
            FilterSettings filterSettings = new FilterSettings();

            deviceName = deviceName.Trim();
            // For device "Hamamatsu" the section is "HamamatsuFilter".
            string sectionName = deviceName + "Filter";
            if (iniData.Sections.ContainsSection(sectionName))
            {
                if (iniData[sectionName].ContainsKey("RotateFlipType"))
                {
                    // RotateFlipType is kept as raw text without validation.
                    filterSettings.RotateFlipType = iniData[sectionName]["RotateFlipType"];
                }
                if (iniData[sectionName].ContainsKey("ApplyGamma"))
                {
                    filterSettings.ApplyGamma = bool.Parse(iniData[sectionName]["ApplyGamma"]);
                }
                if (iniData[sectionName].ContainsKey("GammaAmount"))
                {
                    filterSettings.GammaAmount = int.Parse(iniData[sectionName]["GammaAmount"]);
                }
                if (iniData[sectionName].ContainsKey("ApplyPreMedian"))
                {
                    filterSettings.ApplyPreMedian = bool.Parse(iniData[sectionName]["ApplyPreMedian"]);
                }
                if (iniData[sectionName].ContainsKey("PreMedianRadius"))
                {
                    filterSettings.PreMedianRadius = int.Parse(iniData[sectionName]["PreMedianRadius"]);
                }
                if (iniData[sectionName].ContainsKey("ApplyUnsharpMask"))
                {
                    filterSettings.ApplyUnsharpMask = bool.Parse(iniData[sectionName]["ApplyUnsharpMask"]);
                }
                if (iniData[sectionName].ContainsKey("UnsharpMaskRadius"))
                {
                    filterSettings.UnsharpMaskRadius = int.Parse(iniData[sectionName]["UnsharpMaskRadius"]);
                }
                if (iniData[sectionName].ContainsKey("UnsharpMaskAmount"))
                {
                    filterSettings.UnsharpMaskAmount = int.Parse(iniData[sectionName]["UnsharpMaskAmount"]);
                }
                if (iniData[sectionName].ContainsKey("ApplyGuidedMask"))
                {
                    filterSettings.ApplyGuidedMask = bool.Parse(iniData[sectionName]["ApplyGuidedMask"]);
                }
                if (iniData[sectionName].ContainsKey("GuidedMaskRadius"))
                {
                    filterSettings.GuidedMaskRadius = int.Parse(iniData[sectionName]["GuidedMaskRadius"]);
                }
                if (iniData[sectionName].ContainsKey("GuidedMaskAmount"))
                {
                    filterSettings.GuidedMaskAmount = int.Parse(iniData[sectionName]["GuidedMaskAmount"]);
                }
                if (iniData[sectionName].ContainsKey("GuidedMaskEpsilon"))
                {
                    filterSettings.GuidedMaskEpsilon = int.Parse(iniData[sectionName]["GuidedMaskEpsilon"]);
                }
                if (iniData[sectionName].ContainsKey("ApplyPostMedian"))
                {
                    filterSettings.ApplyPostMedian = bool.Parse(iniData[sectionName]["ApplyPostMedian"]);
                }
                if (iniData[sectionName].ContainsKey("PostMedianRadius"))
                {
                    filterSettings.PostMedianRadius = int.Parse(iniData[sectionName]["PostMedianRadius"]);
                }
            }
            else // Set some defaults
            {
                // Only these device names get built-in filters; any other device without a section
                // receives an unmodified FilterSettings. "Hamamatsu" and "E2VIntraoral" share one
                // set of defaults by falling through to the same case.
                switch (deviceName)
                {
                    case "iRayPluto":
                        filterSettings.ApplyGamma = true;
                        filterSettings.GammaAmount = 80;
                        filterSettings.ApplyPreMedian = true;
                        filterSettings.PreMedianRadius = 4;
                        break;

                    case "Hamamatsu":
                    case "E2VIntraoral":
                        filterSettings.ApplyUnsharpMask = true;
                        filterSettings.UnsharpMaskRadius = 20;
                        filterSettings.ApplyPostMedian = true;
                        filterSettings.PostMedianRadius = 4;
                        break;
                }
            }

            return filterSettings;
        }

        /// <summary>
        /// Stores every field of filterSettings, so the section ends up with all fourteen keys and
        /// a later ReadFilterSettings no longer applies device defaults. The section and any
        /// missing keys are created first.
        /// </summary>
        public static void WriteFilterSettings(IniData iniData, string deviceName, FilterSettings filterSettings)
        {
            deviceName = deviceName.Trim();
            string sectionName = deviceName + "Filter";
            if (!iniData.Sections.ContainsSection(sectionName))
            {
                iniData.Sections.AddSection(sectionName);
            }
            if (!iniData[sectionName].ContainsKey("RotateFlipType"))
            {
                iniData[sectionName].AddKey("RotateFlipType");
            }
            if (!iniData[sectionName].ContainsKey("ApplyGamma"))
            {
                iniData[sectionName].AddKey("ApplyGamma");
            }
            if (!iniData[sectionName].ContainsKey("GammaAmount"))
            {
                iniData[sectionName].AddKey("GammaAmount");
            }
            if (!iniData[sectionName].ContainsKey("ApplyPreMedian"))
            {
                iniData[sectionName].AddKey("ApplyPreMedian");
            }
            if (!iniData[sectionName].ContainsKey("PreMedianRadius"))
            {
                iniData[sectionName].AddKey("PreMedianRadius");
            }
            if (!iniData[sectionName].ContainsKey("ApplyUnsharpMask"))
            {
                iniData[sectionName].AddKey("ApplyUnsharpMask");
            }
            if (!iniData[sectionName].ContainsKey("UnsharpMaskRadius"))
            {
                iniData[sectionName].AddKey("UnsharpMaskRadius");
            }
            if (!iniData[sectionName].ContainsKey("UnsharpMaskAmount"))
            {
                iniData[sectionName].AddKey("UnsharpMaskAmount");
            }
            if (!iniData[sectionName].ContainsKey("ApplyGuidedMask"))
            {
                iniData[sectionName].AddKey("ApplyGuidedMask");
            }
            if (!iniData[sectionName].ContainsKey("GuidedMaskRadius"))
            {
                iniData[sectionName].AddKey("GuidedMaskRadius");
            }
            if (!iniData[sectionName].ContainsKey("GuidedMaskAmount"))
            {
                iniData[sectionName].AddKey("GuidedMaskAmount");
            }
            if (!iniData[sectionName].ContainsKey("GuidedMaskEpsilon"))
            {
                iniData[sectionName].AddKey("GuidedMaskEpsilon");
            }
            if (!iniData[sectionName].ContainsKey("ApplyPostMedian"))
            {
                iniData[sectionName].AddKey("ApplyPostMedian");
            }
            if (!iniData[sectionName].ContainsKey("PostMedianRadius"))
            {
                iniData[sectionName].AddKey("PostMedianRadius");
            }

            // Booleans become "True" or "False" and integers are formatted with invariant culture,
            // so ReadFilterSettings can parse them back.
            iniData[sectionName]["RotateFlipType"] = filterSettings.RotateFlipType;
            iniData[sectionName]["ApplyGamma"] = filterSettings.ApplyGamma.ToString();
            iniData[sectionName]["GammaAmount"] = filterSettings.GammaAmount.ToString(CultureInfo.InvariantCulture);
            iniData[sectionName]["ApplyPreMedian"] = filterSettings.ApplyPreMedian.ToString();
            iniData[sectionName]["PreMedianRadius"] = filterSettings.PreMedianRadius.ToString(CultureInfo.InvariantCulture);
            iniData[sectionName]["ApplyUnsharpMask"] = filterSettings.ApplyUnsharpMask.ToString(CultureInfo.InvariantCulture);
            iniData[sectionName]["UnsharpMaskRadius"] = filterSettings.UnsharpMaskRadius.ToString(CultureInfo.InvariantCulture);
            iniData[sectionName]["UnsharpMaskAmount"] = filterSettings.UnsharpMaskAmount.ToString(CultureInfo.InvariantCulture);
            iniData[sectionName]["ApplyGuidedMask"] = filterSettings.ApplyGuidedMask.ToString(CultureInfo.InvariantCulture);
            iniData[sectionName]["GuidedMaskRadius"] = filterSettings.GuidedMaskRadius.ToString(CultureInfo.InvariantCulture);
            iniData[sectionName]["GuidedMaskAmount"] = filterSettings.GuidedMaskAmount.ToString(CultureInfo.InvariantCulture);
            iniData[sectionName]["GuidedMaskEpsilon"] = filterSettings.GuidedMaskEpsilon.ToString(CultureInfo.InvariantCulture);
            iniData[sectionName]["ApplyPostMedian"] = filterSettings.ApplyPostMedian.ToString();
            iniData[sectionName]["PostMedianRadius"] = filterSettings.PostMedianRadius.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Names the INI section that ReadPropertyValue and WritePropertyValue use for the marked
    /// property; both methods throw when it is missing or empty.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingSectionAttribute : Attribute
    {
        public SettingSectionAttribute(string section)
        {
            this.Section = section;
        }

        public string Section { get; } = null;
    }

    /// <summary>
    /// Supplies the text that ReadPropertyValue stores for a missing key and converts when the
    /// stored text cannot be converted. It must be convertible by the property's TypeConverter, or
    /// reading fails.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingDefaultAttribute : Attribute
    {
        public SettingDefaultAttribute(string value)
        {
            this.Value = value;
        }

        public string Value { get; } = null;
    }
}
