/*
 * Holds two string constants, "*" named All and "none" named None.
 */
#pragma warning disable CA1506


namespace Platform.MessageBus.Rest {
    public class MessageBusEntitySelection {

        public const string All = "*";
        public const string None = "none";
    }
}
