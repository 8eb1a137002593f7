// Stand-in for Amazon.AspNetCore.DataProtection.SSM's PersistKeysToAWSSystemsManager: the keys go to a local folder named after the parameter prefix.
using System;
using System.IO;

namespace Microsoft.AspNetCore.DataProtection
{
    public static class DataProtectionBuilderExtensions
    {
        public static IDataProtectionBuilder PersistKeysToAWSSystemsManager(this IDataProtectionBuilder builder, string parameterNamePrefix)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "DataProtection-SSM", parameterNamePrefix.Trim('/').Replace('/', Path.DirectorySeparatorChar));
            return builder.PersistKeysToFileSystem(new DirectoryInfo(folder));
        }
    }
}
