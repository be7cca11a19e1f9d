namespace Platform.Hosting
{
    /// <summary>
    /// Read from an exit handler's result: SkipNone lets the next handler run; any other value
    /// (such as a failure exit code) skips the remaining handlers.
    /// </summary>
    public enum ApplicationExitResult
    {
        SkipNone = 0
    }
}
