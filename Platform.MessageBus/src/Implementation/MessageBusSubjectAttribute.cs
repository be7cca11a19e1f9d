/*
 * Marks an event, method or property as a bus subject. Every setting is optional: a name, a
 * timeout string, a message type (None by default), and the IncludeTimeoutInMessageBus and Ignore
 * flags, which are false by default. The constructor only stores the values.
 */
namespace Platform.MessageBus.Implementation
{
  using System;
  using Enums;

  [AttributeUsage(AttributeTargets.Event | AttributeTargets.Method | AttributeTargets.Property)]
  public class MessageBusSubjectAttribute : Attribute
  {
    #region Constructors

    public MessageBusSubjectAttribute(string name = null, string timeout = null, MessageType messageType = MessageType.None, bool includeTimeoutInMessageBus = false, bool ignore = false)
    {
      this.Name = name;
      this.MessageType = messageType;
      this.Timeout = timeout;
      this.IncludeTimeoutInMessageBus = includeTimeoutInMessageBus;
      this.Ignore = ignore;
    }

    #endregion

    public string Name { get; }
    public MessageType MessageType { get; }
    public bool IncludeTimeoutInMessageBus { get; }
    public bool Ignore { get; }
    public string Timeout { get; }
  }
}
