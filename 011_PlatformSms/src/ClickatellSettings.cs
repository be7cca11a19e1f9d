namespace Platform.Sms
{
    /// <summary>
    /// Gateway address, credentials and API id, read by ClickatellService at startup and on each
    /// change.
    /// </summary>
    public class ClickatellSettings
    {
        public string WebAddress { get; }
        public string Username { get; }
        public string Password { get; }
        public string ClientID { get; }
        public string ApiID { get; }
    }
}
