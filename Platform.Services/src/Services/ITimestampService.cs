using System;

namespace Platform.Services
{
    public interface ITimestampService
    {
        /// <summary>
        /// This will ensure that the next timestamp created will be unique from the last one 
        /// returned from this call, so it can be used to disambiguate multiple requests.
        /// </summary>
        DateTimeOffset GetNextTimestamp();
    }
}
