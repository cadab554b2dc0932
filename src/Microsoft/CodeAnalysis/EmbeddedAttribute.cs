/*
 * Declares an empty, sealed, internal marker attribute, with several analyzer warnings turned off.
 */
#pragma warning disable IDE0060
#pragma warning disable SA1400
#pragma warning disable SA1401
#pragma warning disable CA1812

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
