/*
 * Stand-in for the Revit API's Autodesk.Revit.DB namespace (not Revit): only the members RevitOps
 * calls, over an in-memory document. Elements, parameters, sheets, views, warnings and
 * transactions are plain objects; exports write one small file per requested item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public sealed class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId? other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public sealed class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static readonly ForgeTypeId Length = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static readonly ForgeTypeId Area = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static readonly ForgeTypeId Number = new ForgeTypeId("autodesk.spec:number-2.0.0");
        public static class String { public static readonly ForgeTypeId Text = new ForgeTypeId("autodesk.spec:spec.string-2.0.0"); }
        public static class Boolean { public static readonly ForgeTypeId YesNo = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"); }
    }

    public static class UnitTypeId
    {
        public static readonly ForgeTypeId Millimeters = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
    }

    public static class UnitUtils
    {
        /// <summary>
        /// Counts only Length and Area as measurable, while Revit also treats other unit-bearing
        /// specs, such as volume and angle, as measurable.
        /// </summary>
        public static bool IsMeasurableSpec(ForgeTypeId spec) => spec == SpecTypeId.Length || spec == SpecTypeId.Area;
        /// <summary>Internal length unit is the foot, as in Revit.</summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => unit == UnitTypeId.Millimeters ? value * 304.8 : value;
    }

    public static class LabelUtils
    {
        /// <summary>
        /// Returns the text after the last colon of the type id, so "symbol:mm" gives "mm", rather
        /// than Revit's display label for the symbol.
        /// </summary>
        public static string GetLabelForSymbol(ForgeTypeId symbol) => symbol.TypeId.Split(':').Last();
    }

    public sealed class FormatOptions
    {
        private readonly ForgeTypeId _symbol;
        public FormatOptions(ForgeTypeId symbol) { _symbol = symbol; }
        public ForgeTypeId GetSymbolTypeId() => _symbol;
    }

    public sealed class Units
    {
        /// <summary>
        /// Ignores the document's settings: length always gets a millimeter symbol, area a
        /// square-meter one, and every other spec an empty symbol.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId spec) =>
            new FormatOptions(spec == SpecTypeId.Length ? new ForgeTypeId("symbol:mm") : spec == SpecTypeId.Area ? new ForgeTypeId("symbol:m²") : new ForgeTypeId());
    }

    public class Definition
    {
        private readonly ForgeTypeId _dataType;
        public Definition(string name, ForgeTypeId? dataType = null) { Name = name; _dataType = dataType ?? new ForgeTypeId(); }
        public string Name { get; }
        public ForgeTypeId GetDataType() => _dataType;
    }

    public sealed class InternalDefinition : Definition
    {
        public InternalDefinition(string name, ForgeTypeId? dataType = null, BuiltInParameter builtIn = BuiltInParameter.INVALID) : base(name, dataType) { BuiltInParameter = builtIn; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public sealed class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, Guid guid, ForgeTypeId? dataType = null) : base(name, dataType) { GUID = guid; }
        public Guid GUID { get; }
    }

    /// <summary>A parameter value held in memory; Set throws outside an open transaction, as in Revit.</summary>
    public sealed class Parameter
    {
        private object? _value;
        internal Parameter(Element owner, Definition definition, StorageType storageType, object? value, bool isReadOnly, long id)
        {
            Element = owner; Definition = definition; StorageType = storageType; _value = value; IsReadOnly = isReadOnly; Id = new ElementId(id);
        }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public ElementId Id { get; }
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? throw new InvalidOperationException("Not a shared parameter.");
        public bool HasValue => _value is not null;
        public string? AsString() => StorageType == StorageType.String ? (string?)_value : null;
        public int AsInteger() => _value is int i ? i : 0;
        public double AsDouble() => _value is double d ? d : 0d;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Formats without unit symbols or project settings. A length of 1 foot gives "304.8",
        /// other doubles, area included, print unscaled, and ElementId values give null, where
        /// Revit shows the referenced element's name.
        /// </summary>
        public string? AsValueString() => StorageType switch
        {
            StorageType.Double => (AsDouble() * (IsLength ? 304.8 : 1d)).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            StorageType.Integer => AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture),
            StorageType.String => AsString(),
            _ => null
        };
        private bool IsLength => Definition.GetDataType() == SpecTypeId.Length;
        public bool Set(string value) => StorageType == StorageType.String && Assign(value);
        public bool Set(int value) => StorageType == StorageType.Integer && Assign(value);
        public bool Set(double value) => StorageType == StorageType.Double && Assign(value);
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && Assign(value);
        /// <summary>
        /// Accepts only Double parameters and a plain invariant-culture number, read as millimeters
        /// for length, so "304.8" stores 1. Revit parses unit text in the project's units.
        /// </summary>
        public bool SetValueString(string value)
        {
            if (StorageType != StorageType.Double) return false;
            if (!double.TryParse(value?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return false;
            return Assign(d / (IsLength ? 304.8 : 1d));
        }
        private bool Assign(object? value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            var doc = Element.Document;
            doc.RequireTransaction();
            var old = _value;
            doc.RecordUndo(() => _value = old);
            _value = value;
            return true;
        }
    }

    public sealed class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(List<Parameter> items) { _items = items; }
        public int Size => _items.Count;
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Category
    {
        internal Category(BuiltInCategory bic, string name) { Id = new ElementId(bic); Name = name; BuiltInCategory = bic; }
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        /// <summary>
        /// Gives null for a category until some element of it has been constructed in this
        /// document, whereas Revit's lookup does not depend on elements being created first.
        /// </summary>
        public static Category? GetCategory(Document doc, BuiltInCategory bic) => doc.GetCategory(bic);
    }

    public class Element
    {
        private static long _nextParameterId = 1000000;
        /// <summary>One id per parameter definition (name and spec), shared by every element that has it, as in Revit.</summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> ParameterIds = new System.Collections.Concurrent.ConcurrentDictionary<string, long>();
        private readonly List<Parameter> _parameters = new List<Parameter>();
        /// <summary>
        /// Registers the element whether or not a transaction is open, unlike element creation in
        /// Revit, which throws outside a transaction.
        /// </summary>
        public Element(Document document, string name, BuiltInCategory category = BuiltInCategory.INVALID)
        {
            Document = document;
            Name = name;
            Category = category == BuiltInCategory.INVALID ? null : document.GetCategory(category, create: true);
            Id = document.Register(this);
            UniqueId = Guid.NewGuid().ToString() + "-" + Id.Value.ToString("x8");
        }
        public Document Document { get; }
        public ElementId Id { get; }
        public string UniqueId { get; }
        public virtual string Name { get; set; }
        public Category? Category { get; protected set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool IsValidObject => Document.GetElement(Id) == this;
        public ParameterSet Parameters => new ParameterSet(_parameters);
        public ElementId GetTypeId() => TypeId;
        public Parameter? LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter? get_Parameter(BuiltInParameter bip) => _parameters.FirstOrDefault(p => p.Id.Value == (long)bip);
        public Parameter? get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => (p.Definition as ExternalDefinition)?.GUID == guid);
        /// <summary>Stand-in only: gives the element a parameter with its value.</summary>
        public Parameter AddParameter(string name, StorageType storageType, object? value, bool isReadOnly = false, ForgeTypeId? spec = null, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            var p = new Parameter(this, new InternalDefinition(name, spec, builtIn), storageType, value, isReadOnly,
                builtIn == BuiltInParameter.INVALID
                    ? ParameterIds.GetOrAdd(name + "|" + spec?.TypeId, _ => System.Threading.Interlocked.Increment(ref _nextParameterId))
                    : (long)builtIn);
            _parameters.Add(p);
            return p;
        }
        /// <summary>
        /// Ignores the view and returns the same box for every view.
        /// </summary>
        public virtual BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBox;
        public BoundingBoxXYZ? BoundingBox { get; set; }
        public static ChangeType GetChangeTypeElementAddition() => ChangeType.Addition;
        public static ChangeType GetChangeTypeElementDeletion() => ChangeType.Deletion;
        public static ChangeType GetChangeTypeGeometry() => ChangeType.Geometry;
        public static ChangeType GetChangeTypeAny() => ChangeType.Any;
    }

    public class ElementType : Element
    {
        public ElementType(Document document, string familyName, string name, BuiltInCategory category = BuiltInCategory.INVALID)
            : base(document, name, category) { FamilyName = familyName; }
        public string FamilyName { get; }
    }

    public sealed class ProjectInfo : Element
    {
        public ProjectInfo(Document document) : base(document, "Project Information", BuiltInCategory.OST_ProjectInformation) { }
        public string? Number { get; set; }
        public string? ClientName { get; set; }
        public string? OrganizationName { get; set; }
        public string? Author { get; set; }
        public string? Status { get; set; }
        public string? BuildingName { get; set; }
    }

    public sealed class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public bool Enabled { get; set; } = true;
    }
}
