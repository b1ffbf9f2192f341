/*
 * Declares a marker attribute allowed on any target, excluded from code coverage.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.All)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class EmbeddedAttribute : Attribute { }
}
