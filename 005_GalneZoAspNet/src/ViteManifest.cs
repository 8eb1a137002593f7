using System.Text.Json;

namespace GalneZo.Common;

/// <summary>
/// Reads the Vite build manifest under the web root and resolves entry points to script URLs.
/// </summary>
public static class ViteManifest
{
    public static string GetScriptVirtualPath(string entryName, string webRootPath)
    {
        string manifestPath = Directory.EnumerateFiles(webRootPath, "manifest.json", SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new FileNotFoundException("Vite manifest not found.", webRootPath);
        // Vite 5 and later write the manifest to <outDir>/.vite/manifest.json.
        string outDir = Path.GetDirectoryName(manifestPath)!;
        if (Path.GetFileName(outDir) == ".vite")
        {
            outDir = Path.GetDirectoryName(outDir)!;
        }

        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        foreach (JsonProperty entry in manifest.RootElement.EnumerateObject())
        {
            if (entry.Name == entryName || (entry.Value.TryGetProperty("name", out JsonElement name) && name.GetString() == entryName))
            {
                string file = Path.Combine(outDir, entry.Value.GetProperty("file").GetString()!);
                return "/" + Path.GetRelativePath(webRootPath, file).Replace('\\', '/');
            }
        }

        throw new KeyNotFoundException($"Vite entry '{entryName}' not found in {manifestPath}.");
    }
}
