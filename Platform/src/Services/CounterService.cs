/*
 * A sequence source whose Value getter returns the counter and then increments it under a lock, so
 * concurrent reads get distinct numbers: 0, then 1, then 2.
 */
namespace Platform.Services
{
    public class CounterService : ICounterService
    {
        private object _Lock = new object();

        private long _Counter = 0;

        public long Value
        {
            get
            {
                lock (_Lock)
                {
                    var result = _Counter++;
                    return result;
                }
            }
        }
    }
}
