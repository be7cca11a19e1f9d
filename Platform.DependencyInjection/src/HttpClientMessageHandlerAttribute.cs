/*
 * Obsolete, repeatable, inherited class attribute naming a handler factory type;
 * HttpClientRegistration uses it only when its own registration attribute gives no factory.
 */
namespace Platform.DependencyInjection;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
[Obsolete("Use HttpClientRegistration")]
public class HttpClientMessageHandlerAttribute : Attribute
{
    public HttpClientMessageHandlerAttribute(Type httpMessageHandlerFactory)
    {
        HttpMessageHandlerFactory = httpMessageHandlerFactory;
    }

    public Type HttpMessageHandlerFactory { get; }
}
