/*
 * Tells whether a sync source is a schedule or a category.
 */
namespace RevitOps.Core.Models.ParameterSync
{
    public enum SyncSourceKind
    {
        Schedule,
        Category
    }
}
