/*
 * Device attributes that add separate integer X and Y resolutions.
 */
using Agent.Common.Models;

namespace Acquisition_Agent.Models
{
    public class VistaScanDeviceAttributes : DeviceAttributes
    {
        public int ResX { get; set; }

        public int ResY { get; set; }
    }
}
