using System.Collections.Concurrent;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace GalneZo.AspNet;

/// <summary>
///     Provides a file provider that dynamically rewrites the content of JavaScript and CSS files to modify references to
///     a specified server prefix for assets, then passes the rewritten content to the corresponding backend. This is
///     necessary since the non-bundled source files expect asset paths to be from the root of the site.
/// </summary>
/// <remarks>RewritingFileProvider is designed for scenarios where server-side content needs to be adjusted at
///     request time, such as updating URLs or paths within .js and .css files to match dynamic application
///     configurations. All other files are served directly from the underlying file provider without modification. This
///     provider uses a cache to optimize repeated access to rewritten files. This provider is useful if Cassette is
///     removed from the system and the path to the assets is changed.</remarks>
/// <param name="inner">The underlying file provider used to access and serve files before content rewriting occurs.</param>
/// <param name="serverPrefix">The server prefix to apply to the content of the .js and .css files.</param>
public class RewritingFileProvider(IFileProvider inner, string serverPrefix) : IFileProvider
{
    /// <summary>
    /// Rewritten files are cached for the life of the provider and are never invalidated. Edits on
    /// disk are not seen, even though Watch still reports changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, IFileInfo> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both roots carry a leading slash because static file subpaths arrive rooted, e.g.
    /// "/cassette-cache/script/x.js".
    /// </summary>
    private const string ScriptRoot = "/cassette-cache/script/";
    private const string CssRoot = "/cassette-cache/stylesheet/";

    /// <summary>
    ///     Gets the collection of files and directories contained in the specified file system entry.
    /// </summary>
    /// <param name="subpath">The path to the file system entry whose contents are to be enumerated. Can be empty or <c>null</c> to indicate
    ///     the root directory.</param>
    /// <returns>An <see cref="IDirectoryContents" /> instance representing the files and subdirectories within the specified
    ///     path. If the path does not represent a directory, the returned collection will be empty.</returns>
    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        return inner.GetDirectoryContents(subpath);
    }

    /// <summary>
    ///     Retrieves file information for the specified subpath, applying content rewriting if required.
    /// </summary>
    /// <remarks>If the requested file matches the target pattern, its content is rewritten using the
    ///     configured replacement logic. Otherwise, the raw file information is returned.</remarks>
    /// <param name="subpath">The relative path of the file to retrieve. Must refer to a file within the file system.</param>
    /// <returns>An <see cref="IFileInfo" /> instance representing the requested file, potentially with rewritten content if the
    ///     file matches the target pattern.</returns>
    public IFileInfo GetFileInfo(string subpath)
    {
        if (!IsTargetFile(subpath))
        {
            return inner.GetFileInfo(subpath);
        }

        // Missing files are cached too, so a file created later keeps reporting as nonexistent.
        return _cache.GetOrAdd(subpath, RewriteFile);
    }

    /// <summary>
    ///     Registers interest in changes to files that match the specified filter and returns a change token that signals
    ///     when such changes occur.
    /// </summary>
    /// <param name="filter">A glob pattern that specifies which file names to watch for changes. Supports wildcards such as '*' and '?',
    ///     following standard glob syntax.</param>
    /// <returns>An <see cref="IChangeToken" /> instance that can be used to monitor changes to files matching the specified
    ///     filter.</returns>
    public IChangeToken Watch(string filter)
    {
        return inner.Watch(filter);
    }

    /// <summary>
    ///     Determines whether the specified subpath refers to a JavaScript or CSS file located in the cached script or
    ///     stylesheet directories.
    /// </summary>
    /// <param name="subpath">The relative path to evaluate. Must begin with the script or stylesheet directory and end with '.js' or
    ///     '.css' respectively.</param>
    /// <returns>true if the subpath refers to a JavaScript or CSS file in a recognized directory; otherwise, false.</returns>
    private bool IsTargetFile(string subpath)
    {
        if (string.IsNullOrEmpty(subpath))
        {
            return false;
        }

        // Normalize
        subpath = subpath.Replace('\\', '/');

        if (subpath.StartsWith(ScriptRoot, StringComparison.OrdinalIgnoreCase) &&
            subpath.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (subpath.StartsWith(CssRoot, StringComparison.OrdinalIgnoreCase) &&
            subpath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    ///     Retrieves and rewrites the content of the file at the specified path, returning a new file representation with
    ///     the modified content.
    /// </summary>
    /// <remarks>The original file is not modified. The returned content reflects all rewrite rules applied
    ///     by the implementation.</remarks>
    /// <param name="subpath">The relative path to the file to be read and rewritten. Must not be null or empty.</param>
    /// <returns>An IFileInfo instance containing the rewritten file content. If the file does not exist, returns the original file
    ///     information.</returns>
    private IFileInfo RewriteFile(string subpath)
    {
        IFileInfo fileInfo = inner.GetFileInfo(subpath);

        if (!fileInfo.Exists)
        {
            // A missing file is returned untouched so the caller sees Exists == false.
            return fileInfo;
        }

        using Stream stream = fileInfo.CreateReadStream();

        using StreamReader reader = new(stream);
        string content = reader.ReadToEnd();

        // Rewriting is applied once on each cache miss.
        content = RewriteContent(content);

        return new RewrittenFileInfo(fileInfo, content);
    }

    /// <summary>
    ///     Replaces all occurrences of the "/cassette.axd" sequence in the specified content with the server prefix
    ///     followed by "/cassette.axd", using case-insensitive and culture-insensitive comparison.
    /// </summary>
    /// <param name="content">The string to process for replacement. Cannot be null.</param>
    /// <returns>A new string in which all case-insensitive occurrences of "/cassette.axd" are replaced with the server prefix
    ///     followed by "/cassette.axd".</returns>
    private string RewriteContent(string content)
    {
        // case-insensitive
        return content.Replace(
            "/cassette.axd",
            $"{serverPrefix}/cassette.axd",
            StringComparison.OrdinalIgnoreCase
        );
    }
}
