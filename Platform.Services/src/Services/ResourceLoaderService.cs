/*
 * Opens an embedded manifest resource by assembly name, dotted folder path and filename; the byte
 * and string readers both go through that lookup.
 */
using Platform.DependencyInjection;

using System.IO;
using System.Reflection;

namespace Platform.Services
{
    [Singleton]
    public class ResourceLoaderService : IResourceLoaderService
    {
        public Stream GetResourceStream(string filename, string path = null, Assembly assembly = null)
        {
            // Defaults to the assembly that called this method.
            assembly = assembly ?? Assembly.GetCallingAssembly();

            // Separators become dots and trailing dots are dropped, so assembly "App", path
            // "Data/Files/" and filename "x.txt" give "App.Data.Files.x.txt".
            path = path?.Replace("\\", ".").Replace("/", ".").TrimEnd('.');

            path = string.IsNullOrEmpty(path)
                ? string.Join(".", new string[] { assembly.GetName().Name, filename.TrimStart('.') })
                : string.Join(".", new string[] { assembly.GetName().Name, path, filename.TrimStart('.') });

            return assembly.GetManifestResourceStream(path);
        }

        public byte[] GetResourceBytes(string filename, string path = null, Assembly assembly = null)
        {
            // The caller is resolved here, since inside GetResourceStream the calling assembly
            // would be this service's own.
            using var stream = GetResourceStream(filename, path, assembly ?? Assembly.GetCallingAssembly());

            using var memory = new MemoryStream();

            stream.CopyTo(memory);

            return memory.ToArray();
        }

        public string GetResourceString(string filename, string path = null, Assembly assembly = null)
        {
            using var stream = GetResourceStream(filename, path, assembly ?? Assembly.GetCallingAssembly());

            using var reader = new StreamReader(stream);

            return reader.ReadToEnd();
        }
    }
}
