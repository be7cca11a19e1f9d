/*
 * Settings for one outgoing client connection: topic lists, credentials, timeout, route cost,
 * routing and address groups. Addresses is a list of groups. GetAddresses rewrites every address
 * in every group by filling in a {name} placeholder from a hostname map, and returns one array per
 * configured group.
 */
namespace Platform.MessageBus.Implementation
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Extensions;

  public class MessageBusOptionsClient
  {
    public string[] IncomingTopics { get; set; }
    public string[] OutgoingTopics { get; set; }
    public string[][] Addresses { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Timeout { get; set; }
    /// <summary>
    /// Route cost of the links this side opens (null: the transport's own cost).
    /// </summary>
    public double? Cost { get; set; }
    public Dictionary<string, string> Hostnames { get; set; }
    public MessageBusOptionsRouting Routing { get; set; }

    /// <summary>
    /// The order is the caller's value, then this client's Timeout, then "1m". "none" gives null,
    /// and parsing uses 60 seconds as its default.
    /// </summary>
    public TimeSpan? GetTimeout(string timeout)
    {
      if (string.IsNullOrEmpty(timeout))
      {
        timeout = this.Timeout;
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
    /// Placeholders are filled only from this client's own Hostnames. Returns null when no
    /// addresses are configured.
    /// </summary>
    public string[][] GetAddresses()
    {
      var addresses = this.Addresses;
      if (addresses == null)
      {
        return null;
      }
      return addresses.Select(a => this.GetAddresses(a, null).ToArray()).ToArray();
    }

    /// <summary>
    /// Also draws on the bus-wide hostname map. Entries in this client's Hostnames override
    /// bus-wide entries with the same key.
    /// </summary>
    public string[][] GetAddresses(Dictionary<string, string> hostnames)
    {
      var addresses = this.Addresses;
      if (addresses == null)
      {
        return null;
      }
      return addresses.Select(a => this.GetAddresses(a, hostnames).ToArray()).ToArray();
    }

    /// <summary>
    /// The lookup map is case-insensitive and is rebuilt for each group. Only the first {...} in an
    /// address is replaced. An address is returned unchanged when either brace is missing or the
    /// first } comes before the first {. If the name has no non-empty value, the address is
    /// dropped, so a group can shrink or end up empty. Example: "{db}:5672" becomes "host1:5672"
    /// when db=host1 and is skipped when db is absent.
    /// </summary>
    private IEnumerable<string> GetAddresses(IEnumerable<string> addresses, Dictionary<string, string> hostnames)
    {
      var variables = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
      if (hostnames != null)
      {
        foreach (var name in hostnames)
        {
          variables[name.Key] = name.Value;
        }
      }
      if (this.Hostnames != null)
      {
        foreach (var name in this.Hostnames)
        {
          variables[name.Key] = name.Value;
        }
      }
      foreach (var address in addresses)
      {
        var openBraceIndex = address.IndexOf("{");
        var closeBraceIndex = address.IndexOf("}");
        if (openBraceIndex == -1 || closeBraceIndex == -1 || closeBraceIndex < openBraceIndex + 1)
        {
          yield return address;
        }
        else
        {
          var name = address.Substring(openBraceIndex + 1, closeBraceIndex - openBraceIndex - 1);
          if (variables != null && variables.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value))
          {
            // The whole "{name}" span, braces included, is cut out, and the value is inserted at
            // the same position.
            yield return address.Remove(openBraceIndex, closeBraceIndex - openBraceIndex + 1).Insert(openBraceIndex, value);
          }
        }
      }
    }
  }
}
