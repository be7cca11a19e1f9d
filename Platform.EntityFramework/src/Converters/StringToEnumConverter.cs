/*
 * Stores an enum as its name and reads it back with Enum.TryParse. When the stored text does not
 * parse, the caller's default is used instead.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Platform.EntityFramework.Converters;

/// <summary>
/// Converts strings to enums for EF Core
/// </summary>
public class StringToEnumConverter<TEnum> : ValueConverter<TEnum, string> where TEnum : struct, Enum
{
    public StringToEnumConverter(TEnum @default)
        : base(ToStoreExpression(), ToEntityExpression(@default))
    {
    }

    private static Expression<Func<TEnum, string>> ToStoreExpression()
    {
        var param = Expression.Parameter(typeof(TEnum), "value");

        // Calls ToString on the enum value; a value with no named member gives its number, such as
        // "5", which TryParse reads back as that number.
        return Expression.Lambda<Func<TEnum, string>>(
            Expression.Call(param, typeof(object).GetMethod(nameof(object.ToString))!),
            param);
    }

    /// <summary>
    /// The default is captured in the expression, so every read through this converter falls back
    /// to the same value; a null source fails to parse and also yields the default.
    /// </summary>
    private static Expression<Func<string, TEnum>> ToEntityExpression(TEnum @default)
        => value => ToEntity(value, @default);

    /// <summary>
    /// Converts a string to an enum of type TEnum.
    /// </summary>
    public static TEnum ToEntity(string source, TEnum @default)
        => Enum.TryParse(source, out TEnum value) ? value : @default;
}
