/*
 * Checks whether an AIProvider value, or a raw short cast to it, matches a named member of that
 * enum.
 */
namespace GalneZo.Common.DataAccess
{
    using System;


    public static class AIProviderExtension
    {
        public static bool IsValid(this AIProvider provider)
        {
            return Enum.IsDefined(typeof(AIProvider), provider);
        }

        public static bool IsValid(short value)
        {
            return Enum.IsDefined(typeof(AIProvider), (AIProvider)value);
        }
    }

}
