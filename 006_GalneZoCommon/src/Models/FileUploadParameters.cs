/*
 * Plain holder for a guid string, an array of URLs and a method name.
 */
using System;

namespace GalneZo.Common.Models
{
    public class FileUploadParameters
    {
        public string Guid { get; set; }
        public string[] Urls { get; set; }
        public string Method { get; set; }

    }
}
