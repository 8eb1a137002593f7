/*
 * Names two authentication schemes, Basic and JWT, as enum values.
 */
namespace GalneZo.AspNet
{
    public enum AuthenticationType
    {
        Basic,
        JWT,
    }
}
