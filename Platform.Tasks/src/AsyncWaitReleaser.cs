using System;

namespace Platform.Tasks {
    // A generic IDisposable that releases the lock on an AsyncWait
    public class AsyncWaitReleaser : IDisposable {
        AsyncWait _Waiter;

        internal AsyncWaitReleaser(AsyncWait waiter) {
            _Waiter = waiter;
        }

        /// <summary>
        /// Each call releases once, so disposing twice releases two waiters.
        /// </summary>
        public void Dispose() {
            _Waiter.Release();            
        }
    }
}
