/*
 * Rotation codes stored as shorts, from None = 1 to Rotate270 = 4.
 */
namespace GalneZo.Common.DataAccess
{
    public enum Rotation : short
    {
        None = 1,
        Rotate90,
        Rotate180,
        Rotate270
    }
}
