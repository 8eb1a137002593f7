using System.Linq;
using Agent.Common.Models;


//
// ShareImage.cs
//

namespace Agent.Common.WebSockets
{
    /// <summary>
    /// The message to share an image with external software
    /// </summary>
    public class ShareImage : PatientBase
    {
        #region Properties

        /// <summary>
        /// The name of the share
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The full file path to the image to share
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// The URL to the image to share
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// The directory path that volume data has been extracted from the zip file to
        /// </summary>
        public string VolumeDirectory { get; set; }

        /// <summary>
        /// The paths to the volume data once it has been extracted from the zip file
        /// </summary>
        public string[] VolumePaths { get; set; }

        #endregion
    }
}
