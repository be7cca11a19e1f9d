/*
 * Holds one settable string name paired with its value; neither property is validated, and each
 * stays null until assigned.
 */
namespace Platform.MessageBus.Models
{
    public class NameAndValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
