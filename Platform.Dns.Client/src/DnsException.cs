using Platform.Dns.Enums;
using System;

namespace Platform.Dns.Client;
 
/// <summary>
/// The exception that is thrown when a DNS query fails.
/// </summary>
public class DnsException : Exception
{
  /// <summary>
  /// Each constructor keeps the server's response code so callers can branch on it instead of
  /// parsing the message.
  /// </summary>
  public DnsException(ResponseCode code) : base($"Dns query failed with error {code}")
  {
    this.ResponseCode = code;
  }

  /// <summary>
  /// Supplying a message replaces the default text, which otherwise includes the code.
  /// </summary>
  public DnsException(ResponseCode code, string message) : base(message)
  {
    this.ResponseCode = code;
  }

  public DnsException(ResponseCode code, string message, Exception innerException) : base(message, innerException)
  {
    this.ResponseCode = code;
  }

  public ResponseCode ResponseCode { get; }
}
