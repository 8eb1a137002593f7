namespace Acquisition_Agent.Properties
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Acquisition_Agent.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string StringAcquisitionAgent
        {
            get
            {
                return ResourceManager.GetString("StringAcquisitionAgent", resourceCulture);
            }
        }

        internal static string StringAgentCheckError
        {
            get
            {
                return ResourceManager.GetString("StringAgentCheckError", resourceCulture);
            }
        }

        internal static string StringAgentUpToDate
        {
            get
            {
                return ResourceManager.GetString("StringAgentUpToDate", resourceCulture);
            }
        }

        internal static string StringDicomCachePathRequired
        {
            get
            {
                return ResourceManager.GetString("StringDicomCachePathRequired", resourceCulture);
            }
        }

        internal static string StringError
        {
            get
            {
                return ResourceManager.GetString("StringError", resourceCulture);
            }
        }

        internal static string StringImportFile
        {
            get
            {
                return ResourceManager.GetString("StringImportFile", resourceCulture);
            }
        }

        internal static string StringImportImageFilter
        {
            get
            {
                return ResourceManager.GetString("StringImportImageFilter", resourceCulture);
            }
        }

        internal static string StringImportModelFilter
        {
            get
            {
                return ResourceManager.GetString("StringImportModelFilter", resourceCulture);
            }
        }

        internal static string StringImportVolumeFilter
        {
            get
            {
                return ResourceManager.GetString("StringImportVolumeFilter", resourceCulture);
            }
        }

        internal static string StringInfo
        {
            get
            {
                return ResourceManager.GetString("StringInfo", resourceCulture);
            }
        }

        internal static string StringInstallStillPin
        {
            get
            {
                return ResourceManager.GetString("StringInstallStillPin", resourceCulture);
            }
        }

        internal static string StringOp30SettingsError
        {
            get
            {
                return ResourceManager.GetString("StringOp30SettingsError", resourceCulture);
            }
        }

        internal static string StringOptimeSettingsError
        {
            get
            {
                return ResourceManager.GetString("StringOptimeSettingsError", resourceCulture);
            }
        }

        internal static string StringPortInUseError
        {
            get
            {
                return ResourceManager.GetString("StringPortInUseError", resourceCulture);
            }
        }

        internal static string StringProcessing
        {
            get
            {
                return ResourceManager.GetString("StringProcessing", resourceCulture);
            }
        }

        internal static string StringPropPageCaption
        {
            get
            {
                return ResourceManager.GetString("StringPropPageCaption", resourceCulture);
            }
        }

        internal static string StringReady
        {
            get
            {
                return ResourceManager.GetString("StringReady", resourceCulture);
            }
        }

        internal static string StringRemoveStillPin
        {
            get
            {
                return ResourceManager.GetString("StringRemoveStillPin", resourceCulture);
            }
        }

        internal static string StringSaveImageFilter
        {
            get
            {
                return ResourceManager.GetString("StringSaveImageFilter", resourceCulture);
            }
        }

        internal static string StringSchickSettingsError
        {
            get
            {
                return ResourceManager.GetString("StringSchickSettingsError", resourceCulture);
            }
        }

        internal static string StringUnitializedCheckError
        {
            get
            {
                return ResourceManager.GetString("StringUnitializedCheckError", resourceCulture);
            }
        }
    }
}
