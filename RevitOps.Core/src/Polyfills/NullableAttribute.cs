/*
 * Declares the attribute that carries nullable-annotation flags, for a target framework whose base
 * library lacks it.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
    AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
    AllowMultiple = false, Inherited = false)]
internal sealed class NullableAttribute : Attribute
{
    public readonly byte[] NullableFlags;

    /// <summary>
    /// Wraps a single flag in a one-element array, matching the array form.
    /// </summary>
    public NullableAttribute(byte flags) => NullableFlags = new byte[1] { flags };
    public NullableAttribute(byte[] flags) => NullableFlags = flags;
}
