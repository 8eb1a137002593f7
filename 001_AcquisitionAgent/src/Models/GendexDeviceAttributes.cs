/*
 * Device attributes that add a single float resolution on top of the shared ones.
 */
using Agent.Common.Models;

namespace Acquisition_Agent.Models
{
    public class GendexDeviceAttributes : DeviceAttributes
    {
        public float Resolution { get; set; }
    }
}
