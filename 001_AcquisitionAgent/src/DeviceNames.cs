namespace Acquisition_Agent
{
    /// <summary>
    /// Device names the browser sends in AcquisitionParameters.Name, as listed by AgentBehavior.
    /// </summary>
    public static class DeviceNames
    {
        public const string KavoDevices = "KavoDevices";
        public const string DexisDexcam4 = "DexisDexcam4";
        public const string DexisCariVu = "DexisCariVu";
        public const string LegacyCaptureDevice = "LegacyCaptureDevice";
        public const string FileImport = "FileImport";
        public const string PhosphorPlateFileImport = "PhosphorPlateFileImport";
        public const string Simulation = "Simulation";
    }
}
