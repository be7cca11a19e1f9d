/*
 * Exposes an assembly's manifest resources through the IFileProvider interface as one flat set
 * with no folders. The provider holds only the assembly, and each lookup builds a new file-info or
 * directory object. Those objects read the assembly's resource names and streams when they are
 * asked. Watching for changes is not supported, so Watch always returns the null change token.
 */
namespace Platform.Hosting
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Microsoft.Extensions.FileProviders;
    using Microsoft.Extensions.Primitives;

    public class EmbeddedResourceFileProvider : IFileProvider
    {
        readonly Assembly Assembly;

        /// <summary>
        /// Create a file provider for all embedded resources using an assembly
        /// </summary>
        public EmbeddedResourceFileProvider(Assembly assembly)
        {
            Assembly = assembly;
        }

        public IDirectoryContents GetDirectoryContents(string subpath)
        {
            // Enumeration ignores the subpath; only Exists depends on it.
            return new EmbeddedResourceDirectoryContents(Assembly, subpath);
        }

        public IFileInfo GetFileInfo(string subpath)
        {
            // No lookup happens here. A missing resource shows up as Exists being false, or as
            // FileNotFoundException from Length or CreateReadStream.
            return new EmbeddedResourceFileInfo(Assembly, subpath);
        }

        public IChangeToken Watch(string filter)
        {
            return NullChangeToken.Singleton;
        }

        public class EmbeddedResourceFileInfo : IFileInfo
        {
            readonly Assembly Assembly;
 
            public EmbeddedResourceFileInfo(Assembly assembly, string name)
            {
                Assembly = assembly;
                Name = name;
            }

            public string Name { get; }

            public bool IsDirectory => false;

            /// <summary>
            /// Reports the current time on every read, so anything comparing timestamps sees the
            /// file as just modified.
            /// </summary>
            public DateTimeOffset LastModified => DateTimeOffset.UtcNow;

            public string? PhysicalPath => null;

            /// <summary>
            /// Needs an exact, case-sensitive match against a full manifest resource name; partial
            /// or differently cased names report false.
            /// </summary>
            public bool Exists => Assembly.GetManifestResourceNames().Any(n => n == Name);

            public long Length
            {
                get
                {
                    // Opens a resource stream and disposes it just to read its length, so each
                    // read of Length does a fresh lookup.
                    using var stream = Assembly.GetManifestResourceStream(Name);
                    if (stream == null)
                        throw new FileNotFoundException();

                    return stream.Length;
                }
            }

            public Stream CreateReadStream()
            {
                // The open stream is handed to the caller, who must dispose it.
                var stream = Assembly.GetManifestResourceStream(Name);
                if (stream == null)
                    throw new FileNotFoundException();

                return stream;
            }
        }

        public class EmbeddedResourceDirectoryContents : IDirectoryContents
        {
            readonly string Name;
            readonly Assembly Assembly;
 
            public EmbeddedResourceDirectoryContents(Assembly assembly, string name)
            {
                Name = name;
                Assembly = assembly;
            }

            /// <summary>
            /// Only the root, given as a null or empty subpath, counts as an existing directory.
            /// </summary>
            public bool Exists => String.IsNullOrEmpty(Name);

            public IEnumerator<IFileInfo> GetEnumerator()
            {
                // Every resource in the assembly is yielded, whatever subpath was requested.
                foreach (var name in Assembly.GetManifestResourceNames())
                    yield return new EmbeddedResourceFileInfo(Assembly, name);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
