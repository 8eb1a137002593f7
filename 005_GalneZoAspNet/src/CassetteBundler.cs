using System.Collections.Concurrent;
using Microsoft.AspNetCore.Html;

namespace GalneZo.AspNet;

/// <summary>
///     Provides methods for bundling and rendering cassetted static assets for the Cassette Web framework.
/// </summary>
/// <remarks>This static class is intended to be used for server-side rendering of cassetted stylesheets,
///     templates, and scripts in ASP.NET Core applications. All methods return HTML content suitable for direct
///     inclusion in Razor views. Asset discovery is based on the directory structure under the specified base folder.
///     This class is not thread-safe for configuration changes; server prefix should be set before any rendering calls.</remarks>
public static class CassetteBundler
{
    private static string _serverPrefix = "";

    /// <summary>
    /// Keys are full paths compared case-insensitively, so two spellings that differ only in case
    /// share one cached result. The cache is never cleared, so CSS files added after the first
    /// render of a folder stay unlisted until the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> StyleCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, string> TemplateCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, string> ScriptCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///     Sets the server prefix to be used for resource requests or communication with backend systems.
    /// </summary>
    /// <remarks>The provided prefix will be used to qualify all resource or API endpoint URLs. This is
    ///     particularly useful in environments where multiple servers are running in conjunction with each other, such as with Docker containerization.
    ///     Ensure the prefix ends appropriately (e.g., with a trailing slash if required by the backend).</remarks>
    /// <param name="serverPrefix">The base URL or prefix to prepend to all resource requests. Cannot be null.</param>
    public static void SetServerPrefix(string serverPrefix)
    {
        // Read inside the cache factories only, so a prefix set after a folder's first render
        // never reaches that folder's cached tags.
        _serverPrefix = serverPrefix;
    }

    /// <summary>
    ///     Renders HTML link elements for all CSS stylesheets in the specified style folder.
    /// </summary>
    /// <remarks>This method generates link elements for the CSS files in the specified directory, enabling
    ///     seamless integration of stylesheets in server-rendered views. It is typically used in ASP.NET Core
    ///     applications to dynamically include styles from Cassette bundles.</remarks>
    /// <param name="baseFolder">The base directory path to prepend when resolving stylesheet locations.</param>
    /// <param name="styleFolder">The name of the folder containing style files.</param>
    /// <returns>An <see cref="IHtmlContent" /> instance containing HTML for linking to all CSS files found in the specified
    ///     style folder. Returns an empty string if no CSS files are present.</returns>
    public static IHtmlContent RenderStyleSheets(string baseFolder, string styleFolder)
    {
        // GetFullPath collapses "." and ".." segments, so equivalent folder spellings map to one
        // cache key.
        string stylePath = Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "stylesheet", "Styles",
            styleFolder));

        // GetOrAdd may run the factory more than once under concurrent first calls; only one
        // result is kept, and each run only reads the disk.
        string result = StyleCache.GetOrAdd(stylePath, _ =>
        {
            List<string> links = [];

            string[] stylePaths =
            [
                stylePath
            ];

            foreach (string currentStylePath in stylePaths)
            {
                // Throws DirectoryNotFoundException if the folder is missing. The exception
                // escapes GetOrAdd, so nothing is cached and the next call scans again.
                foreach (string file in Directory.GetFiles(currentStylePath, "*.css", SearchOption.TopDirectoryOnly))
                {
                    // Textual replace, so the URL is rewritten only when the file path literally
                    // contains baseFolder. Replace is case-sensitive, while the cache key is built
                    // with GetFullPath. Example: baseFolder "C:\site", prefix "/app", file
                    // "C:\site\cassette-cache\stylesheet\Styles\main\a.css" gives
                    // "/app/cassette-cache/stylesheet/Styles/main/a.css".
                    string fullUrl = file.Replace(baseFolder, _serverPrefix).Replace("\\", "/");
                    links.Add($"<link href=\"{fullUrl}\" type=\"text/css\" rel=\"stylesheet\" />");
                }
            }

            // An empty folder still yields a lone "\r\n", not an empty string.
            return string.Join("\r\n", links) + "\r\n";
        });

        return new HtmlString(result);
    }

    /// <summary>
    ///     Renders the contents of HTML template files from the specified folder as a single HTML string.
    /// </summary>
    /// <param name="baseFolder">The base directory path to prepend when resolving the template folder. Must be a valid directory path.</param>
    /// <param name="templateFolder">The relative path to the folder containing the template files to render.</param>
    /// <returns>An <see cref="IHtmlContent" /> instance containing the concatenated contents of all HTML template files in the
    ///     specified folder. Returns an empty string if no files are found or read.</returns>
    public static IHtmlContent RenderTemplates(string baseFolder, string templateFolder)
    {
        // As with stylesheets, the full path is the cache key, and a missing folder throws on
        // every call because a failed factory caches nothing.
        string templatePath = Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "htmltemplate", "Templates", templateFolder));

        string result = TemplateCache.GetOrAdd(templatePath, _ =>
        {
            List<string> templates = [];

            string[] templatePaths =
            [
                templatePath
            ];
            foreach (string currentTemplatePath in templatePaths)
            {
                // Only the "*.htm" pattern is used here. File contents are inlined as raw HTML
                // through HtmlString, with no encoding.
                foreach (string file in Directory.GetFiles(currentTemplatePath, "*.htm", SearchOption.TopDirectoryOnly))
                {
                    templates.Add(File.ReadAllText(file));
                }
            }

            return string.Join("\r\n", templates) + "\r\n";
        });

        return new HtmlString(result);
    }

    /// <summary>
    ///     Renders HTML script tags for all JavaScript files in the specified script folders.
    /// </summary>
    /// <param name="baseFolder">The base folder path used to resolve script file locations and build their URLs.</param>
    /// <param name="scriptFolder">The name of the folder containing script files.</param>
    /// <returns>An <see cref="IHtmlContent" /> instance containing concatenated script tags for all JavaScript files found in the
    ///     main script folder and its subfolders. Returns an empty string if no scripts are found.</returns>
    public static IHtmlContent RenderScripts(string baseFolder, string scriptFolder)
    {
        // The first entry is the root folder, followed by three fixed subfolders. Tags are emitted
        // in this order: root first, then domains, services and views. Script load order follows
        // it.
        string[] scriptPaths =
        [
            Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "script", "Scripts", scriptFolder)),
            Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "script", "Scripts", scriptFolder, "domains")),
            Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "script", "Scripts", scriptFolder, "services")),
            Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "script", "Scripts", scriptFolder, "views"))
        ];

        // Keyed by the root folder alone, since the subfolder list is derived entirely from it.
        string result = ScriptCache.GetOrAdd(scriptPaths[0], _ =>
        {
            List<string> scripts = [];

            // Unlike stylesheets and templates, missing folders are skipped, so an absent root or
            // subfolder yields no tags instead of an exception.
            foreach (string currentScriptPath in scriptPaths.Where(Directory.Exists))
            {
                foreach (string file in Directory.GetFiles(currentScriptPath, "*.js", SearchOption.TopDirectoryOnly))
                {
                    string fullUrl = file.Replace(baseFolder, _serverPrefix).Replace("\\", "/");
                    scripts.Add($"<script src=\"{fullUrl}\" type=\"text/javascript\"></script>");
                }
            }

            return string.Join("\r\n", scripts) + "\r\n";
        });

        return new HtmlString(result);
    }
}
