/*
 * Property-only shape of one page of cases: paging counters, first and last flags, and content.
 * Each item in content carries the same summary fields as GetCaseResponse but no files, form or
 * occlusion data.
 */
using System;
using System.Collections.Generic;

namespace Acquisition_Agent.Wrappers.Medit
{
    public class GetCasesResponse
    {
        public string? schemaVersion { get; set; }
        public int totalPage { get; set; }
        public int page { get; set; }
        public int numberOfElements { get; set; }
        public int totalElements { get; set; }
        public int size { get; set; }
        /// <summary>
        /// Has no initializer and is not marked nullable, yet it stays null until assigned.
        /// </summary>
        public List<Content> content { get; set; }
        public bool first { get; set; }
        public bool last { get; set; }
    }

    public class Content
    {
        public DateTime dateUpdated { get; set; }
        public DateTime dateCreated { get; set; }
        public DateTime dateScanned { get; set; }
        public string? uuid { get; set; }
        public string? name { get; set; }
        public string? status { get; set; }
        public List<string>? tags { get; set; }
        public Patient? patient { get; set; }
    }
}
