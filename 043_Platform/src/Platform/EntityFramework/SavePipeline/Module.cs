namespace Platform.EntityFramework.SavePipeline
{
    /// <summary>
    /// Empty type, kept only for the namespace it names.
    /// </summary>
    public class Module
    {
    }
}
