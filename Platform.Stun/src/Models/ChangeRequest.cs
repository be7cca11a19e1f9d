namespace Platform.Stun.Models
{
    /// <summary>
    /// Represents the 'CHANGE-REQUEST' type, used for negotiating 'CHANGED-ADDRESS'.
    /// </summary>
    public record ChangeRequest
    {
        private readonly bool _changeIP;
        private readonly bool _changePort;

        /// <summary>
        /// Both flags default to true, which asks the server to answer from a different IP and a
        /// different port.
        /// </summary>
        public ChangeRequest(bool ChangeIP = true, bool ChangePort = true)
        {
            _changeIP = ChangeIP;
            _changePort = ChangePort;
        }

        /// <summary>
        /// A value indicating whether to change IP or not.
        /// </summary>
        public bool ChangeIP
        {
            get => _changeIP;
            init => _changeIP = value;
        }

        /// <summary>
        /// A value indicating whether to change port or not.
        /// </summary>
        public bool ChangePort
        {
            get => _changePort;
            init => _changePort = value;
        }

        /// <summary>
        /// Lets callers write var (ip, port) = request, in the same order as the constructor.
        /// </summary>
        public void Deconstruct(out bool ChangeIP, out bool ChangePort)
        {
            ChangeIP = this.ChangeIP;
            ChangePort = this.ChangePort;
        }
    }
}
