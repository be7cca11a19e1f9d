/*
 * Maps an unsigned 64-bit value on the entity to an 8-byte array in the store. Byte order is
 * reversed in both directions, so on a little-endian machine the stored bytes are big-endian, the
 * order SQL Server uses for rowversion. Both directions are expression trees passed to the
 * ValueConverter base.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Platform.EntityFramework.Converters;

/// <summary>
/// [Value conversion to handle SQL Server's "rowversion" datatype -- CLR unsigned long <-> store bytes](https://learn.microsoft.com/en-us/ef/core/modeling/value-conversions?tabs=data-annotations#sql-server-rowversion-type)
/// </summary>
public class RowVersionToULongConverter : ValueConverter<ulong, byte[]>
{
    public RowVersionToULongConverter()
        : base(ToBytes(), ToULong())
    {
    }

    /// <summary>
    /// BitConverter gives the bytes in machine order, and ReverseLong flips them.
    /// </summary>
    private static Expression<Func<ulong, byte[]>> ToBytes()
        => value => ReverseLong(BitConverter.GetBytes(value));

    /// <summary>
    /// Finds BitConverter.ToUInt64(byte[], int) and the private ReverseLong by reflection, so the
    /// tree calls them directly with a start index of 0.
    /// </summary>
    private static Expression<Func<byte[], ulong>> ToULong()
    {
        var param = Expression.Parameter(typeof(byte[]), "value");

        // Any array whose length is not 8, including an empty one, reads back as 0 and never
        // reaches ReverseLong, which indexes bytes 0 to 7.
        return Expression.Lambda<Func<byte[], ulong>>(
            Expression.Condition(
                Expression.NotEqual(
                    Expression.ArrayLength(param),
                    Expression.Constant(8)),
                Expression.Constant(0ul),
                Expression.Call(
                    typeof(BitConverter).GetMethod(
                        nameof(BitConverter.ToUInt64),
                        new[] {typeof(byte[]), typeof(int)}),
                    Expression.Call(
                        typeof(RowVersionToULongConverter).GetMethod(
                            nameof(ReverseLong),
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Static,
                            null,
                            new[] {typeof(byte[])},
                            null),
                        param),
                    Expression.Constant(0))),
            param);
    }

    /// <summary>
    /// Returns a new array, so the input is not changed; bytes 01 02 … 08 come back as 08 07 … 01.
    /// </summary>
    private static byte[] ReverseLong(byte[] bytes)
        => new[]
        {
            bytes[7],
            bytes[6],
            bytes[5],
            bytes[4],
            bytes[3],
            bytes[2],
            bytes[1],
            bytes[0]
        };
}
