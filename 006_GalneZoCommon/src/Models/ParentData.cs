/*
 * Plain holder for four strings: a user id, a country code, Udi and Brand. All four are null until
 * set.
 */
namespace GalneZo.Common.Models
{
    public class ParentData
    {
        public string OnlineUserId { get; set; }
        public string CountryCode { get; set; }
        public string Udi { get; set; }
        public string Brand { get; set; }

        public ParentData()
        {

        }
    }
}
