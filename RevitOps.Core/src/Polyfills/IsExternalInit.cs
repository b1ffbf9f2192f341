/*
 * Lets net48 assemblies use records and init accessors; public so the parts that reference Core
 * share this one declaration.
 */
namespace System.Runtime.CompilerServices
{
    public static class IsExternalInit
    {
    }
}
