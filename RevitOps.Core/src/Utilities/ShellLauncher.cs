/*
 * Opens paths and URLs with the operating system shell, and shows a file selected in Explorer.
 */
using System.Diagnostics;
using RevitOps.Core.Abstractions;

namespace RevitOps.Core.Utilities
{
    public sealed class ShellLauncher : IShellLauncher
    {
        public void OpenPath(string pathOrUrl)
        {
            Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
        }

        public void RevealInExplorer(string filePath)
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + filePath + "\"") { UseShellExecute = true });
        }
    }
}
