/*
 * Loads an xlsx workbook into an ExcelReadResult. Read copies the file into memory and hands it to
 * ReadFromStream, which first reads the optional provenance and then uses its DataSheetName to
 * choose the data worksheet. Row 1 of that sheet gives each column a role: identity, category,
 * family-and-type or parameter. Each later row that carries an identity or any parameter value
 * becomes an ExcelImportedRow tagged with its sheet row number. Every cell goes through
 * ReadCellAsString, so numbers, booleans, dates and errors come out as culture-invariant text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using RevitOps.Core.Engines;

namespace RevitOps.Excel
{
    /// <summary>
    /// Provenance recorded in the hidden
    /// <see cref="ExcelWorkbookConstants.MetadataSheetName"/> worksheet. Every field is
    /// optional because foreign / legacy workbooks may not carry a metadata sheet.
    /// </summary>
    public sealed record ExcelWorkbookMetadata(
        string? ProfileId,
        string? SourceName,
        string? DocumentTitle,
        DateTimeOffset? CapturedAtUtc,
        string? DataSheetName);

    /// <summary>
    /// The result of parsing a workbook: provenance metadata, the detected
    /// parameter column names (in first-seen order), and one
    /// <see cref="ExcelImportedRow"/> per data row.
    /// </summary>
    public sealed record ExcelReadResult(
        ExcelWorkbookMetadata Metadata,
        IReadOnlyList<string> ParameterColumns,
        IReadOnlyList<ExcelImportedRow> Rows);

    /// <summary>
    /// Reads a RevitOps data workbook (or an equivalent foreign workbook that follows the
    /// same schema) back into <see cref="ExcelImportedRow"/> structures using ClosedXML.
    ///
    /// Column-role detection is driven entirely by the header row:
    ///   • Any header exactly matching <see cref="ExcelWorkbookConstants.ColElementId"/>
    ///     (case-insensitive) is the Revit element-identity column.
    ///   • Any header exactly matching <see cref="ExcelWorkbookConstants.ColUniqueId"/>
    ///     is the stable Revit UniqueId column.
    ///   • Any header exactly matching <see cref="ExcelWorkbookConstants.ColCategory"/>
    ///     is the Category column.
    ///   • Any header exactly matching <see cref="ExcelWorkbookConstants.ColFamilyAndType"/>
    ///     is the FamilyAndType column.
    ///   • Every other non-blank header is treated as a Revit parameter column.
    ///
    ///   - Pure parsing. No Revit API, no UI dependencies.
    ///   - Blank rows are skipped silently.
    ///   - A row with a valid positive ElementId OR a non-blank UniqueId is always
    ///     imported even when its parameter cells are empty.
    /// </summary>
    public static class ExcelWorkbookReader
    {
        /// <summary>
        /// A static constructor runs once, before the first member of the class is used, so the
        /// code-page encodings are registered before any Read or ReadFromStream call parses a
        /// workbook.
        /// </summary>
        static ExcelWorkbookReader()
        {
            // Register additional text encodings (ANSI/Windows-1252, etc.) so the reader is
            // self-contained regardless of what the host already registered.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Opens the workbook read-only (<see cref="FileAccess.Read"/>, sharing read, write and
        /// delete so a file held open elsewhere can still be read) and parses it.
        /// </summary>
        public static ExcelReadResult Read(string xlsxPath)
        {
            // Blank or whitespace paths are rejected up front, so FileStream never sees them.
            if (string.IsNullOrWhiteSpace(xlsxPath))
            {
                throw new ArgumentException("Excel file path is required.", nameof(xlsxPath));
            }
            // Only existence is checked here; a file that exists but cannot be opened still throws
            // from the FileStream constructor below.
            if (!File.Exists(xlsxPath))
            {
                throw new FileNotFoundException("Excel workbook not found: '" + xlsxPath + "'.", xlsxPath);
            }

            // Read the whole workbook into memory before handing it to ClosedXML.
            using (var ms = new MemoryStream())
            {
                using (var fs = new FileStream(xlsxPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // The inner using closes the file as soon as the copy ends, so the file handle
                    // is held only during the copy and not while ClosedXML parses.
                    fs.CopyTo(ms);
                }
                // CopyTo leaves the memory stream positioned at its end; without rewinding,
                // XLWorkbook would start reading at the end of the data.
                ms.Position = 0;
                return ReadFromStream(ms);
            }
        }

        /// <summary>
        /// Stream variant for any caller that already has the document loaded.
        /// </summary>
        public static ExcelReadResult ReadFromStream(Stream stream)
        {
            if (stream is null) throw new ArgumentNullException(nameof(stream));

            // The workbook is disposed when this method returns; the result holds only strings,
            // numbers and the metadata record built from it.
            using var wb = new XLWorkbook(stream);

            var metadata = ReadMetadata(wb);
            // Metadata must be read first because it names the preferred data sheet; ReadMetadata
            // substitutes the default sheet name when none is recorded.
            var ws = ResolveDataWorksheet(wb, metadata.DataSheetName);

            var lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
            // An empty sheet returns an empty result before the header check, so a blank data
            // sheet does not raise the missing-identity error.
            if (lastCol == 0 || lastRow < 1)
            {
                return new ExcelReadResult(metadata, Array.Empty<string>(), Array.Empty<ExcelImportedRow>());
            }

            // ---- Discover column roles from the header row.
            int idCol = -1, uniqueIdCol = -1, categoryCol = -1, famTypeCol = -1;
            var parameterColumns = new List<(int cellNumber, string name)>();
            for (int c = 1; c <= lastCol; c++)
            {
                // Headers are trimmed, so " ElementId " still matches; matching below ignores
                // case.
                string header = ws.Cell(1, c).GetString().Trim();
                if (string.IsNullOrWhiteSpace(header)) continue;

                // If a role header appears more than once, the rightmost column wins because each
                // match overwrites the stored index.
                if (string.Equals(header, ExcelWorkbookConstants.ColElementId, StringComparison.OrdinalIgnoreCase))
                {
                    idCol = c;
                }
                else if (string.Equals(header, ExcelWorkbookConstants.ColUniqueId, StringComparison.OrdinalIgnoreCase))
                {
                    uniqueIdCol = c;
                }
                else if (string.Equals(header, ExcelWorkbookConstants.ColCategory, StringComparison.OrdinalIgnoreCase))
                {
                    categoryCol = c;
                }
                else if (string.Equals(header, ExcelWorkbookConstants.ColFamilyAndType, StringComparison.OrdinalIgnoreCase))
                {
                    famTypeCol = c;
                }
                else
                {
                    // Duplicate parameter headers are all listed here, but in each row's
                    // dictionary the rightmost duplicate's value overwrites the earlier one.
                    parameterColumns.Add((c, header));
                }
            }

            // A sheet with neither identity column cannot tie rows to elements, so it is rejected
            // rather than read.
            if (idCol < 0 && uniqueIdCol < 0)
            {
                throw new InvalidDataException("Worksheet '" + ws.Name + "' must contain at least an '" +
                    ExcelWorkbookConstants.ColElementId + "' or '" + ExcelWorkbookConstants.ColUniqueId + "' header column.");
            }

            // ---- Read data rows (from row 2 to lastRow inclusive).
            var rows = new List<ExcelImportedRow>();
            // Row 1 is the header, so data starts at row 2; lastRow is inclusive.
            for (int r = 2; r <= lastRow; r++)
            {
                var xlRow = ws.Row(r);
                if (xlRow.IsEmpty()) continue;

                // Role indexes stay -1 when a header is absent, and columns are 1-based, so a ">
                // 0" test means the column exists; missing columns yield 0 or an empty string.
                long elementId = idCol > 0 ? ReadElementId(ws.Cell(r, idCol)) : 0L;
                string uniqueId = uniqueIdCol > 0 ? ReadCellAsString(ws.Cell(r, uniqueIdCol)).Trim() : string.Empty;
                string category = categoryCol > 0 ? ReadCellAsString(ws.Cell(r, categoryCol)).Trim() : string.Empty;
                string famType = famTypeCol > 0 ? ReadCellAsString(ws.Cell(r, famTypeCol)).Trim() : string.Empty;

                // When neither a stable UniqueId nor a positive ElementId is present, the row
                // is skipped only if every parameter cell is also blank. If at least one
                // parameter value is present, the row is imported.
                bool hasAnyParamValue = false;
                // The scan stops at the first non-blank parameter cell, since one value is enough
                // to keep the row.
                foreach (var (pc, _) in parameterColumns)
                {
                    if (!string.IsNullOrWhiteSpace(ReadCellAsString(ws.Cell(r, pc))))
                    {
                        hasAnyParamValue = true;
                        break;
                    }
                }
                // For example, a row with ElementId 0, a blank UniqueId and one parameter cell
                // "12" is kept with elementId 0, while a row with ElementId -5 and nothing else is
                // dropped.
                if (elementId <= 0 && string.IsNullOrWhiteSpace(uniqueId) && !hasAnyParamValue)
                {
                    continue;
                }

                // Keys ignore case, so headers "Mark" and "MARK" share one entry and the later
                // column's value wins.
                var paramValues = new Dictionary<string, string>(parameterColumns.Count, StringComparer.OrdinalIgnoreCase);
                foreach (var (pc, name) in parameterColumns)
                {
                    // Parameter values are stored untrimmed, unlike the identity and descriptive
                    // cells, and blank cells are kept as empty strings.
                    paramValues[name] = ReadCellAsString(ws.Cell(r, pc));
                }

                // r is passed through as the 1-based worksheet row the values came from.
                rows.Add(new ExcelImportedRow(elementId, uniqueId, category, famType, paramValues, r));
            }

            // Names are in header order and include any duplicate headers.
            var paramNames = parameterColumns.Select(p => p.name).ToList();
            return new ExcelReadResult(metadata, paramNames, rows);
        }

        // ---------------- helpers ----------------

        private static ExcelWorkbookMetadata ReadMetadata(XLWorkbook workbook)
        {
            // A workbook without the metadata sheet gets all-null provenance and the default data
            // sheet name.
            if (!workbook.Worksheets.TryGetWorksheet(ExcelWorkbookConstants.MetadataSheetName, out var ws))
            {
                return new ExcelWorkbookMetadata(
                    ProfileId: null, SourceName: null, DocumentTitle: null,
                    CapturedAtUtc: null, DataSheetName: ExcelWorkbookConstants.DataSheetName);
            }

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // At most the first eight rows are scanned; keys placed further down are ignored.
            int lastRow = Math.Min(ws.LastRowUsed()?.RowNumber() ?? 0, 8);
            for (int r = 1; r <= lastRow; r++)
            {
                string key = ws.Cell(r, 1).GetString().Trim();
                if (string.IsNullOrEmpty(key)) continue;
                // Keys come from column A and values from column B; a repeated key keeps the later
                // row's value.
                map[key] = ReadCellAsString(ws.Cell(r, 2)).Trim();
            }

            string? profileId = map.TryGetValue(ExcelWorkbookConstants.MetaKeyProfileId, out var p) ? p : null;
            string? sourceName = map.TryGetValue(ExcelWorkbookConstants.MetaKeySourceName, out var s) ? s : null;
            string? docTitle = map.TryGetValue(ExcelWorkbookConstants.MetaKeyDocumentTitle, out var d) ? d : null;
            string? dataSheet = map.TryGetValue(ExcelWorkbookConstants.MetaKeyDataSheetName, out var ds) ? ds : null;

            DateTimeOffset? captured = null;
            // RoundtripKind keeps the offset or UTC marker written in the text; a missing or
            // unparseable value leaves CapturedAtUtc null.
            if (map.TryGetValue(ExcelWorkbookConstants.MetaKeyCapturedAtUtc, out var capturedRaw) &&
                DateTimeOffset.TryParse(capturedRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            {
                captured = parsed;
            }

            // Whitespace-only entries become null, and a blank DataSheetName falls back to the
            // default, so callers always get a usable sheet name.
            return new ExcelWorkbookMetadata(
                ProfileId: string.IsNullOrWhiteSpace(profileId) ? null : profileId,
                SourceName: string.IsNullOrWhiteSpace(sourceName) ? null : sourceName,
                DocumentTitle: string.IsNullOrWhiteSpace(docTitle) ? null : docTitle,
                CapturedAtUtc: captured,
                DataSheetName: string.IsNullOrWhiteSpace(dataSheet) ? ExcelWorkbookConstants.DataSheetName : dataSheet);
        }

        /// <summary>
        /// Tries the declared name, then the default data sheet name, then the first worksheet that
        /// is not the metadata sheet.
        /// </summary>
        private static IXLWorksheet ResolveDataWorksheet(XLWorkbook workbook, string? preferredName)
        {
            if (!string.IsNullOrWhiteSpace(preferredName) &&
                workbook.Worksheets.TryGetWorksheet(preferredName, out var declared))
            {
                return declared;
            }
            if (workbook.Worksheets.TryGetWorksheet(ExcelWorkbookConstants.DataSheetName, out var parameters))
            {
                return parameters;
            }
            // Fall back to the first non-metadata worksheet (covers foreign workbooks).
            var firstNonMeta = workbook.Worksheets
                .FirstOrDefault(ws => !string.Equals(ws.Name, ExcelWorkbookConstants.MetadataSheetName, StringComparison.OrdinalIgnoreCase));
            // The exception is reached only when the workbook has no worksheet other than the
            // metadata sheet.
            return firstNonMeta ?? throw new InvalidDataException("Workbook does not contain a readable data worksheet.");
        }

        /// <summary>
        /// Reads an ElementId cell, handling both numeric cells and text cells (hand-edited
        /// workbooks). Returns 0 when the cell is blank or non-numeric.
        /// </summary>
        private static long ReadElementId(IXLCell cell)
        {
            var value = cell.Value;
            if (value.IsNumber)
            {
                // Math.Round uses round-half-to-even, so 12.5 gives 12 and 13.5 gives 14; a number
                // beyond the long range makes Convert.ToInt64 throw OverflowException.
                return Convert.ToInt64(Math.Round(value.GetNumber()));
            }
            string s = ReadCellAsString(cell).Trim();
            // NumberStyles.Integer allows sign and surrounding whitespace but no decimal point, so
            // "1234" gives 1234 while "12.0" or "abc" give 0; a negative result is returned as-is.
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0L;
        }

        /// <summary>
        /// Reads a cell as its stored value rendered as a string.
        ///
        /// Resolution order (type-aware):
        /// 1. Blank / empty            → <see cref="string.Empty"/>
        /// 2. Text cell                → raw string exactly as stored
        /// 3. Number cell              → invariant integer or "G15" number string
        /// 4. Boolean cell             → "Yes"/"No"
        /// 5. DateTime / TimeSpan cell → ISO-8601 / constant format (culture-invariant)
        /// 6. Error cell               → the error's name
        /// 7. Anything else            → ClosedXML formatted display value
        /// </summary>
        private static string ReadCellAsString(IXLCell cell)
        {
            var value = cell.Value;
            if (value.IsBlank) return string.Empty;

            if (value.IsText) return value.GetText(); // raw stored string

            if (value.IsNumber)
            {
                double n = value.GetNumber();
                // Whole-number values with magnitude below 9e15 are emitted as plain integers
                // (ElementIds routinely land here) so round-trips stay stable.
                if (Math.Abs(n - Math.Truncate(n)) < 1e-12 && Math.Abs(n) < 9e15)
                {
                    // For example, 42.0 becomes "42", while 3.5 falls through to "3.5"; very large
                    // values such as 1e16 fail the magnitude test and are rendered by G15 as
                    // "1E+16".
                    return Convert.ToInt64(Math.Truncate(n)).ToString(CultureInfo.InvariantCulture);
                }
                // Otherwise emit 15 significant digits, which avoids trailing noise digits.
                return n.ToString("G15", CultureInfo.InvariantCulture);
            }

            // Booleans become "Yes"/"No" rather than the "True"/"False" that bool.ToString gives.
            if (value.IsBoolean) return value.GetBoolean() ? "Yes" : "No";

            if (value.IsDateTime)
            {
                // Export DateTime cells as invariant round-trip strings.
                return value.GetDateTime().ToString("O", CultureInfo.InvariantCulture);
            }

            if (value.IsTimeSpan)
            {
                // The "c" format prints, for example, one day and two hours as "1.02:00:00".
                return value.GetTimeSpan().ToString("c", CultureInfo.InvariantCulture);
            }

            if (value.IsError)
            {
                // Errors propagate as their error name instead of silently importing an
                // empty string.
                return value.GetError().ToString();
            }

            // Any other cell value: fall back to the formatted display value.
            return cell.GetFormattedString(null);
        }
    }
}
