/*
 * Image format codes whose names the sync code compares as strings.
 */
namespace GalneZo.Common.DataAccess
{
    public enum Format : short
    {
        Png = 1,
        Jpeg,
        Ply,
        Stl,
        Dcm,
        Zip,
        Wsq,
        Fingerprint500
    }
}
