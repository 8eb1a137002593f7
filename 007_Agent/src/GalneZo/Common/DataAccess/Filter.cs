/*
 * Short-backed filter codes from None = 1 up to Custom = 5.
 */
namespace GalneZo.Common.DataAccess
{
    public enum Filter : short
    {
        None = 1,
        EntireImage,
        ForPerio,
        ForEndo,
        Custom
    }
}
