/*
 * Declares an internal, sealed attribute type with no members.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {

    }
}
