/*
 * Plain holder for a workup id, its name and its workup text.
 */
namespace GalneZo.Common.Models
{
    public class VolumeWorkupData
    {
        public long VolumeWorkupId { get; set; }
        public string Name { get; set; }
        public string Workup { get; set; }
    }
}
