using System.Text;
using Microsoft.Extensions.FileProviders;

namespace GalneZo.AspNet;

/// <summary>
///     Represents a file whose content has been modified and provides read-only access to the new content as a stream.
/// </summary>
/// <remarks>Use this class to expose files with dynamically generated or altered content without modifying the
///     original file on disk. This class is not thread-safe.</remarks>
public class RewrittenFileInfo : IFileInfo
{
    /// <summary>
    /// Content is encoded once. Length is the UTF-8 byte count, not the character count, so
    /// multibyte text reports its true size.
    /// </summary>
    private readonly byte[] _bytes;

    /// <param name="original">The original file information.</param>
    /// <param name="newContent">The updated content of the file.</param>
    public RewrittenFileInfo(IFileInfo original, string newContent)
    {
        // Encoding.UTF8.GetBytes emits no BOM, so served bytes match Length exactly.
        _bytes = Encoding.UTF8.GetBytes(newContent);
        Name = original.Name;
        // Keeps the original timestamp, so caching headers derived from it do not change after
        // rewriting.
        LastModified = original.LastModified;
    }

    /// <summary>
    ///     Gets a value indicating whether the resource exists.
    /// </summary>
    public bool Exists => true;

    /// <summary>
    ///     Gets the total number of bytes in the content.
    /// </summary>
    public long Length => _bytes.Length;

    /// <summary>
    ///     Gets the file system path to the backing file for this instance, or null if the file is not stored on disk.
    /// </summary>
    public string? PhysicalPath => null;

    /// <summary>
    ///     Gets the name of the item.
    /// </summary>
    public string Name { get; }

    /// <summary>
    ///     Gets the date and time when the original item was last modified.
    /// </summary>
    public DateTimeOffset LastModified { get; }

    /// <summary>
    ///     Gets a value indicating whether this instance represents a directory rather than a file.
    /// </summary>
    public bool IsDirectory => false;

    /// <summary>
    ///     Creates a new readable stream containing the data managed by this instance.
    /// </summary>
    /// <returns>A read-only <see cref="Stream" /> that provides access to the underlying data.</returns>
    public Stream CreateReadStream()
    {
        // Each call returns an independent read-only stream over the shared buffer, so concurrent
        // readers do not share a position.
        return new MemoryStream(_bytes, writable: false);
    }
}
