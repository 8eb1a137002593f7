/*
 * Device attributes that add type, size and resolution on top of the shared set, all three held as
 * strings.
 */
using System;
using Agent.Common.Models;

namespace Acquisition_Agent.Models
{
    public class SoPixDeviceAttributes : DeviceAttributes
    {
        public string Type { get; set; }

        public string Size { get; set; }

        public string Resolution { get; set; }
    }
}
