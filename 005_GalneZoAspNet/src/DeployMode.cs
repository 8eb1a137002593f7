/*
 * Lists five deployment modes as enum values, Imaging first, WebsiteReadOnly last.
 */
namespace GalneZo.AspNet
{
    public enum DeployMode
    {
        Imaging,
        Offline,
        Desktop,
        Sample,
        WebsiteReadOnly,
    }
}
