/*
 * Routing settings for a connection: topic patterns for each direction, and whether routed
 * messages are also handled locally.
 */
namespace Platform.MessageBus.Implementation
{
  public class MessageBusOptionsRouting
  {
    public string[] IncomingTopics { get; set; }
    public string[] OutgoingTopics { get; set; }
    public bool UseLocally { get; set; }
  }
}
