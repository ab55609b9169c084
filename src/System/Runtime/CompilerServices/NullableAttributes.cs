/*
 * Declares an internal NullableAttribute that holds an array of byte flags. It may be applied once
 * to classes, properties, fields, events, parameters, return values and generic parameters, and is
 * not inherited.
 */
namespace System.Runtime.CompilerServices
{
#pragma warning disable CA1018 // Mark attributes with AttributeUsageAttribute
#pragma warning disable CA1019 // define accessors for attribute arguments
#pragma warning disable CA1813 // Avoid unsealed attributes

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : System.Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single flag is wrapped in a one-element array.
        /// </summary>
        public NullableAttribute(byte flag)
        {
            NullableFlags = new byte[] { flag };
        }

        /// <summary>
        /// Keeps the caller's array itself, not a copy.
        /// </summary>
        public NullableAttribute(byte[] flags)
        {
            NullableFlags = flags;
        }
    }
}
