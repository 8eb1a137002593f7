/*
 * Checks whether an AIProvider value, or a short cast to that enum, equals one of its declared
 * constants.
 */
using System;

namespace GalneZo.Common.DataAccess
{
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
