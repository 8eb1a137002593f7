using GalneZo.Common;

namespace GalneZo.AspNet;

/// <summary>
///     Provides helper methods for resolving Vite-managed asset paths, such as script URLs, within the web application.
/// </summary>
/// <remarks>This static class simplifies integration with Vite-managed builds in ASP.NET Core applications. It
///     resolves the correct virtual paths for Vite entry points using the current web root and asset manifest, ensuring
///     that client-side scripts are linked appropriately in server-rendered views.</remarks>
public static class ViteAssets
{
    /// <summary>
    ///     Gets the virtual path to the script asset for the specified Vite entry point.
    /// </summary>
    /// <param name="webRootPath">The absolute path to the web root directory of the application. This is used to locate the Vite manifest and resolve asset paths.</param>
    /// <param name="entryName">The name of the Vite entry point for which to retrieve the script asset path. This corresponds to the entry defined in the Vite build configuration.</param>
    /// <returns>The virtual path of the script asset associated with the specified entry name.</returns>
    public static string Script(string webRootPath, string entryName)
    {
        // Only forwards to ViteManifest with named arguments, since the two string parameters are
        // declared in the opposite order.
        return ViteManifest.GetScriptVirtualPath(entryName: entryName, webRootPath: webRootPath);
    }
}
