using System.Numerics;
#nullable enable
namespace Platform;

public static partial class INumberExtensions
{
    /// <summary>
    /// The limit.
    /// </summary>
    /// <param name="input">
    /// The input.
    /// </param>
    /// <param name="min">
    /// The min.
    /// </param>
    /// <param name="max">
    /// The max.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="T"/>.
    /// </returns>
    public static T Limit<T>(this T input, T min, T max)
        where T : INumber<T> => input.LimitMax(max).LimitMin(min);

    public static T LimitMax<T>(this T input, T max)
        where T : INumber<T> => input > max ? max : input;

    public static T LimitMin<T>(this T input, T min)
        where T : INumber<T> => input < min ? min : input;

}
