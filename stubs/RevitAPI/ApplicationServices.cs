/*
 * Stand-in for the Revit API's Application, ControlledApplication, updaters, failure definitions,
 * families, shared parameter files and document events (not Revit). Family files (.rfa) are read
 * and written in a small text form of this stand-in: one "name|instance|shared-guid|spec-type-id" line
 * per family parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly List<Document> _documents = new List<Document>();
        public string VersionNumber { get; set; } = "2025";
        public string VersionName => "Autodesk Revit " + VersionNumber;
        public string? LoginUserId { get; set; }
        public string SharedParametersFilename { get; set; } = string.Empty;
        public IReadOnlyList<Document> Documents => _documents;

        public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
        public event EventHandler<FamilyLoadingIntoDocumentEventArgs>? FamilyLoadingIntoDocument;
        public event EventHandler<Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs>? ApplicationInitialized;

        public static FailureDefinitionRegistry GetFailureDefinitionRegistry() => FailureDefinitionRegistry.Instance;

        /// <summary>Stand-in only: makes a document the session holds and raises DocumentOpened.</summary>
        public Document AddDocument(Document document)
        {
            document.Application = this;
            _documents.Add(document);
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
            return document;
        }

        internal void CloseDocument(Document document)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
            _documents.Remove(document);
        }

        public Document OpenDocumentFile(string path)
        {
            if (!File.Exists(path)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("File not found: " + path);
            var document = path.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)
                ? FamilyDocumentFile.Read(path)
                : new Document(Path.GetFileNameWithoutExtension(path), path);
            return AddDocument(document);
        }

        public DefinitionFile? OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? DefinitionFile.Read(SharedParametersFilename) : null;

        /// <summary>Stand-in only: raises FamilyLoadingIntoDocument; false when a handler cancelled it.</summary>
        public bool RaiseFamilyLoading(Document document, string familyName, string familyPath)
        {
            var args = new FamilyLoadingIntoDocumentEventArgs(document, familyName, familyPath);
            FamilyLoadingIntoDocument?.Invoke(this, args);
            return !args.IsCancelled();
        }

        /// <summary>Stand-in only: raises ApplicationInitialized once the host has started.</summary>
        public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs());
    }

    public sealed class ControlledApplication
    {
        private readonly Application _application;
        public ControlledApplication(Application application) { _application = application; }
        public string VersionNumber => _application.VersionNumber;
        public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened { add => _application.DocumentOpened += value; remove => _application.DocumentOpened -= value; }
        public event EventHandler<DocumentClosingEventArgs>? DocumentClosing { add => _application.DocumentClosing += value; remove => _application.DocumentClosing -= value; }
        public event EventHandler<FamilyLoadingIntoDocumentEventArgs>? FamilyLoadingIntoDocument { add => _application.FamilyLoadingIntoDocument += value; remove => _application.FamilyLoadingIntoDocument -= value; }
        public event EventHandler<Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs>? ApplicationInitialized { add => _application.ApplicationInitialized += value; remove => _application.ApplicationInitialized -= value; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
        private bool _cancelled;
        /// <summary>
        /// Every event args here reports itself cancellable and Cancel only sets a flag, unlike
        /// Revit, where post-events such as DocumentOpened are not cancellable and calling Cancel
        /// on them throws.
        /// </summary>
        public bool Cancellable => true;
        public void Cancel() => _cancelled = true;
        public bool IsCancelled() => _cancelled;
    }

    public sealed class ApplicationInitializedEventArgs : RevitAPIEventArgs { }

    public sealed class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public sealed class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public sealed class FamilyLoadingIntoDocumentEventArgs : RevitAPIEventArgs
    {
        public FamilyLoadingIntoDocumentEventArgs(Document document, string familyName, string familyPath)
        {
            Document = document; FamilyName = familyName; FamilyPath = familyPath;
        }
        public Document Document { get; }
        public string FamilyName { get; }
        public string FamilyPath { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public sealed class AddInId
    {
        public AddInId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public Guid GetGUID() => Guid;
    }

    public sealed class UpdaterId : IDisposable
    {
        public UpdaterId(AddInId addInId, Guid updaterGuid) { AddInId = addInId; Guid = updaterGuid; }
        public AddInId AddInId { get; }
        public Guid Guid { get; }
        public Guid GetGUID() => Guid;
        public override bool Equals(object? obj) => obj is UpdaterId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public void Dispose() { }
    }

    public enum ChangeType { Any, Addition, Deletion, Geometry }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public sealed class UpdaterData
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _added;
        private readonly ICollection<ElementId> _deleted;
        internal UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> deleted) { _document = document; _added = added; _deleted = deleted; }
        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
        /// <summary>
        /// Always an empty list in this stub, unlike Revit, which reports the elements a change
        /// modified; Notify here passes only added and deleted ids.
        /// </summary>
        public ICollection<ElementId> GetModifiedElementIds() => new List<ElementId>();
    }

    public static class UpdaterRegistry
    {
        private static readonly Dictionary<UpdaterId, IUpdater> Updaters = new Dictionary<UpdaterId, IUpdater>();
        private static readonly List<(UpdaterId Id, ElementFilter Filter, ChangeType Change)> Triggers = new List<(UpdaterId, ElementFilter, ChangeType)>();

        public static bool IsUpdaterRegistered(UpdaterId id) => Updaters.ContainsKey(id);
        /// <summary>
        /// The isOptional argument is ignored, and a second registration under the same id replaces
        /// the first here, unlike Revit, which throws for an updater id that is already registered.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater, bool isOptional) => Updaters[updater.GetUpdaterId()] = updater;
        public static void UnregisterUpdater(UpdaterId id) => Updaters.Remove(id);
        public static void RemoveAllTriggers(UpdaterId id) => Triggers.RemoveAll(t => t.Id.Equals(id));
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) => Triggers.Add((id, filter, change));

        internal static void Notify(Document document, IList<ElementId> added, IList<ElementId> deleted)
        {
            foreach (var pair in Updaters.ToList())
            {
                var triggers = Triggers.Where(t => t.Id.Equals(pair.Key)).ToList();
                bool Fires(ElementId id, ChangeType change) => triggers.Any(t =>
                    (t.Change == change || t.Change == ChangeType.Any) && (document.GetElement(id) is not Element e || t.Filter.PassesElement(e)));
                var addedHits = added.Where(id => Fires(id, ChangeType.Addition)).ToList();
                var deletedHits = deleted.Where(id => Fires(id, ChangeType.Deletion)).ToList();
                if (addedHits.Count == 0 && deletedHits.Count == 0) continue;
                pair.Value.Execute(new UpdaterData(document, addedHits, deletedHits));
            }
        }
    }

    public sealed class ElementMulticlassFilter : ElementFilter
    {
        private readonly List<Type> _types;
        public ElementMulticlassFilter(IList<Type> types) { _types = types.ToList(); }
        public override bool PassesElement(Element element) => _types.Any(t => t.IsInstanceOfType(element));
    }

    public class CurveElement : Element
    {
        public CurveElement(Document document, string name) : base(document, name, BuiltInCategory.OST_Lines) { }
    }

    public sealed class DetailCurve : CurveElement { public DetailCurve(Document document) : base(document, "Detail Line") { } }
    public sealed class ModelCurve : CurveElement { public ModelCurve(Document document) : base(document, "Model Line") { } }
    public sealed class TextNote : Element { public TextNote(Document document, string text) : base(document, text) { } }
    public sealed class FilledRegion : Element { public FilledRegion(Document document) : base(document, "Filled Region", BuiltInCategory.OST_DetailComponents) { } }

    public sealed class FailureDefinition
    {
        private FailureDefinition(FailureDefinitionId id, FailureSeverity severity, string description) { Id = id; Severity = severity; Description = description; }
        public FailureDefinitionId Id { get; }
        public FailureSeverity Severity { get; }
        public string Description { get; }
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string description)
        {
            var definition = new FailureDefinition(id, severity, description);
            FailureDefinitionRegistry.Instance.Add(definition);
            return definition;
        }
    }

    public sealed class FailureDefinitionRegistry
    {
        internal static readonly FailureDefinitionRegistry Instance = new FailureDefinitionRegistry();
        private readonly Dictionary<Guid, FailureDefinition> _definitions = new Dictionary<Guid, FailureDefinition>();
        internal void Add(FailureDefinition definition) => _definitions[definition.Id.Guid] = definition;
        public FailureDefinition? FindFailureDefinition(FailureDefinitionId id) => _definitions.TryGetValue(id.Guid, out var d) ? d : null;
    }

    public static class GroupTypeId
    {
        public static readonly ForgeTypeId IdentityData = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static readonly ForgeTypeId Data = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static readonly ForgeTypeId General = new ForgeTypeId("autodesk.parameter.group:general-1.0.0");
        public static readonly ForgeTypeId Text = new ForgeTypeId("autodesk.parameter.group:text-1.0.0");
        public static readonly ForgeTypeId Geometry = new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static readonly ForgeTypeId Materials = new ForgeTypeId("autodesk.parameter.group:materials-1.0.0");
        public static readonly ForgeTypeId Construction = new ForgeTypeId("autodesk.parameter.group:construction-1.0.0");
        public static readonly ForgeTypeId Constraints = new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
        public static readonly ForgeTypeId Graphics = new ForgeTypeId("autodesk.parameter.group:graphics-1.0.0");
        public static readonly ForgeTypeId Phasing = new ForgeTypeId("autodesk.parameter.group:phasing-1.0.0");
        public static readonly ForgeTypeId Structural = new ForgeTypeId("autodesk.parameter.group:structural-1.0.0");
        public static readonly ForgeTypeId Mechanical = new ForgeTypeId("autodesk.parameter.group:mechanical-1.0.0");
        public static readonly ForgeTypeId Electrical = new ForgeTypeId("autodesk.parameter.group:electrical-1.0.0");
        public static readonly ForgeTypeId Plumbing = new ForgeTypeId("autodesk.parameter.group:plumbing-1.0.0");
        public static readonly ForgeTypeId FireProtection = new ForgeTypeId("autodesk.parameter.group:fireProtection-1.0.0");
        public static readonly ForgeTypeId Ifc = new ForgeTypeId("autodesk.parameter.group:ifc-1.0.0");
    }

    public sealed class FamilyParameter
    {
        internal FamilyParameter(Definition definition, bool isInstance, ForgeTypeId group) { Definition = definition; IsInstance = isInstance; Group = group; }
        public Definition Definition { get; internal set; }
        public bool IsInstance { get; }
        public ForgeTypeId Group { get; internal set; }
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;
        public bool IsReporting { get; set; }
        public bool IsDeterminedByFormula { get; set; }
    }

    public sealed class FamilyManager
    {
        private readonly Document _document;
        internal readonly List<FamilyParameter> Items = new List<FamilyParameter>();
        internal FamilyManager(Document document) { _document = document; }
        public IList<FamilyParameter> Parameters => Items.ToList();

        /// <summary>Stand-in only: the family's parameter as its file holds it.</summary>
        public FamilyParameter AddParameter(Definition definition, bool isInstance, ForgeTypeId? group = null)
        {
            var p = new FamilyParameter(definition, isInstance, group ?? GroupTypeId.Data);
            Items.Add(p);
            return p;
        }

        /// <summary>
        /// The isInstance argument is ignored in this stub, so the parameter keeps its instance or
        /// type binding, unlike Revit, which applies the binding passed in.
        /// </summary>
        public FamilyParameter ReplaceParameter(FamilyParameter current, ExternalDefinition shared, ForgeTypeId group, bool isInstance)
        {
            _document.RequireTransaction();
            var oldDefinition = current.Definition;
            var oldGroup = current.Group;
            _document.RecordUndo(() => { current.Definition = oldDefinition; current.Group = oldGroup; });
            current.Definition = shared;
            current.Group = group;
            return current;
        }
    }

    public static class DefinitionExtensions
    {
        /// <summary>
        /// Always gives the Data group whatever the definition, unlike Revit, where the group comes
        /// from the definition itself.
        /// </summary>
        public static ForgeTypeId GetGroupTypeId(this Definition definition) => GroupTypeId.Data;
    }

    /// <summary>Reads and writes the stand-in's .rfa text form.</summary>
    public static class FamilyDocumentFile
    {
        public static Document Read(string path)
        {
            var document = new Document(Path.GetFileNameWithoutExtension(path), path, isFamilyDocument: true);
            foreach (var line in File.ReadAllLines(path).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var parts = line.Split('|');
                var isInstance = parts.Length > 1 && parts[1] == "instance";
                var spec = new ForgeTypeId(parts.Length > 3 ? parts[3] : string.Empty);
                Definition definition = parts.Length > 2 && Guid.TryParse(parts[2], out var guid)
                    ? new ExternalDefinition(parts[0], guid, spec)
                    : new InternalDefinition(parts[0], spec);
                document.FamilyManager!.AddParameter(definition, isInstance);
            }
            return document;
        }

        public static void Write(Document document, string path)
        {
            var lines = new List<string> { "# RevitOps stand-in family file" };
            if (document.FamilyManager is not null)
            {
                lines.AddRange(document.FamilyManager.Items.Select(p =>
                    $"{p.Definition.Name}|{(p.IsInstance ? "instance" : "type")}|{(p.Definition is ExternalDefinition e ? e.GUID.ToString("D") : string.Empty)}|{p.Definition.GetDataType().TypeId}"));
            }
            File.WriteAllLines(path, lines);
        }
    }

    public sealed class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public List<ExternalDefinition> Definitions { get; } = new List<ExternalDefinition>();
    }

    /// <summary>Revit's shared parameter file: tab-separated *GROUP and *PARAM rows.</summary>
    public sealed class DefinitionFile
    {
        private DefinitionFile(string filename) { Filename = filename; }
        public string Filename { get; }
        public List<DefinitionGroup> Groups { get; } = new List<DefinitionGroup>();

        /// <summary>The DATATYPE column's names for the specs this stand-in knows.</summary>
        private static readonly Dictionary<string, ForgeTypeId> SharedFileDataTypes = new Dictionary<string, ForgeTypeId>
        {
            ["TEXT"] = SpecTypeId.String.Text, ["LENGTH"] = SpecTypeId.Length, ["AREA"] = SpecTypeId.Area,
            ["NUMBER"] = SpecTypeId.Number, ["YESNO"] = SpecTypeId.Boolean.YesNo
        };

        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile(path);
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (var line in File.ReadAllLines(path))
            {
                var cells = line.Split('\t');
                if (cells[0] == "GROUP" && cells.Length >= 3)
                {
                    var group = new DefinitionGroup(cells[2]);
                    groups[cells[1]] = group;
                    file.Groups.Add(group);
                }
                else if (cells[0] == "PARAM" && cells.Length >= 6 && Guid.TryParse(cells[1], out var guid)
                         && groups.TryGetValue(cells[5], out var owner))
                {
                    // A DATATYPE other than the five in SharedFileDataTypes yields a definition
                    // with a null spec in this stub, unlike Revit, which reads many more data
                    // types from the file.
                    owner.Definitions.Add(new ExternalDefinition(cells[2], guid, SharedFileDataTypes.TryGetValue(cells[3], out var spec) ? spec : null));
                }
            }
            return file;
        }
    }
}
