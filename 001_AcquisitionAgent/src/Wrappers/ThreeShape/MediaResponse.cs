/*
 * Property bags for a media listing: a response holds cases, and each case holds its links and a
 * list of files with download links. There is no logic, and the lowercase property names are kept
 * as written.
 */
using System.Collections.Generic;

namespace Acquisition_Agent.Wrappers.ThreeShape
{
    public class MediaResponse
    {
        public List<MediaCase> media { get; set; }
    }

    public class MediaCase
    {
        public string id { get; set; }
        public string mediaType { get; set; }
        public string captureDate { get; set; }
        public string thumbnailLink { get; set; }
        public string uniteCloudLink { get; set; }
        public List<MediaFile> mediaFiles { get; set; }
    }

    public class MediaFile
    {
        public string name { get; set; }
        public string id { get; set; }
        public string downloadLink { get; set; }
    }
}
