/*
 * Converts a Guid to and from a 32-character uppercase hex form with no hyphens or braces.
 */
using System;

namespace Platform;

public static class GuidExtensions {
    public static bool IsEmpty(this Guid guid) {
        return Guid.Empty.Equals(guid);
    }

    public static string ToCompactString(this Guid guid) {
        return guid.ToString().ToUpper().Replace("{", "").Replace("}", "").Replace("-", "");
    }

    public static Guid FromCompactString(string text) {
        if(text == null)
            throw new ArgumentNullException("text");
        if(text.Length != 32)
            throw new ArgumentException("Text should be 32 characters in length", "text");
        // Puts the hyphens back in the 8-4-4-4-12 layout; Guid.Parse throws FormatException on
        // non-hex characters.
        return Guid.Parse(text.Substring(0, 8) + "-" + text.Substring(8, 4) + "-" + text.Substring(12, 4) + "-" + text.Substring(16, 4) + "-" + text.Substring(20, 12));
    }
}
