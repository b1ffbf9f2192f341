/*
 * Defines the sheet names, header labels and metadata keys that ExcelWorkbookReader matches
 * against. The reader compares headers and keys ignoring case, so these constants fix the spelling
 * but not the casing a workbook must use. LockedMetadataColumns lists the same four role headers
 * that the reader sets apart from parameter columns.
 */
using System.Collections.Generic;

namespace RevitOps.Excel
{
    /// <summary>
    /// Shared contract for the on-disk Excel shape used by <see cref="ExcelWorkbookReader"/>.
    /// Everything that talks about the on-disk Excel shape lives here so adding a new column
    /// or a metadata key is a single-file change.
    /// </summary>
    public static class ExcelWorkbookConstants
    {
        /// <summary>
        /// Name of the visible worksheet containing Revit element identity + Parameter
        /// values.
        /// </summary>
        public const string DataSheetName = "Parameters";

        /// <summary>
        /// Hidden provenance sheet holding the source document, capture time, and schema
        /// version. Prefixed with "_" per the local convention.
        /// </summary>
        public const string MetadataSheetName = "_RevitOpsMeta";

        /// <summary>Current schema version string written to <c>_RevitOpsMeta!SchemaVersion</c>.</summary>
        public const string SchemaVersion = "1.0";

        /// <summary>Element-identity column.</summary>
        public const string ColElementId = "ElementId";

        /// <summary>
        /// Stable Revit element identity column.
        /// </summary>
        public const string ColUniqueId = "UniqueId";

        /// <summary>
        /// Revit-native category label for the owning element (e.g. "Walls",
        /// "Level", "Sheet").
        /// </summary>
        public const string ColCategory = "Category";

        /// <summary>
        /// Revit-native "Family and Type" display string.
        /// </summary>
        public const string ColFamilyAndType = "FamilyAndType";

        /// <summary>Metadata sheet keys — see <see cref="MetadataSheetName"/> for shape.</summary>
        public const string MetaKeySchemaVersion = "SchemaVersion";
        /// <summary>
        /// These keys are looked up in column A of the metadata sheet, within its first eight rows.
        /// </summary>
        public const string MetaKeyProfileId = "ProfileId";
        public const string MetaKeySourceName = "SourceName";
        public const string MetaKeyDocumentTitle = "DocumentTitle";
        /// <summary>
        /// Its value must parse with DateTimeOffset.TryParse under the invariant culture, or the
        /// reader reports no capture time.
        /// </summary>
        public const string MetaKeyCapturedAtUtc = "CapturedAtUtc";
        /// <summary>
        /// A blank value here makes the reader use DataSheetName.
        /// </summary>
        public const string MetaKeyDataSheetName = "DataSheetName";

        /// <summary>
        /// Identity and descriptive columns that are not Revit parameters.
        /// Exposed as an immutable collection so all users reference a single source of
        /// truth.
        /// </summary>
        public static readonly IReadOnlyList<string> LockedMetadataColumns =
        [
            ColElementId, ColUniqueId, ColCategory, ColFamilyAndType,
        ];
    }
}
