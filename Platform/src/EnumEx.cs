/*
 * Converts enum values to and from text, preferring strings from EnumStringAttribute over member
 * names. It also tests and updates flags on int-backed enums through boxing casts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Platform;

public static class EnumEx {
    public static string ToString(this Enum value, bool useAttributes = false) {
        // A combined flags value has a comma-joined name that matches no field, so fieldInfo is
        // null and the plain name is returned.
        FieldInfo fieldInfo = value.GetType().GetField(value.ToString());
        if(useAttributes) {
            EnumStringAttribute attribute = fieldInfo?.GetCustomAttribute<EnumStringAttribute>();
            if(attribute != null)
                return attribute.StringValues.FirstOrDefault() ?? value.ToString();
        }
        return value.ToString();
    }

    public static bool TryParse<TEnum>(string value, bool ignoreCase, out TEnum @enum) where TEnum : struct, Enum {
        foreach(FieldInfo fieldInfo in typeof(TEnum).GetFields()) {
            EnumStringAttribute attribute = fieldInfo.GetCustomAttribute<EnumStringAttribute>();
            if(attribute == null)
                continue;
            // Each string matches exactly, or ignoring case when either the caller or the
            // attribute asks for it. The first matching field wins, and only after no field
            // matches does Enum.TryParse try member names and numeric text.
            if(attribute.StringValues.Any(s => s == value || ((ignoreCase || attribute.IgnoreCase) && s.Equals(value, StringComparison.InvariantCultureIgnoreCase)))) {
                @enum = (TEnum)fieldInfo.GetValue(null);
                return true;
            }
        }
        return Enum.TryParse<TEnum>(value, ignoreCase, out @enum);
    }

    public static T Parse<T>(this string source, T @default) where T : struct, Enum {
        // Always ignores case and returns @default when parsing fails.
        return TryParse<T>(source, true, out T value) ? value : @default;
    }

    public static bool Has<T>(this Enum type, T value) {
        try {
            // Unboxing to int throws for enums with another underlying type, and that is caught as
            // false. For example, 3 with value 2 gives 3 & 2 == 2, which is true, and a value of 0
            // is always contained.
            return (((int)(object)type & (int)(object)value) == (int)(object)value);
        } catch {
            return false;
        }
    }

    public static bool Is<T>(this Enum type, T value) {
        try {
            return ((int)(object)type == (int)(object)value);
        } catch {
            return false;
        }
    }

    public static T Add<T>(this Enum type, T value) {
        try {
            // ORs the two ints; an enum with a non-int underlying type is rethrown as
            // ArgumentException.
            return (T)(object)((int)(object)type | (int)(object)value);
        } catch(Exception ex) {
            throw new ArgumentException($"Could not append value from enumerated type '{typeof(T).Name}'.", ex);
        }
    }

    public static T Remove<T>(this Enum type, T value) {
        try {
            return (T)(object)((int)(object)type & ~(int)(object)value);
        } catch(Exception ex) {
            throw new ArgumentException($"Could not remove value from enumerated type '{typeof(T).Name}'.", ex);
        }
    }

    public static IEnumerable<T> GetValues<T>() {
        // IsLiteral keeps only the const fields, which for an enum are its members.
        return typeof(T).GetFields().Where(x => x.IsLiteral).Select(field => (T)field.GetValue(null));
    }

    public static T GetAttributeOfType<T>(this Enum enumVal) where T : Attribute {
        // Takes the first member with the value's name; a combined flags value has no such member
        // and yields null.
        object[] attributes = enumVal.GetType().GetMember(enumVal.ToString()).FirstOrDefault()?.GetCustomAttributes(typeof(T), false);
        return attributes == null || attributes.Length == 0 ? null : (T)attributes[0];
    }
}
