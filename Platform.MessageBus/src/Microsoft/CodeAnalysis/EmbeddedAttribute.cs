#pragma warning disable CA1050 // Declare types in namespaces

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// The purpose of this attribute is to avoid taking direct dependency on the attribute type
    /// that some of Roslyn public APIs return (the type is defined in mscorlib).
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
