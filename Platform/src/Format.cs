/*
 * Small params helpers: Join and All hand the array to a ToString extension along with a separator
 * or a format. AsArray returns the params array itself, not a copy.
 */
using System.Collections.Generic;

namespace Platform;

public static class Format {
    public static List<T> AsList<T>(params T[] items) {
        return new List<T>(items);
    }

    public static T[] AsArray<T>(params T[] items) {
        return items;
    }

    public static string Join<T>(string seperator, params T[] items) {
        return AsArray(items).ToString(seperator);
    }

    public static string All<T>(string format, params T[] items) {
        return items.ToString("", format);
    }
}
