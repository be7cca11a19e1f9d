/*
 * Reads typed settings from analyzer config options, where each setting sits under the key
 * "build_property." + class + "_" + name. For example, class Foo and name Enabled give
 * build_property.Foo_Enabled. A missing value yields the caller's default.
 */
using System;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Platform.DependencyInjection.SourceGenerators
{
    internal static class AnalyzerConfigOptionsExtensions
    {
        public static bool GetBoolean(this AnalyzerConfigOptions options, string @class, string name, bool @default)
        {
            // A value that is missing, empty or not parsable as true or false falls back to the
            // default, so a misspelled setting never throws.
            if (!options.TryGetValue("build_property." + @class + "_" + name, out var value)
                || string.IsNullOrEmpty(value) || !bool.TryParse(value, out bool result))
            {
                return @default;
            }

            return result;
        }

        public static TEnum GetEnum<TEnum>(this AnalyzerConfigOptions options, string @class, string name, TEnum @default)
            where TEnum : struct, Enum
        {
            if (!options.TryGetValue("build_property." + @class + "_" + name, out var value)
                || string.IsNullOrEmpty(value) || !Enum.TryParse(value, out TEnum result))
            {
                return @default;
            }

            return result;
        }

        public static string GetString(this AnalyzerConfigOptions options, string @class, string name, string @default)
        {
            // Unlike the boolean and enum readers, a value that is present but empty is returned
            // as it stands and does not become the default.
            if (!options.TryGetValue("build_property." + @class + "_" + name, out var value))
            {
                return @default;
            }

            return value;
        }
    }
}
