/*
 * Wraps a Revit UIApplication so code on the API thread can read the active document, its title,
 * path and read-only state, and the application version through one object. Every document
 * property reads ActiveUIDocument afresh and caches nothing, so values follow whichever document
 * is active at that moment. With no document open, IsDocumentReadOnly reports true.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitOps.Core.Abstractions;

namespace RevitOps.Revit.Threading
{
    /// <summary>
    /// Concrete implementation of IRevitExecutionContext wrapping the Autodesk.Revit UIApplication.
    /// </summary>
    public sealed class RevitExecutionContext : IRevitExecutionContext
    {
        /// <summary>
        /// The dispatcher builds a new instance of this class for each request it runs on the API
        /// thread.
        /// </summary>
        public RevitExecutionContext(UIApplication uiApplication)
        {
            // A null application is rejected here, so every later property can dereference
            // UiApplication without checking.
            UiApplication = uiApplication ?? throw new System.ArgumentNullException(nameof(uiApplication));
        }

        /// <summary>
        /// Gets the underlying Revit UI application instance.
        /// </summary>
        public UIApplication UiApplication { get; }

        /// <summary>
        /// Gets the currently active UI document, or null if no document is open.
        /// </summary>
        public UIDocument? ActiveUiDocument => UiApplication.ActiveUIDocument;

        /// <summary>
        /// Gets the currently active document database, or null if no document is open.
        /// </summary>
        public Document? ActiveDocument => UiApplication.ActiveUIDocument?.Document;

        /// <summary>
        /// Gets a value indicating whether a Revit project document is actively open in the user interface.
        /// </summary>
        public bool HasActiveDocument => ActiveDocument is not null;

        /// <summary>
        /// Gets the title (file name) of the active document, or null if no document is open.
        /// </summary>
        public string? ActiveDocumentTitle => ActiveDocument?.Title;

        /// <summary>
        /// Gets the full file system path of the active document, or null if the document is unsaved.
        /// </summary>
        public string? ActiveDocumentPath => ActiveDocument?.PathName;

        /// <summary>
        /// Gets a value indicating whether the active document is opened in a read-only mode.
        /// </summary>
        public bool IsDocumentReadOnly => ActiveDocument?.IsReadOnly ?? true;

        /// <summary>
        /// Gets the Revit version string (e.g. "2023", "2024", "2025", "2026").
        /// </summary>
        public string RevitVersionNumber => UiApplication.Application.VersionNumber;

        /// <summary>
        /// Gets the active Revit project document. Throws if no document is open.
        /// </summary>
        public Document RequireActiveDocument()
        {
            // Transactional dispatch calls this before creating its Transaction. ActiveDocument is
            // null whenever ActiveUIDocument is, and in that case this message is what the caller
            // sees.
            return ActiveDocument ?? throw new System.InvalidOperationException("No active Revit document is currently open.");
        }
    }
}
