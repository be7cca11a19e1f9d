using System.Security.Cryptography;
using Platform.DependencyInjection;

namespace Platform.Services;

/// <summary>
/// Provides an implementation of the <see cref="IRandomService"/> class that produces random numbers.
/// </summary>
[Singleton(typeof(IRandomService))]
public class RandomService : IRandomService
{
    /// <summary>
    /// A random number generator instance.
    /// </summary>
    private RandomNumberGenerator _Random;

    /// <summary>
    /// Default constructor.
    /// </summary>
    public RandomService()
    {
        // A cryptographic generator, so values are suitable where predictability matters.
        _Random = RandomNumberGenerator.Create();
    }

    /// <summary>
    /// Generates a random integer.
    /// </summary>
    public int Next()
    {
        var bytes = new byte[4];
        _Random.GetBytes(bytes);
        // Covers the full int range, negative values included.
        return BitConverter.ToInt32(bytes, 0);
    }

    /// <summary>
    /// Generates a random integer up to the specified maximum value.
    /// </summary>
    /// <param name="max">A maximum value.</param>
    /// <returns>A random integer that is less than or equal to the specified maximum value.</returns>
    public int Next(int max)
    {
        // max is inclusive, so Next(5) returns 0 through 5.
        return Next(0, max);
    }

    /// <summary>
    /// Generates a random signed integer in the specified range.
    /// </summary>
    /// <param name="min">The inclusive lower bound of the random int returned.</param>
    /// <param name="max">The inclusive upper bound of the random int returned. Must be greater than or equal to
    ///     <paramref name="min"/>.</param>
    /// <returns>A 32-bit signed integer greater than or equal to <paramref name="min"/> and less than or equal to
    /// <paramref name="max"/>. If <paramref name="min"/> equals <paramref name="max"/>,
    /// <paramref name="min"/> is returned.</returns>
    public int Next(int min, int max)
    {
        // Math.Min clamps the case NextDouble returns exactly 1.0. Example: min 1, max 3 gives 1 +
        // floor(d*3), one of 1, 2 or 3. max - min + 1 is computed as long so a range spanning
        // all of int fits.
        return (int)Math.Min(max, min + (long)(NextDouble()*((long)max - min + 1)));
    }

    /// <summary>
    /// Generates a random floating point number between 0 and 1.
    /// </summary>
    public double NextDouble()
    {
        var bytes = new byte[8];
        _Random.GetBytes(bytes);
        // Dividing by ulong.MaxValue gives a value in [0, 1], with 1 itself possible.
        return BitConverter.ToUInt64(bytes, 0) / (double)ulong.MaxValue;
    }
}
