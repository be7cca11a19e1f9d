/*
 * Empty public class with no members or behavior.
 */
namespace Platform.MessageBus.Rest {
    public class Module { }
}
