/*
 * Container for the organization, location, user and patient page objects plus a serial number and
 * an image-verify flag. Only Version starts non-null, as the empty string.
 */
using System;

namespace GalneZo.Common.Models
{
    public class PageData
    {
        public string Version { get; set; } = "";
        public OrganizationPageData Organization { get; set; }
        public LocationPageData Location { get; set; }
        public OnlineUserPageData OnlineUser { get; set; }
        public PatientPageData Patient { get; set; }
        public string SmartImageSerialNumber { get; set; }
        /// <summary>
        /// Nullable, so leaving the flag unset stays distinct from false.
        /// </summary>
        public bool? EnableImageVerify { get; set; }

        public PageData()
        {

        }
    }
}
