/*
 * Holds the message bus configuration, registered under the name "MessageBus" through the
 * OptionsRegistration attribute. It has an optional server section, named client sections, a
 * shared hostname map and the parts of the local host name. The timeout helpers resolve a value in
 * this order: the caller's value, then Server.Timeout, then one minute. A value of "none" means no
 * timeout and gives null. GetAddresses looks up a client by name and resolves its address
 * templates with the shared Hostnames map.
 */
namespace Platform.MessageBus.Implementation
{
  using System;
  using System.Collections.Generic;
  using Extensions;
  using Microsoft.Extensions.Configuration;

  [Platform.DependencyInjection.OptionsRegistration("MessageBus")]
  public class MessageBusOptions 
  {
    public MessageBusOptionsServer Server { get; set; }
    public Dictionary<string, MessageBusOptionsClient> Clients { get; set; }
    public Dictionary<string, string> Hostnames { get; set; }
    public string ServiceName { get; set; }
    public string HostName { get; set; }
    public string InstanceName { get; set; }

    /// <summary>
    /// "service:host:instance", trailing empty parts left out.
    /// </summary>
    public string GetHostFullName() => Hostname.Join(this.ServiceName, this.HostName, this.InstanceName);

    /// <summary>
    /// The timeout a request waits for its response: the caller's value, else the server timeout.
    /// </summary>
    public TimeSpan? GetRequestTimeout(TimeSpan? timeout) => this.GetTimeout(timeout);

    /// <summary>
    /// Example: with a null timeout and no Server, "1m" is used. "none" is compared after trimming
    /// and returns null. Any other string goes to ToTimeSpan, which is passed 60 seconds as its
    /// default.
    /// </summary>
    public TimeSpan? GetTimeout(string timeout)
    {
      if (string.IsNullOrEmpty(timeout))
      {
        timeout = this.Server?.Timeout;
      }
      if (string.IsNullOrEmpty(timeout))
      {
        timeout = "1m";
      }
      if (timeout.IsEqualToAfterTrim("none"))
      {
        return null;
      }
      return timeout.ToTimeSpan(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// A non-null value from the caller is returned unchanged, zero included. Otherwise the same
    /// Server.Timeout, then "1m", then "none" chain as the string overload applies.
    /// </summary>
    public TimeSpan? GetTimeout(TimeSpan? timeout)
    {
      if (timeout != null)
      {
        return timeout.Value;
      }
      var value = this.Server?.Timeout;
      if (string.IsNullOrEmpty(value))
      {
        value = "1m";
      }
      if (value.IsEqualToAfterTrim("none"))
      {
        return null;
      }
      return value.ToTimeSpan(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Returns null when no clients are configured or the name is not a key. A null Clients map is
    /// checked before the lookup is tried.
    /// </summary>
    public string[][] GetAddresses(string clientName)
    {
      if (this.Clients == null || !this.Clients.TryGetValue(clientName, out var clientOptions))
      {
        return null;
      }
      return clientOptions.GetAddresses(this.Hostnames);
    }
  }
}
