/*
 * Declares the parameter attribute marking params collection parameters, excluded from code
 * coverage.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ParamCollectionAttribute : Attribute;
}
