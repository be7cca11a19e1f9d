using System;

namespace Platform.Tasks
{
    /// <summary>
    /// it requests a restart only for the task that is running
    /// the exception handling does a cleanup and then runs the prepare and worker tasks again
    /// </summary>
    public class TaskRestartException : Exception
    {
        public TaskRestartException() { }

        public TaskRestartException(string reason) : base(reason){}
    }
}
