/*
 * Marks an interface as a bus topic with an optional name and the Version and Versions strings.
 * Each argument defaults to null and is stored as given.
 */
namespace Platform.MessageBus.Implementation
{
  using System;

  [AttributeUsage(AttributeTargets.Interface)]
  public class MessageBusTopicAttribute : Attribute
  {
    #region Constructors

    public MessageBusTopicAttribute(string name = null, string version = null, string versions = null)
    {
      this.Name = name;
      this.Version = version;
      this.Versions = versions;
    }

    #endregion

    public string Name { get; }
    public string Version { get; }
    public string Versions { get; }
  }
}
