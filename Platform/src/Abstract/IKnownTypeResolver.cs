/*
 * Converts between serialized types and their registered names, in both directions.
 */
namespace Platform.Abstract
{
    using Platform.Net;
    using System;

    public interface IKnownTypeResolver
    {
        string TypeToName(Type serializedType);
        Type NameToType(string name);
    }
}
