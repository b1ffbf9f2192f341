/*
 * Stand-in for the Revit API's Document, FilteredElementCollector, Transaction and failure
 * handling (not Revit): an in-memory element table with undo records, posted warnings and file
 * exports that write one small text file per sheet or model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private static long _nextId = 1000;
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly Dictionary<BuiltInCategory, Category> _categories = new Dictionary<BuiltInCategory, Category>();
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();
        private List<Action>? _undo;
        private readonly List<ElementId> _added = new List<ElementId>();
        private readonly List<ElementId> _deleted = new List<ElementId>();
        internal readonly List<FailureMessage> PendingFailures = new List<FailureMessage>();

        public Document(string title, string? pathName = null, bool isFamilyDocument = false)
        {
            Title = title;
            PathName = pathName ?? string.Empty;
            IsFamilyDocument = isFamilyDocument;
            if (!isFamilyDocument) ProjectInformation = new ProjectInfo(this) { Name = title };
            if (isFamilyDocument) FamilyManager = new FamilyManager(this);
        }

        public string Title { get; set; }
        public string PathName { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsFamilyDocument { get; }
        public bool IsModified { get; private set; }
        public bool IsWorkshared { get; set; }
        public ProjectInfo? ProjectInformation { get; }
        public FamilyManager? FamilyManager { get; }
        public Autodesk.Revit.ApplicationServices.Application? Application { get; set; }
        public View? ActiveView { get; set; }
        public bool IsModifiable => _undo is not null;

        internal ElementId Register(Element element)
        {
            var id = new ElementId(System.Threading.Interlocked.Increment(ref _nextId));
            _elements[id.Value] = element;
            if (_undo is not null)
            {
                _undo.Add(() => _elements.Remove(id.Value));
                _added.Add(id);
            }
            return id;
        }

        internal Category? GetCategory(BuiltInCategory bic, bool create = false)
        {
            if (!_categories.TryGetValue(bic, out var cat) && create)
            {
                // Names the category after its enum member without the OST_ prefix, so
                // OST_ProjectInformation becomes "ProjectInformation", not Revit's display name.
                var name = bic.ToString().Replace("OST_", string.Empty);
                cat = _categories[bic] = new Category(bic, name);
            }
            return cat;
        }

        internal void RequireTransaction()
        {
            if (_undo is null) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        internal void RecordUndo(Action undo) { _undo!.Add(undo); IsModified = true; }
        internal void BeginTransaction() { _undo = new List<Action>(); _added.Clear(); _deleted.Clear(); }
        internal void EndTransaction(bool rollBack)
        {
            if (rollBack && _undo is not null)
            {
                for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            }
            _undo = null;
        }

        public IEnumerable<Element> AllElements => _elements.Values;
        public Element? GetElement(ElementId id) => id is not null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element? GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Units GetUnits() => new Units();
        public IList<FailureMessage> GetWarnings() => _warnings.ToList();

        /// <summary>Stand-in only: a warning the model holds, as Revit's Review Warnings lists it.</summary>
        public void AddWarning(FailureMessage warning) => _warnings.Add(warning);

        /// <summary>Stand-in only: a failure posted inside the open transaction, seen by its preprocessor.</summary>
        public void PostFailure(FailureMessage failure) { RequireTransaction(); PendingFailures.Add(failure); }

        /// <summary>
        /// Deletes only the given element and returns an empty list for an unknown id. Revit also
        /// removes dependent elements and reports their ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            RequireTransaction();
            if (!_elements.TryGetValue(id.Value, out var e)) return new List<ElementId>();
            _elements.Remove(id.Value);
            _deleted.Add(id);
            RecordUndo(() => _elements[id.Value] = e);
            return new List<ElementId> { id };
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.SelectMany(Delete).ToList();

        /// <summary>Registered updaters see the transaction's additions and deletions before failures are processed.</summary>
        internal void RaiseUpdaters() => UpdaterRegistry.Notify(this, _added.ToList(), _deleted.ToList());

        /// <summary>
        /// Writes a text file with a .pdf name listing the document title and the sheets, not a
        /// PDF. Ids that are not sheets are dropped, and when none are left it returns false.
        /// </summary>
        public bool Export(string folder, ICollection<ElementId> viewIds, PDFExportOptions options)
        {
            Directory.CreateDirectory(folder);
            var sheets = viewIds.Select(GetElement).OfType<ViewSheet>().ToList();
            if (sheets.Count == 0) return false;
            if (options.Combine)
            {
                WriteExport(Path.Combine(folder, options.FileName + ".pdf"), "PDF", sheets);
            }
            else
            {
                foreach (var s in sheets) WriteExport(Path.Combine(folder, (options.FileName ?? s.SheetNumber) + ".pdf"), "PDF", new[] { s });
            }
            return true;
        }

        /// <summary>
        /// Writes a text file listing the views, not a DWG drawing.
        /// </summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            Directory.CreateDirectory(folder);
            var sheets = views.Select(GetElement).OfType<View>().ToList();
            if (sheets.Count == 0) return false;
            WriteExport(Path.Combine(folder, name + ".dwg"), "DWG", sheets);
            return true;
        }

        /// <summary>
        /// Writes one text line with the element count in place of IFC content.
        /// </summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            Directory.CreateDirectory(folder);
            var fileName = name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ? name : name + ".ifc";
            File.WriteAllText(Path.Combine(folder, fileName),
                $"ISO-10303-21; stand-in IFC ({options.FileVersion}) of {Title}: {_elements.Count} elements{Environment.NewLine}");
            return true;
        }

        private void WriteExport(string path, string format, IEnumerable<View> views)
        {
            File.WriteAllLines(path, new[] { $"{format} stand-in export of {Title}" }
                .Concat(views.Select(v => v is ViewSheet s ? $"{s.SheetNumber} - {s.Name}" : v.Name)));
        }

        /// <summary>
        /// Empty body: nothing is regenerated.
        /// </summary>
        public void Regenerate() { }
        /// <summary>
        /// Ignores saveModified and never saves the document.
        /// </summary>
        public bool Close(bool saveModified) { Application?.CloseDocument(this); return true; }
        /// <summary>
        /// Only family documents write a file; saving a project document just clears IsModified.
        /// </summary>
        public void Save() { if (IsFamilyDocument) FamilyDocumentFile.Write(this, PathName); IsModified = false; }
        public void SaveAs(string path, SaveAsOptions options)
        {
            if (File.Exists(path) && !options.OverwriteExistingFile) throw new Autodesk.Revit.Exceptions.InvalidOperationException("File exists.");
            PathName = path;
            FamilyDocumentFile.Write(this, path);
            IsModified = false;
        }

        public bool LoadFamily(string filename, out Family? family)
        {
            RequireTransaction();
            family = null;
            if (!File.Exists(filename)) return false;
            var name = Path.GetFileNameWithoutExtension(filename);
            if (Application is not null && !Application.RaiseFamilyLoading(this, name, Path.GetDirectoryName(filename) ?? string.Empty)) return false;
            family = new Family(this, name);
            return true;
        }

        /// <summary>
        /// Ignores file type, resolution, pixel size and zoom. Every view writes to the same
        /// FilePath plus ".png", so each view overwrites the last, whereas Revit names a file for
        /// each view.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            foreach (var view in options.ViewIds.Select(GetElement).OfType<View>())
            {
                // A valid 1x1 PNG stands in for the rendered view.
                File.WriteAllBytes(options.FilePath + ".png", Convert.FromBase64String(
                    "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg=="));
            }
        }
    }

    public sealed class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public int MaximumBackups { get; set; }
        public bool Compact { get; set; }
    }

    public enum FitDirectionType { Horizontal, Vertical }
    public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ZoomFitType { FitToPage, Zoom }

    public sealed class ImageExportOptions
    {
        internal List<ElementId> ViewIds { get; } = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public void SetViewsAndSheets(IList<ElementId> ids) { ViewIds.Clear(); ViewIds.AddRange(ids); }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;
        /// <summary>
        /// Collects every element with no filter required, whereas Revit throws when a collector
        /// without any filter applied is iterated.
        /// </summary>
        public FilteredElementCollector(Document document) { _items = document.AllElements.ToList(); }
        /// <summary>
        /// An id that is not a view gives an empty collector here, where Revit throws an argument
        /// exception.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View;
            _items = document.AllElements.Where(e => !(e is ElementType) && !(e is View) && (view?.Shows(e) ?? false)).ToList();
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> ids)
        {
            var set = new HashSet<ElementId>(ids);
            _items = document.AllElements.Where(e => set.Contains(e.Id)).ToList();
        }
        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory bic) { _items = _items.Where(e => e.Category?.BuiltInCategory == bic); return this; }
        public FilteredElementCollector OfCategoryId(ElementId id) { _items = _items.Where(e => e.Category?.Id == id); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _items = _items.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { _items = _items.Where(filter.PassesElement); return this; }
        public FilteredElementCollector OwnedByView(ElementId viewId) { _items = _items.Where(e => e.OwnerViewId == viewId); return this; }
        public int GetElementCount() => _items.Count();
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public Element? FirstElement() => _items.FirstOrDefault();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesElement(Element element);
    }

    public sealed class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool PassesElement(Element element) => _type.IsInstanceOfType(element);
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public sealed class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    /// <summary>A warning or error with its elements; Revit's FailureMessage and FailureMessageAccessor in one.</summary>
    public class FailureMessage
    {
        private readonly List<ElementId> _failing = new List<ElementId>();
        private readonly List<ElementId> _additional = new List<ElementId>();
        public FailureMessage(FailureDefinitionId id)
        {
            Id = id;
            var definition = FailureDefinitionRegistry.Instance.FindFailureDefinition(id);
            if (definition is not null) { Description = definition.Description; Severity = definition.Severity; }
        }
        public FailureMessage(FailureDefinitionId id, string description, FailureSeverity severity = FailureSeverity.Warning) { Id = id; Description = description; Severity = severity; }
        public FailureDefinitionId Id { get; }
        public string Description { get; set; } = string.Empty;
        public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing.Clear(); _failing.AddRange(ids); return this; }
        public FailureMessage SetFailingElement(ElementId id) { _failing.Clear(); _failing.Add(id); return this; }
        public FailureMessage SetAdditionalElements(ICollection<ElementId> ids) { _additional.Clear(); _additional.AddRange(ids); return this; }
        public FailureDefinitionId GetFailureDefinitionId() => Id;
        public string GetDescriptionText() => Description;
        public FailureSeverity GetSeverity() => Severity;
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        public ICollection<ElementId> GetAdditionalElements() => _additional.ToList();
        public ICollection<ElementId> GetFailingElementIds() => GetFailingElements();
        public bool HasResolutions() => Severity == FailureSeverity.Error && Resolvable;
        /// <summary>Stand-in only: an error that a default resolution removes.</summary>
        public bool Resolvable { get; set; }
    }

    public sealed class FailureMessageAccessor : FailureMessage
    {
        public FailureMessageAccessor(FailureDefinitionId id) : base(id) { }
    }

    public sealed class FailuresAccessor
    {
        private readonly Document _document;
        internal FailuresAccessor(Document document) { _document = document; }
        public Document GetDocument() => _document;
        public IList<FailureMessage> GetFailureMessages() => _document.PendingFailures.ToList();
        public void DeleteWarning(FailureMessage message) => _document.PendingFailures.Remove(message);
        public void DeleteAllWarnings() => _document.PendingFailures.RemoveAll(f => f.Severity == FailureSeverity.Warning);
        /// <summary>
        /// Removes the message without applying any resolution or changing the model.
        /// </summary>
        public void ResolveFailure(FailureMessage message) => _document.PendingFailures.Remove(message);
        public bool IsFailureResolutionPermitted(FailureMessage message) => message.HasResolutions();
        public FailureSeverity GetSeverity() => _document.PendingFailures.Select(f => f.Severity).DefaultIfEmpty().Max();
        /// <summary>
        /// Always empty, where Revit returns the name of the transaction being processed.
        /// </summary>
        public string GetTransactionName() => string.Empty;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public sealed class FailureHandlingOptions
    {
        internal IFailuresPreprocessor? Preprocessor { get; private set; }
        public bool ClearAfterRollback { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
        /// <summary>
        /// Both options are ignored and only return the same object.
        /// </summary>
        public FailureHandlingOptions SetForcedModalHandling(bool forced) => this;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayed) => this;
    }

    public sealed class Transaction : IDisposable
    {
        private readonly Document _document;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name) { _document = document; Name = name; }
        public Transaction(Document document) : this(document, "Transaction") { }
        public string Name { get; }
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;

        public TransactionStatus Start()
        {
            if (_document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open.");
            if (_document.IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
            _document.BeginTransaction();
            _document.PendingFailures.Clear();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.RaiseUpdaters();
            // Any result other than ProceedWithRollBack commits, including WaitForUserInput. Any
            // failure of Error severity or worse that is still pending rolls back without showing
            // a dialog.
            var result = _options.Preprocessor?.PreprocessFailures(new FailuresAccessor(_document)) ?? FailureProcessingResult.Continue;
            var errors = _document.PendingFailures.Any(f => f.Severity >= FailureSeverity.Error);
            if (result == FailureProcessingResult.ProceedWithRollBack || errors)
            {
                return RollBack();
            }
            foreach (var w in _document.PendingFailures) _document.AddWarning(w);
            _document.PendingFailures.Clear();
            _document.EndTransaction(rollBack: false);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.EndTransaction(rollBack: true);
            _document.PendingFailures.Clear();
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

}
