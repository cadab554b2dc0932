/*
 * Declares two internal, sealed attribute types whose constructors take byte flags and keep
 * nothing. Each may be applied once per target and is not inherited.
 */
namespace System.Runtime.CompilerServices
{
#pragma warning disable CA1019 // Define accessors for attribute arguments
#pragma warning disable CA1801
#pragma warning disable IDE0060

    /// <summary>
    /// This type can be placed on classes, structs, interfaces, delegates and methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public NullableContextAttribute(byte flag)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public NullableAttribute(byte flag)
        {
        }
        /// <summary>
        /// This overload accepts several flags at once but, like the single-byte constructor,
        /// stores none of them.
        /// </summary>
        public NullableAttribute(byte[] flag)
        {
        }
    }
}
