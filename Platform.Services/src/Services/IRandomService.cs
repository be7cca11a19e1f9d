namespace Platform.Services
{
    public interface IRandomService
    {
        /// <summary>
        /// Returns a non-negative random integer.
        /// </summary>
        int Next();

        /// <summary>
        /// Returns a non-negative random integer that is less than the specified maximum.
        /// </summary>
        int Next(int max);

        /// <summary>
        /// Returns a random integer that is within a specified range.
        /// </summary>
        int Next(int min, int max);

        /// <summary>
        /// Returns a value at least 0.0 and below 1.0.
        /// </summary>
        double NextDouble();
    }
}
