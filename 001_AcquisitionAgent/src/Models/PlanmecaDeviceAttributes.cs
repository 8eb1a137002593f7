/*
 * Device attributes that add integer software version and binning mode values to the shared ones.
 */
using Agent.Common.Models;

namespace Acquisition_Agent.Models
{
    public class PlanmecaDeviceAttributes : DeviceAttributes
    {
        public int SoftwareVersion { get; set; }

        public int BinningMode { get; set; }
    }
}
