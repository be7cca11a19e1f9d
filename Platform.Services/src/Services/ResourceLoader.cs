using System.Reflection;
using Platform.DependencyInjection;

namespace Platform.Services;

[Singleton(typeof(IResourceLoader))]
public class ResourceLoader : IResourceLoader
{
    public Stream? GetResourceStream(
        string filename,
        string? path = null,
        Assembly? assembly = null)
    {
        // GetCallingAssembly is evaluated here, so calls routed through the other methods pass
        // their own caller explicitly to avoid resolving to this assembly.
        assembly ??= Assembly.GetCallingAssembly();
        path = path?
            .Replace("\\", ".")
            .Replace("/", ".")
            .TrimEnd('.');

        // Example: assembly "App", path "Text/Sub/", file "mimetypes.json" gives
        // "App.Text.Sub.mimetypes.json"; empty parts are dropped so no double dots appear.
        path = string.Join(".", new[] { assembly.GetName().Name, path, filename.TrimStart('.') }
            .Where(part => !string.IsNullOrEmpty(part)));

        // Returns null when no resource matches the name.
        return assembly.GetManifestResourceStream(path);
    }

    public byte[]? GetResourceBytes(
        string filename,
        string? path = null,
        Assembly? assembly = null)
    {
        using var stream = GetResourceStream(
            filename,
            path,
            assembly ?? Assembly.GetCallingAssembly());

        if (stream == null)
            return null;

        using var target = new MemoryStream();

        stream.CopyTo(target);
        return target.ToArray();
    }

    /// <summary>
    /// Loads a resource in the specified assembly.
    /// </summary>
    /// <param name="filename">The name of the resource; for
    /// example: "mimetypes.json".</param>
    /// <param name="path">An optional path, expressed in file-system format,
    /// from which to load the resource; for example: "Text".</param>
    /// <param name="assembly">An optional assembly instance from which to load the
    /// resource. If not specified, the assembly of the calling class is used.</param>
    /// <returns>A string containing the contents of the resource.</returns>
    public string? GetResourceString(
        string filename,
        string? path = null,
        Assembly? assembly = null)
    {
        using var stream = GetResourceStream(
            filename,
            path,
            assembly ?? Assembly.GetCallingAssembly());

        if (stream == null)
            return null;

        using var target = new StreamReader(stream);

        return target.ReadToEnd();
    }
}
