/*
 * Describes the active host document through read-only properties: whether one is open, its title,
 * path and read-only state, plus the host version string.
 */
namespace RevitOps.Core.Abstractions
{
    /// <summary>
    /// Abstract read context containing mutation-free metadata about the active Revit document.
    /// </summary>
    public interface IRevitExecutionContext
    {
        bool HasActiveDocument { get; }
        string ActiveDocumentTitle { get; }
        string ActiveDocumentPath { get; }
        bool IsDocumentReadOnly { get; }
        string RevitVersionNumber { get; }
    }
}
