/*
 * Lists five authorization modes as enum values, Anonymous first, CodeExchange last.
 */
namespace GalneZo.AspNet
{
    public enum AuthorizeMode
    {
        Anonymous,
        Internal,
        Ascend,
        Quaroro,
        CodeExchange
    }
}
