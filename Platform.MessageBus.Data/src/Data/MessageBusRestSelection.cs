/*
 * Query input for Get: a where string, order and include lists, and optional skip and take.
 */
namespace Platform.MessageBus.Data
{
    public class MessageBusRestSelection
    {
        public string Where { get; set; }

        public string[] Order { get; set; }

        public string[] Include { get; set; }

        public int? Skip { get; set; }

        public int? Take { get; set; }
    }
}
