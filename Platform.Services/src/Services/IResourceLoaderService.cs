/*
 * Declares reading a named embedded resource as a stream, byte array or string, with an optional
 * folder path and source assembly.
 */
using System.IO;
using System.Reflection;

namespace Platform.Services
{
    public interface IResourceLoaderService
    {
        Stream GetResourceStream(string filename, string path=null, Assembly assembly=null);

        byte[] GetResourceBytes(string filename, string path = null, Assembly assembly = null);

        string GetResourceString(string filename, string path = null, Assembly assembly = null);
    }
}
