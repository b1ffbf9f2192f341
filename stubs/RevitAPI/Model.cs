/*
 * Stand-in for the Revit API's views, sheets, schedules, revisions, families, CAD imports,
 * geometry, export options and enumerations (not Revit): plain in-memory objects holding only
 * what RevitOps reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        INVALID = -1, OST_Walls = -2000011, OST_Floors = -2000032, OST_Ceilings = -2000038, OST_Doors = -2000023,
        OST_Windows = -2000014, OST_Rooms = -2000160, OST_Areas = -2003200, OST_Roofs = -2000035, OST_Stairs = -2000120,
        OST_TitleBlocks = -2000280, OST_Sheets = -2003100, OST_Views = -2000279, OST_ProjectInformation = -2003101,
        OST_GenericModel = -2000151, OST_ImportObjectStyles = -2000300, OST_Lines = -2000051, OST_DetailComponents = -2002000
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1, SHEET_NUMBER = -1007401, SHEET_NAME = -1007400, SHEET_CURRENT_REVISION = -1007402,
        SHEET_CURRENT_REVISION_DATE = -1007404, SHEET_DRAWN_BY = -1007405, SHEET_WIDTH = -1007406, SHEET_HEIGHT = -1007407
    }

    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, Section, Sheet, Schedule }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum TemporaryViewMode { TemporaryHideIsolate, RevealHiddenElements }
    public enum ChangePriority { Views, Annotations, DetailComponents, FloorsRoofsStructuralWalls }
    public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4, ANSI_A, ANSI_B, ANSI_C, ANSI_D, ANSI_E, ARCH_A, ARCH_B, ARCH_C, ARCH_D, ARCH_E, ARCH_E1 }
    public enum PageOrientationType { Auto, Landscape, Portrait }
    public enum PaperPlacementType { Center, LowerLeft, Margins }
    public enum ZoomType { FitToPage, Zoom }
    public enum PDFExportQualityType { DPI72, DPI144, DPI300, DPI600, DPI1200, DPI2400, DPI4000 }
    public enum IFCVersion { Default, IFC2x2, IFC2x3, IFC2x3CV2, IFC4, IFC4RV, IFC4DTV, IFCBCA, IFCCOBIE }
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }

    public class View : Element
    {
        private readonly HashSet<ElementId> _shown = new HashSet<ElementId>();
        private readonly HashSet<ElementId> _isolated = new HashSet<ElementId>();
        public View(Document document, string name, BuiltInCategory category = BuiltInCategory.OST_Views) : base(document, name, category) { }
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        /// <summary>Stand-in only: the elements that this view shows.</summary>
        public void Show(params Element[] elements) { foreach (var e in elements) _shown.Add(e.Id); }
        internal bool Shows(Element element) => _shown.Contains(element.Id);
        public bool IsTemporaryHideIsolateActive() => _isolated.Count > 0;
        /// <summary>
        /// The mode argument is ignored, so any mode clears the isolation; in Revit,
        /// RevealHiddenElements switches off only the reveal-hidden display and leaves a
        /// hide/isolate in place.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => _isolated.Clear();
        public void IsolateElementsTemporary(ICollection<ElementId> ids) { _isolated.Clear(); foreach (var id in ids) _isolated.Add(id); }
        public ICollection<ElementId> IsolatedElementIds => _isolated.ToList();
    }

    public enum ViewType { Undefined, ThreeD, FloorPlan, DrawingSheet, Schedule }

    public sealed class View3D : View
    {
        private BoundingBoxXYZ? _sectionBox;
        public View3D(Document document, string name) : base(document, name) { ViewType = ViewType.ThreeD; }
        public bool IsSectionBoxActive { get; set; }
        public bool IsPerspective { get; set; }
        public void SetSectionBox(BoundingBoxXYZ box) { Document.RequireTransaction(); _sectionBox = box; }
        public BoundingBoxXYZ? GetSectionBox() => _sectionBox;
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            // The view family type id is ignored and every view is named "{3D}"; Revit builds the
            // isometric view from the given view family type.
            return new View3D(document, "{3D}");
        }
    }

    public sealed class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document, string name, ViewFamily family) : base(document, name, name) { ViewFamily = family; }
        public ViewFamily ViewFamily { get; }
    }

    public sealed class ViewSheet : View
    {
        private readonly List<ElementId> _revisionIds = new List<ElementId>();
        public ViewSheet(Document document, string sheetNumber, string name) : base(document, name, BuiltInCategory.OST_Sheets)
        {
            ViewType = ViewType.DrawingSheet;
            AddParameter("Sheet Number", StorageType.String, sheetNumber, builtIn: BuiltInParameter.SHEET_NUMBER);
            AddParameter("Sheet Name", StorageType.String, name, builtIn: BuiltInParameter.SHEET_NAME);
            // Both revision parameters stay empty here, because SetAdditionalRevisionIds never
            // updates them; in Revit they report the sheet's current revision and its date.
            AddParameter("Current Revision", StorageType.String, string.Empty, isReadOnly: true, builtIn: BuiltInParameter.SHEET_CURRENT_REVISION);
            AddParameter("Current Revision Date", StorageType.String, string.Empty, isReadOnly: true, builtIn: BuiltInParameter.SHEET_CURRENT_REVISION_DATE);
            AddParameter("Drawn By", StorageType.String, string.Empty, builtIn: BuiltInParameter.SHEET_DRAWN_BY);
        }
        public string SheetNumber => get_Parameter(BuiltInParameter.SHEET_NUMBER)?.AsString() ?? string.Empty;
        public bool IsPlaceholder { get; set; }
        public ICollection<ElementId> GetAdditionalRevisionIds() => _revisionIds.ToList();
        public void SetAdditionalRevisionIds(ICollection<ElementId> ids)
        {
            Document.RequireTransaction();
            var old = _revisionIds.ToList();
            Document.RecordUndo(() => { _revisionIds.Clear(); _revisionIds.AddRange(old); });
            _revisionIds.Clear();
            _revisionIds.AddRange(ids);
        }
        /// <summary>
        /// This stub takes the last id passed to SetAdditionalRevisionIds. Revit picks the revision
        /// with the highest sequence number among all of the sheet's revisions, including those
        /// that come from revision clouds.
        /// </summary>
        public ElementId GetCurrentRevision() => _revisionIds.LastOrDefault() ?? ElementId.InvalidElementId;
    }

    public sealed class ViewSet : System.Collections.IEnumerable
    {
        private readonly List<View> _views = new List<View>();
        public int Size => _views.Count;
        public bool Insert(View view) { _views.Add(view); return true; }
        public System.Collections.IEnumerator GetEnumerator() => _views.GetEnumerator();
    }

    public sealed class ViewSheetSet : Element
    {
        public ViewSheetSet(Document document, string name, IEnumerable<View> views) : base(document, name)
        {
            Views = new ViewSet();
            foreach (var v in views) Views.Insert(v);
        }
        public ViewSet Views { get; }
    }

    public sealed class ViewSchedule : View
    {
        public ViewSchedule(Document document, string name) : base(document, name) { ViewType = ViewType.Schedule; Definition = new ScheduleDefinition(); }
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }
        public ScheduleDefinition Definition { get; }
    }

    public sealed class ScheduleFieldId
    {
        internal ScheduleFieldId(int index) { IntegerValue = index; }
        public int IntegerValue { get; }
    }

    public sealed class ScheduleField
    {
        public ScheduleField(ElementId parameterId, bool isHidden = false) { ParameterId = parameterId; IsHidden = isHidden; }
        public ElementId ParameterId { get; }
        public bool IsHidden { get; set; }
    }

    public sealed class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        /// <summary>Stand-in only: adds a column for the parameter with this id.</summary>
        public ScheduleField AddField(ElementId parameterId, bool isHidden = false) { var f = new ScheduleField(parameterId, isHidden); _fields.Add(f); return f; }
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select((_, i) => new ScheduleFieldId(i)).ToList();
        public ScheduleField GetField(ScheduleFieldId id) => _fields[id.IntegerValue];
    }

    public sealed class Revision : Element
    {
        private Revision(Document document) : base(document, "Revision") { }
        public static Revision Create(Document document) { document.RequireTransaction(); return new Revision(document); }
        public string Description { get; set; } = string.Empty;
        public string RevisionDate { get; set; } = string.Empty;
        public string IssuedBy { get; set; } = string.Empty;
        public string IssuedTo { get; set; } = string.Empty;
        public bool Issued { get; set; }
        public int SequenceNumber { get; set; }
        public string RevisionNumber { get; set; } = string.Empty;
    }

    public class Location { }

    public class SpatialElement : Element
    {
        /// <summary>
        /// Every spatial element gets the Rooms category here, whereas in Revit, areas carry their
        /// own category.
        /// </summary>
        public SpatialElement(Document document, string name, double area, Location? location) : base(document, name, BuiltInCategory.OST_Rooms)
        {
            Area = area;
            Location = location;
        }
        public double Area { get; }
        public Location? Location { get; }
    }

    public sealed class Family : Element
    {
        private readonly List<ElementId> _symbolIds = new List<ElementId>();
        public Family(Document document, string name, BuiltInCategory category = BuiltInCategory.OST_GenericModel) : base(document, name)
        {
            FamilyCategory = document.GetCategory(category, create: true);
        }
        public Category? FamilyCategory { get; }
        public bool IsEditable { get; set; } = true;
        public bool IsInPlace { get; set; }
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(_symbolIds);
        internal void AddSymbol(FamilySymbol symbol) => _symbolIds.Add(symbol.Id);
    }

    public sealed class FamilySymbol : ElementType
    {
        public FamilySymbol(Family family, string name) : base(family.Document, family.Name, name, family.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.INVALID)
        {
            Family = family;
            family.AddSymbol(this);
        }
        public Family Family { get; }
        public bool IsActive { get; set; }
        /// <summary>Stand-in only: the geometry the symbol holds.</summary>
        public GeometryElement Geometry { get; } = new GeometryElement();
        /// <summary>
        /// The options are ignored and the same stored geometry comes back each time; in Revit the
        /// detail level and other options change the geometry returned.
        /// </summary>
        public GeometryElement? get_Geometry(Options options) => Geometry;
    }

    public sealed class FamilyInstance : Element
    {
        public FamilyInstance(FamilySymbol symbol, View? ownerView = null) : base(symbol.Document, symbol.Name, symbol.Category?.BuiltInCategory ?? BuiltInCategory.INVALID)
        {
            Symbol = symbol;
            TypeId = symbol.Id;
            if (ownerView is not null) OwnerViewId = ownerView.Id;
        }
        public FamilySymbol Symbol { get; }
    }

    public sealed class ImportInstance : Element
    {
        public ImportInstance(Document document, string name, bool isLinked) : base(document, name, BuiltInCategory.OST_ImportObjectStyles)
        {
            IsLinked = isLinked;
            // Revit gives each import its own category, named after the imported file.
            Category = new Category(BuiltInCategory.OST_ImportObjectStyles, name);
        }
        public bool IsLinked { get; }
    }

    public sealed class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public abstract class GeometryObject { }

    public sealed class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items = new List<GeometryObject>();
        public void Add(GeometryObject item) => _items.Add(item);
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Solid : GeometryObject
    {
        public Solid(int faces, int edges) { Faces = new Counted(faces); Edges = new Counted(edges); }
        public Counted Faces { get; }
        public Counted Edges { get; }
    }

    public sealed class Counted
    {
        internal Counted(int size) { Size = size; }
        public int Size { get; }
    }

    public sealed class Mesh : GeometryObject
    {
        public Mesh(int triangles) { NumTriangles = triangles; }
        public int NumTriangles { get; }
    }

    public sealed class PolyLine : GeometryObject
    {
        public PolyLine(int coordinates) { NumberOfCoordinates = coordinates; }
        public int NumberOfCoordinates { get; }
    }

    public class Curve : GeometryObject { }

    public sealed class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbol;
        public GeometryInstance(GeometryElement symbol) { _symbol = symbol; }
        public GeometryElement GetSymbolGeometry() => _symbol;
    }

    public sealed class PDFExportOptions
    {
        public ExportPaperFormat PaperFormat { get; set; }
        public PageOrientationType PaperOrientation { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public ZoomType ZoomType { get; set; }
        public PDFExportQualityType ExportQuality { get; set; }
        public bool Combine { get; set; }
        public string? FileName { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool AlwaysUseRaster { get; set; }
    }

    public sealed class DWGExportOptions
    {
        /// <summary>
        /// This stub always gives null; Revit returns the options of the saved DWG export setup
        /// with that name when one exists.
        /// </summary>
        public static DWGExportOptions? GetPredefinedOptions(Document document, string setupName) => null;
        public bool MergedViews { get; set; }
    }

    public sealed class IFCExportOptions
    {
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>();
        public IFCVersion FileVersion { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public int SpaceBoundaryLevel { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        public void AddOption(string name, string value) => _options[name] = value;
    }
}
