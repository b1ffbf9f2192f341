/*
 * Declares an attribute, hidden from editors and excluded from coverage, that carries a name
 * through a primary constructor.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ExtensionMarkerAttribute(string name) : Attribute
    {
        /// <summary>
        /// Returns the captured constructor argument unchanged.
        /// </summary>
        public string Name => name;
    }
}
