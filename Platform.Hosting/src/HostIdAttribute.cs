namespace Platform.Hosting
{
    /// <summary>
    /// Names the host type of an assembly; the hosts read it for App:HostType and App:HostId.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Assembly, Inherited = false)]
    public class HostIdAttribute : System.Attribute
    {
        public HostIdAttribute(string hostType)
        {
            HostType = hostType;
        }

        public string HostType { get; }
    }
}
