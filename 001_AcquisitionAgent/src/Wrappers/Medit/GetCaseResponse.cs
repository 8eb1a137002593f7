/*
 * Property-only types describing a single case: timestamps, identifiers, status and tags, plus
 * nested patient, file, form and occlusion-group records and a list of integer lists under
 * bridges. None of them has logic. The reference-typed properties are nullable, and any DateTime
 * or int property that is never set reads as DateTime.MinValue or 0. Patient is also used by
 * Content in the list-of-cases shape, so a change to it affects both.
 */
using System;
using System.Collections.Generic;

namespace Acquisition_Agent.Wrappers.Medit
{
    public class GetCaseResponse
    {
        public DateTime dateUpdated { get; set; }
        public DateTime dateCreated { get; set; }
        public DateTime dateScanned { get; set; }
        public string? uuid { get; set; }
        public string? name { get; set; }
        public string? status { get; set; }
        public List<string>? tags { get; set; }
        public Patient? patient { get; set; }
        public List<File>? files { get; set; }
        public FormInformation? formInformation { get; set; }
        public List<MultiOcclusionGroup>? multiOcclusionGroup { get; set; }
        public List<List<int>>? bridges { get; set; }
        public string? schemaVersion { get; set; }
    }


    public class Patient
    {
        public string? name { get; set; }
        public string? code { get; set; }
    }



    public class MultiOcclusionGroup
    {
        public int groupId { get; set; }
        public string? groupName { get; set; }
        /// <summary>
        /// Unlike GetCaseResponse.files, these entries are plain strings rather than File records.
        /// </summary>
        public List<string>? files { get; set; }
    }

    public class FormInformation
    {
        public string? type { get; set; }
        public List<FormItem>? items { get; set; }
    }

    public class FormItem
    {
        public string? category { get; set; }
        public string? categoryDisplayName { get; set; }
        public string? method { get; set; }
        public string? methodDisplayName { get; set; }
        public string? material { get; set; }
        public string? materialDisplayName { get; set; }
        public string? shade { get; set; }
        public int toothNo { get; set; }
        public string? jawType { get; set; }
        public int multiDieNo { get; set; }
    }

    /// <summary>
    /// Inside this namespace an unqualified File names this class, not System.IO.File, so code here
    /// that needs the file system must qualify it.
    /// </summary>
    public class File
    {
        public string? name { get; set; }
        public int size { get; set; }
        public string? uuid { get; set; }
        public DateTime dateUpdated { get; set; }
        public DateTime dateCreated { get; set; }
        public string? fileType { get; set; }
      
    }
}
