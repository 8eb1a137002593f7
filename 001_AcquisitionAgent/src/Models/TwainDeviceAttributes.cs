/*
 * Device attributes that add a source name string to the shared set.
 */
using Agent.Common.Models;

namespace Acquisition_Agent.Models
{
    public class TwainDeviceAttributes : DeviceAttributes
    {
        public string SourceName { get; set; }
    }
}
