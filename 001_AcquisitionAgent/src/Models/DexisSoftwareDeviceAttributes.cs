/*
 * Adds a bridge filename string to the shared software bridge device attributes.
 */
namespace Acquisition_Agent.Models
{
    public class DexisSoftwareDeviceAttributes : Agent.Common.Models.SoftwareBridgeDeviceAttributes
    {
        public string BridgeFilename { get; set; }
    }
}
