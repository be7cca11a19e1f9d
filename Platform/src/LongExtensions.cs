namespace Platform;

/// <summary>
/// The long extensions.
/// </summary>
public static class LongExtensions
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
    /// <returns>
    /// The <see cref="long"/>.
    /// </returns>
    public static long Limit(this long input, long min, long max) => Math.Max(Math.Min(input, max), min);
}
