/*
 * Adds a null-aware string comparison: two nulls are equal, one null never matches, and otherwise
 * strings compare with invariant-culture, case-insensitive rules.
 */
using System;
using System.Net.Mail;
using System.Security.Cryptography;

namespace Platform.Http.Net
{
	public static class NetExtensions
	{
        internal static bool IsEqualTo(this string source, string target)
        {
            if (source == null && target == null) return true;
            if (source == null && target != null) return false;
            if (source != null && target == null) return false;
            return string.Compare(source, target, StringComparison.InvariantCultureIgnoreCase) == 0;
        }
    }
}
