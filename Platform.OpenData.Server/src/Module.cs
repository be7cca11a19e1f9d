namespace Platform.OpenData.Server;

/// <summary>
/// Instructions to configure and add services for Open Data Server
/// </summary>
public class Module 
{
    /// <summary>
    /// Default constructor for Module.
    /// </summary>
    public Module()
    {
    }
}
