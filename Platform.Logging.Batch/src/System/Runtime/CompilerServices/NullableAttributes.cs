/*
 * Two internal attributes holding nullability flags as bytes: one flag for a type or method
 * context, or an array of flags for a member, parameter or return value.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte b)
        {
            Flag = b;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte b)
        {
            // The single-byte form becomes a one-element array, so NullableFlags has the same
            // shape for both constructors.
            NullableFlags = new byte[1]
            {
                b
            };
        }

        public NullableAttribute(byte[] vals)
        {
            // The array reference is stored as passed, so later changes to it show through.
            NullableFlags = vals;
        }
    }
}
