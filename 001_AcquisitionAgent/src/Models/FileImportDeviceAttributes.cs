/*
 * Device attributes that add an import path string to the shared set.
 */
using Agent.Common.Models;

namespace Acquisition_Agent.Models
{
    public class FileImportDeviceAttributes : DeviceAttributes
    {
        public string ImportPath { get; set; }
    }
}
