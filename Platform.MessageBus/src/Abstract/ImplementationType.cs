namespace Platform.MessageBus.Abstract
{
    /// <summary>
    /// Go into the final code
    /// </summary>
    public enum ImplementationType
    {
        /// <summary>
        /// May need to run in a separate thread
        /// </summary>
        Event,

        /// <summary>
        /// May need to run in a separate thread
        /// </summary>
        Observer,

        /// <summary>
        /// May need to run in a separate thread
        /// </summary>
        Observable,
        
        /// <summary>
        /// May need to run in a separate thread
        /// </summary>
        Subject,

        /// <summary>
        /// Any method that returns (for example a function) can be detected as an event handler
        /// </summary>
        Method,
        
        /// <summary>
        /// Any method that returns (for example a function) can be detected as an event handler
        /// </summary>
        Func,
        
        /// <summary>
        /// Any method that returns (for example a function) can be detected as an event handler
        /// </summary>
        Action
    }
}
