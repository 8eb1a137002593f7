/*
 * Short-backed provider codes numbered from 1; None is 5, Videa 6.
 */
namespace GalneZo.Common.DataAccess
{
    public enum AIProvider : short
    {
        DentiaClinical = 1,
        PearlClinical,
        VideaClinical,
        DentiaImageVerify,
        None,
        Videa
    }
}
