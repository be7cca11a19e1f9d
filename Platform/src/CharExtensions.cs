namespace Platform;

public static class CharExtensions
{
    /// <summary>
    /// 0-9, a-f or A-F.
    /// </summary>
    public static bool IsHex(this char c) => char.IsAsciiHexDigit(c);
}
