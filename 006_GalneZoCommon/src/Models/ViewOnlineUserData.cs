/*
 * Holds only a first and last name, which ViewExamData fills.
 */
namespace GalneZo.Common.Models
{
    public class ViewOnlineUserData
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
