/*
 * Wraps two shell actions: opening a path or URL, and revealing a file in Explorer.
 */
namespace RevitOps.Core.Abstractions
{
    /// <summary>
    /// Abstraction for OS shell commands (open URLs, reveal in Explorer).
    /// </summary>
    public interface IShellLauncher
    {
        void OpenPath(string pathOrUrl);
        void RevealInExplorer(string filePath);
    }
}
