namespace Platform;

/// <summary>
/// The int extensions.
/// </summary>
public static class IntExtensions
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
    /// The <see cref="int"/>.
    /// </returns>
    public static int Limit(this int input, int min, int max) => Math.Max(Math.Min(input, max), min);
}
