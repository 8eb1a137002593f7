/*
 * Property-only shape describing a downloadable file: its uuid, url, download name, expiry time,
 * and a list of named items, each with a size, a hash value and the name of its hash algorithm.
 */
using IniParser.Model.Formatting;
using System;
using System.Collections.Generic;

namespace Acquisition_Agent.Wrappers.Medit
{
    public class GetFileResponse
    {
        public string? uuid { get; set; }
        public string? url { get; set; }
        public string? downloadFileName { get; set; }
        public DateTime dateExpired { get; set; }
        public List<FileItem>? items { get; set; }
        public string? schemaVersion { get; set; }
    }

    public class FileItem
    {
        public string? name { get; set; }
        public int size { get; set; }
        public string? hashValue { get; set; }
        public string? hashAlgorithm { get; set; }
    }
}
