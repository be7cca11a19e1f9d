/*
 * Serves random numbers from one Random instance and locks on it for each call, because Random is
 * not built for concurrent use.
 */
namespace Platform.Services
{
    using System;

    public class RandomService : IRandomService
    {
        /// <summary>
        /// The field is static, so every RandomService object draws from this single shared
        /// sequence.
        /// </summary>
        private static Random _Random = new Random();

        public int Next()
        {
            lock (_Random) { return _Random.Next(); }
        }

        public int Next(int max)
        {
            lock (_Random) { return _Random.Next(max); }
        }

        public int Next(int min, int max)
        {
            lock (_Random) { return _Random.Next(min, max); }
        }

        public double NextDouble()
        {
            lock (_Random) { return _Random.NextDouble(); }
        }
    }
}
