/*
 * Attribute that may be put on a property more than once, each time pairing an index with a name;
 * both values are stored exactly as given.
 */
namespace Platform.MessageBus.Implementation
{
  using System;

  [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
  public class MessageBusArgumentAttribute : Attribute
  {
    #region Constructors

    public MessageBusArgumentAttribute(int index, string name)
    {
      this.Index = index;
      this.Name = name;
    }

    #endregion

    public int Index { get; }
    public string Name { get; }
  }
}
