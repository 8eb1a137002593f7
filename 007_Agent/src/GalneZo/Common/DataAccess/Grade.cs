/*
 * Two short-backed grade codes: A is 1 and N is 2.
 */
namespace GalneZo.Common.DataAccess
{
    public enum Grade : short
    {
        A = 1,
        N
    }
}
