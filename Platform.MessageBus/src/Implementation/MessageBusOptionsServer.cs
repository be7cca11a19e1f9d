/*
 * Settings for the listening side of the bus: topic lists, listen addresses, identity parts,
 * timeout, route cost and routing.
 */
namespace Platform.MessageBus.Implementation
{
  using System;
  using Extensions;

  public class MessageBusOptionsServer
  {
    public string[] IncomingTopics { get; set; }
    public string[] OutgoingTopics { get; set; }
    public string[] Addresses { get; set; }
    public string HostName { get; set; }
    public string InstanceName { get; set; }
    public string ServiceName { get; set; }
    public string Timeout { get; set; }
    /// <summary>
    /// Route cost of the links this side opens (null: the transport's own cost).
    /// </summary>
    public double? Cost { get; set; }
    public MessageBusOptionsRouting Routing { get; set; }

    /// <summary>
    /// The order is the caller's value, then this Timeout, then "5s". "none" gives null. Parsing
    /// uses 5 seconds as its default, unlike the one-minute default of the bus and client helpers.
    /// </summary>
    public TimeSpan? GetTimeout(string timeout)
    {
      if (string.IsNullOrEmpty(timeout))
      {
        timeout = this.Timeout;
      }
      if (string.IsNullOrEmpty(timeout))
      {
        timeout = "5s";
      }
      if (timeout.IsEqualToAfterTrim("none"))
      {
        return null;
      }
      return timeout.ToTimeSpan(TimeSpan.FromSeconds(5));
    }
  }
}
