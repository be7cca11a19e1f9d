/*
 * Turns byte arrays into Base64 text and back using the framework's Convert methods.
 */
namespace Platform.Converters;

public static class Base64Converter
{
    public static byte[] Decode(string source)
    {
        return Convert.FromBase64String(source);
    }

    public static string Encode(byte[] source)
    {
        return Convert.ToBase64String(source);
    }
}
