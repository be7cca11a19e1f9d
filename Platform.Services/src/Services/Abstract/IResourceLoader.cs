/*
 * Declares loading a named resource as a stream, a byte array or a string, with optional path and
 * assembly arguments that default to null.
 */
namespace Platform.Services.Abstract;
using System.IO;
using System.Reflection;

public interface IResourceLoader
{
    Stream GetResourceStream(string filename, string path = null, Assembly assembly = null);
    byte[] GetResourceBytes(string filename, string path = null, Assembly assembly = null);
    string GetResourceString(string filename, string path = null, Assembly assembly = null);
}
