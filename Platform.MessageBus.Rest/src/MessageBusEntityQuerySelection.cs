/*
 * Query options: a where string, order and include name lists, and skip and take counts that stay
 * unset when null.
 */
namespace Platform.MessageBus.Rest {
    public class MessageBusEntityQuerySelection {
        public string Where { get; set; }

        public string[] Order { get; set; }

        public string[] Include { get; set; }

        public int? Skip { get; set; }

        public int? Take { get; set; }
    }
}
