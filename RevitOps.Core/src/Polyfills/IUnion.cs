/*
 * Declares an internal interface exposing one read-only, boxed Value property.
 */
namespace System.Runtime.CompilerServices
{
    interface IUnion
    {
        object Value { get; }
    }
}
