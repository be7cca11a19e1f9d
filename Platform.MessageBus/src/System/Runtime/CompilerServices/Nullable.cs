/*
 * Declares internal attribute types in System.Runtime.CompilerServices, each keeping its
 * constructor argument in a public readonly field; AttributeUsage allows each of them only once
 * per target.
 */
#pragma warning disable CA1812 // Nullable Reference Type Attributes

// ReSharper disable all
// Code coverage: disabled because polyfills
// <coverage: exclude>

using System;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Wraps the single byte in a one-element array, so NullableAttribute(2) and
        /// NullableAttribute(new byte[] { 2 }) expose the same NullableFlags.
        /// </summary>
        public NullableAttribute(byte c)
        {
            NullableFlags = new[] { c };
        }

        public NullableAttribute(byte[] c)
        {
            // Stores the caller's array itself, not a copy.
            NullableFlags = c;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Holds one byte, unlike the array form of NullableAttribute.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte c)
        {
            Flag = c;
        }
    }

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int c)
        {
            Version = c;
        }
    }
}
