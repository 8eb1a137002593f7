/*
 * Adds an image number string to the shared software bridge device attributes.
 */
namespace Acquisition_Agent.Models
{
    public class SidexisSoftwareDeviceAttributes : Agent.Common.Models.SoftwareBridgeDeviceAttributes
    {
        public string ImageNumber { get; set; }
    }
}
