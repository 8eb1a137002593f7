/*
 * Property-only shape of a user: timestamps, email, name, and nested profile-image and group
 * records. ProfileImage repeats FileItem's name, size and hash fields and adds a uuid, a url and
 * an expiry time. Group has its own timestamps, uuid, name, description and type. DateTime
 * properties that are never set read as DateTime.MinValue.
 */
using System;

namespace Acquisition_Agent.Wrappers.Medit
{
    public class UserResponse
    {
        public string? schemaVersion {  get; set; }
        public DateTime dateUpdated { get; set; }
        public DateTime dateCreated { get; set; }
        public string? email { get; set; }
        public string? name { get; set; }
        public ProfileImage? profileImage { get; set; }
        public Group? group { get; set; }
    }

    public class ProfileImage
    {
        public string? name { get; set; }
        public int size { get; set; }
        public string? hashValue { get; set; }
        public string? hashAlgorithm { get; set; }
        public string? uuid { get; set; }
        public string? url { get; set; }
        public DateTime dateExpired { get; set; }
    }

    public class Group
    {
        public DateTime dateUpdated { get; set; }
        public DateTime dateCreated { get; set; }
        public string? uuid { get; set; }
        public string? name { get; set; }
        public string? description { get; set; }
        public string? type { get; set; }
    }
}
