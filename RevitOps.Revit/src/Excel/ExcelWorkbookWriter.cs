/*
 * Builds a two-sheet .xlsx from a parameter snapshot with ClosedXML. Write checks its arguments,
 * creates the target folder, then calls WriteDataWorksheet and WriteMetadataWorksheet in that
 * order before saving, so the visible data sheet comes first and the very hidden catalog sheet
 * second. The data sheet puts the fixed identity columns first, then one column per snapshot
 * column definition. Each parameter cell goes through WriteTypedCellValue, which returns the text
 * that feeds the shared maxLengths array used to size columns. The per-column and per-cell lock
 * flags only take effect because the sheet is protected at the end, so unlocked cells stay
 * editable.
 */
using System;
using System.IO;
using ClosedXML.Excel;
using RevitOps.Core.Models.ParameterSync;
using System.Text;

namespace RevitOps.Excel
{
    /// <summary>
    /// Holds no state apart from the static constructor; each Write call builds and disposes its
    /// own workbook.
    /// </summary>
    public static class ExcelWorkbookWriter
    {
        /// <summary>
        /// Runs once, before the class is first used. Registering the code-pages provider makes
        /// legacy code-page encodings available process-wide through Encoding.GetEncoding.
        /// </summary>
        static ExcelWorkbookWriter()
        {
            // Register CodePagesEncodingProvider
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Returns the same path it was given once the save succeeds. A null snapshot or a blank
        /// path throws before any file work starts.
        /// </summary>
        public static string Write(ParameterTableSnapshot snapshot, string outputXlsxPath)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (string.IsNullOrWhiteSpace(outputXlsxPath)) throw new ArgumentException("Output Excel path is required.", nameof(outputXlsxPath));

            string outputDirectory = Path.GetDirectoryName(outputXlsxPath);
            // A bare file name has an empty directory part, so folder creation is skipped and the
            // file is saved relative to the current directory.
            if (!string.IsNullOrWhiteSpace(outputDirectory))
            {
                // CreateDirectory does nothing when the folder already exists, so repeated exports
                // into the same folder don't fail.
                Directory.CreateDirectory(outputDirectory);
            }

            // Both sheet writers run before SaveAs, so an exception in either of them leaves no
            // file written by this call.
            using (XLWorkbook workbook = new XLWorkbook())
            {
                WriteDataWorksheet(workbook, snapshot);
                WriteMetadataWorksheet(workbook, snapshot);
                workbook.SaveAs(outputXlsxPath);
                return outputXlsxPath;
            }
        }

        private static void WriteDataWorksheet(XLWorkbook workbook, ParameterTableSnapshot snapshot)
        {
            // This name must match the DataSheetName value stored in the metadata sheet.
            IXLWorksheet worksheet = workbook.Worksheets.Add(ExcelWorkbookConstants.DataSheetName);

            // The layout is the locked metadata columns followed by one column per snapshot
            // column. maxLengths is zero-based while Excel columns are one-based, which is why the
            // -1 offsets appear below; with 4 metadata columns, parameter p=0 lands in Excel
            // column 5 and in maxLengths[4].
            int totalColumns = ExcelWorkbookConstants.LockedMetadataColumns.Count + snapshot.Columns.Count;
            int[] maxLengths = new int[totalColumns];

            // Professional Color Palette (Tailwind-based)
            XLColor darkSlate = XLColor.FromHtml("#1E293B");      // slate-800 (modern dark header)
            XLColor lightBg = XLColor.FromHtml("#F1F5F9");        // slate-100 (light ID fill)
            XLColor gray500 = XLColor.FromHtml("#475569");        // slate-600 (read-only header)
            XLColor gray50 = XLColor.FromHtml("#F8FAFC");         // slate-50 (data/readonly fill)
            XLColor blue700 = XLColor.FromHtml("#1D4ED8");        // blue-700 (instance header)
            XLColor teal700 = XLColor.FromHtml("#0F766E");        // teal-700 (type header)
            XLColor white = XLColor.White;
            XLColor borderColor = XLColor.FromHtml("#CBD5E1");     // slate-300 (subtle borders)

            // 1. Write and style locked metadata headers
            for (int c = 0; c < ExcelWorkbookConstants.LockedMetadataColumns.Count; c++)
            {
                int colIdx = c + 1;
                string headerText = ExcelWorkbookConstants.LockedMetadataColumns[c];
                IXLCell cell = worksheet.Cell(1, colIdx);
                cell.Value = headerText;

                StyleHeaderCell(cell, darkSlate, white, borderColor, isItalic: false);

                // Lock metadata columns completely
                worksheet.Column(colIdx).Style.Protection.SetLocked(true);
                // Seeds the width with the header length, so short data doesn't make the column
                // narrower than its header, subject to the later 12..55 clamp.
                maxLengths[c] = headerText.Length;
            }

            // 2. Write and style parameter columns
            for (int p = 0; p < snapshot.Columns.Count; p++)
            {
                ParameterColumnDefinition colDef = snapshot.Columns[p];
                // This is the same formula the row loop uses, which keeps each header aligned with
                // its data cells.
                int colIdx = ExcelWorkbookConstants.LockedMetadataColumns.Count + p + 1;
                IXLCell cell = worksheet.Cell(1, colIdx);
                cell.Value = colDef.ParameterName;

                // Read-only takes precedence over type/instance, so a read-only type parameter
                // gets the gray header, not the teal one.
                XLColor headerFill = colDef.IsReadOnly ? gray500 :
                                     colDef.IsTypeParameter ? teal700 : blue700;

                StyleHeaderCell(cell, headerFill, white, borderColor, isItalic: colDef.IsReadOnly);

                // Lock read-only columns; the header cell is always locked
                worksheet.Column(colIdx).Style.Protection.SetLocked(colDef.IsReadOnly);
                // Set after the column-wide lock flag, so the header stays locked even when the
                // column is editable.
                cell.Style.Protection.SetLocked(true);

                maxLengths[colIdx - 1] = colDef.ParameterName.Length;
            }

            // 3. Write and style data rows and cells
            for (int r = 0; r < snapshot.Rows.Count; r++)
            {
                ElementParameterRow row = snapshot.Rows[r];
                // Row 1 holds the headers, so snapshot row r goes to Excel row r + 2.
                int excelRowIdx = r + 2;

                // ━ Locked Metadata Cell: ElementId ━
                IXLCell idCell = worksheet.Cell(excelRowIdx, 1);
                // Identity values go to fixed columns 1-4 and maxLengths slots 0-3, independent of
                // LockedMetadataColumns, so the two must stay in step.
                idCell.Value = row.ElementId;
                // Format "0" shows the id as a plain integer, with no separators or exponent.
                idCell.Style.NumberFormat.Format = "0";
                StyleDataCell(idCell, lightBg, borderColor, isLocked: true);
                UpdateMaxLength(maxLengths, 0, row.ElementId.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // ━ Locked Metadata Cell: UniqueId ━
                IXLCell uidCell = worksheet.Cell(excelRowIdx, 2);
                uidCell.Value = row.UniqueId;
                StyleDataCell(uidCell, lightBg, borderColor, isLocked: true);
                UpdateMaxLength(maxLengths, 1, row.UniqueId);

                // ━ Locked Metadata Cell: Category ━
                IXLCell catCell = worksheet.Cell(excelRowIdx, 3);
                catCell.Value = row.Category;
                StyleDataCell(catCell, lightBg, borderColor, isLocked: true);
                UpdateMaxLength(maxLengths, 2, row.Category);

                // ━ Locked Metadata Cell: FamilyAndType ━
                IXLCell ftCell = worksheet.Cell(excelRowIdx, 4);
                ftCell.Value = row.FamilyAndType;
                StyleDataCell(ftCell, lightBg, borderColor, isLocked: true);
                UpdateMaxLength(maxLengths, 3, row.FamilyAndType);

                // Built once per row so that column names match parameter keys regardless of case.
                System.Collections.Generic.Dictionary<string, ParameterCellSnapshot> lookup = BuildCaseInsensitiveLookup(row.Parameters);

                // ━ Parameter Cells ━
                for (int p = 0; p < snapshot.Columns.Count; p++)
                {
                    ParameterColumnDefinition colDef = snapshot.Columns[p];
                    int excelColIdx = ExcelWorkbookConstants.LockedMetadataColumns.Count + p + 1;
                    IXLCell cell = worksheet.Cell(excelRowIdx, excelColIdx);

                    // Starts from the column's read-only flag; a cell-level flag can add a lock
                    // but can never remove one.
                    bool isCellLocked = colDef.IsReadOnly;
                    string writtenText = null;

                    // A column definition with no matching key gets a blank cell, and writtenText
                    // stays null, so it adds nothing to the width.
                    if (lookup.TryGetValue(colDef.ParameterName, out ParameterCellSnapshot snapCell))
                    {
                        // Determine true lock status (column-level or cell-level)
                        isCellLocked = isCellLocked || snapCell.IsReadOnly;

                        // Write values with native cell types for native Excel alignment
                        writtenText = WriteTypedCellValue(cell, snapCell);
                    }
                    else
                    {
                        // Cell has no value in this element
                        cell.Value = Blank.Value;
                    }

                    // Style cell: light gray background if strictly read-only in Revit
                    StyleDataCell(cell, isCellLocked ? gray50 : (XLColor)null, borderColor, isCellLocked);
                    // Width uses the text returned by WriteTypedCellValue, not Excel's rendered
                    // form; for example, a Double written from "12.50" counts as 5 characters.
                    UpdateMaxLength(maxLengths, excelColIdx - 1, writtenText);
                }
            }

            // 4. Formatting: Auto-width, Row height, Freeze panes, and AutoFilter
            for (int c = 1; c <= totalColumns; c++)
            {
                // Ensure all header row cells are locked (even if parameter columns are unlocked)
                worksheet.Cell(1, c).Style.Protection.SetLocked(true);

                // Calculate clean column width (Content length + 4, minimum 12, maximum 55)
                int width = Math.Min(Math.Max(maxLengths[c - 1] + 4, 12), 55);
                // For example, a longest entry of 3 characters gives max(7,12)=12, and one of 60
                // characters gives min(64,55)=55.
                worksheet.Column(c).Width = width;
            }

            // Height is in points, giving the bold, vertically centered header text room.
            worksheet.Row(1).Height = 24;

            // Freeze first row and identity metadata columns (First 4 columns)
            worksheet.SheetView.Freeze(1, ExcelWorkbookConstants.LockedMetadataColumns.Count);

            // Add AutoFilter dropdowns on header row
            if (totalColumns > 0)
            {
                // With no data rows, the range still covers the header row alone, because lastRow
                // is at least 1.
                int lastRow = Math.Max(1, snapshot.Rows.Count + 1);
                worksheet.Range(1, 1, lastRow, totalColumns).SetAutoFilter();
            }

            // Protect Worksheet - but explicitly allow AutoFilter usage, sorting, cell selection and column/row resizing
            IXLSheetProtection sheetProtection = worksheet.Protect();
            // Protection is what enforces the cell lock flags. The allowed elements keep
            // filtering, sorting, selection and column/row resizing usable while editing locked
            // cells stays blocked, and no password is set.
            sheetProtection.AllowElement(
                XLSheetProtectionElements.SelectEverything |
                XLSheetProtectionElements.Sort |
                XLSheetProtectionElements.AutoFilter |
                XLSheetProtectionElements.FormatColumns |
                XLSheetProtectionElements.FormatRows,
                true);
        }

        private static void WriteMetadataWorksheet(XLWorkbook workbook, ParameterTableSnapshot snapshot)
        {
            // The layout is positional: key/value pairs in rows 1-6, rows 7-8 left empty, the
            // catalog header in row 9, and one row per column definition from row 10, in snapshot
            // order.
            IXLWorksheet metaSheet = workbook.Worksheets.Add(ExcelWorkbookConstants.MetadataSheetName);

            // Block 1: Session details
            WriteMetaPair(metaSheet, 1, ExcelWorkbookConstants.MetaKeySchemaVersion, ExcelWorkbookConstants.SchemaVersion);
            WriteMetaPair(metaSheet, 2, ExcelWorkbookConstants.MetaKeyProfileId, snapshot.ProfileId);
            WriteMetaPair(metaSheet, 3, ExcelWorkbookConstants.MetaKeySourceName, snapshot.SourceName);
            WriteMetaPair(metaSheet, 4, ExcelWorkbookConstants.MetaKeyDocumentTitle, snapshot.DocumentTitle);
            // The round-trip "O" format with invariant culture gives an ISO 8601 timestamp that
            // parses back unambiguously.
            WriteMetaPair(metaSheet, 5, ExcelWorkbookConstants.MetaKeyCapturedAtUtc, snapshot.CapturedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            WriteMetaPair(metaSheet, 6, ExcelWorkbookConstants.MetaKeyDataSheetName, ExcelWorkbookConstants.DataSheetName);

            // Block 2: Parameters catalog headers
            metaSheet.Cell(9, 1).Value = "ParameterName";
            metaSheet.Cell(9, 2).Value = "ValueType";
            metaSheet.Cell(9, 3).Value = "IsTypeParameter";
            metaSheet.Cell(9, 4).Value = "IsReadOnly";
            metaSheet.Cell(9, 5).Value = "UnitSymbol";
            metaSheet.Cell(9, 6).Value = "ForgeSpecId";

            // Block 3: Parameters rows catalog
            for (int i = 0; i < snapshot.Columns.Count; i++)
            {
                ParameterColumnDefinition col = snapshot.Columns[i];
                // Catalog row i describes the data-sheet column at LockedMetadataColumns.Count + i
                // + 1, so both sheets must walk snapshot.Columns in the same order.
                int row = 10 + i;
                metaSheet.Cell(row, 1).Value = col.ParameterName;
                metaSheet.Cell(row, 2).Value = col.ValueType.ToString();
                // The flags are stored as Excel booleans, not as text.
                metaSheet.Cell(row, 3).Value = col.IsTypeParameter;
                metaSheet.Cell(row, 4).Value = col.IsReadOnly;
                metaSheet.Cell(row, 5).Value = col.UnitSymbol ?? string.Empty;
                metaSheet.Cell(row, 6).Value = col.ForgeSpecId ?? string.Empty;
            }

            // Hide metadata sheet and protect
            metaSheet.Protect();
            metaSheet.Visibility = XLWorksheetVisibility.VeryHidden;
        }

        /// <summary>
        /// Null values are written as empty strings so that every key row has a value cell.
        /// </summary>
        private static void WriteMetaPair(IXLWorksheet ws, int row, string key, string value)
        {
            ws.Cell(row, 1).Value = key;
            ws.Cell(row, 2).Value = value ?? string.Empty;
        }

        /// <summary>
        /// Returns the text used for width measuring. The display value is preferred over the raw
        /// value, except for YesNo, which tries the raw value first. A number that fails to parse
        /// under invariant culture falls back to text, so "1,5" stays a string; for example,
        /// Integer "42" becomes numeric 42 with format "0", and Double "3.25" becomes 3.25.
        /// </summary>
        private static string WriteTypedCellValue(IXLCell cell, ParameterCellSnapshot snapCell)
        {
            string safeText = snapCell.DisplayValue ?? snapCell.RawValue ?? string.Empty;

            switch (snapCell.ValueType)
            {
                case ParameterValueType.WholeNumber:
                    // Only the int range parses, so a value beyond Int32 fails TryParse and is
                    // stored as text.
                    if (int.TryParse(safeText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int intVal))
                    {
                        cell.Value = intVal;
                        cell.Style.NumberFormat.Format = "0";
                        return safeText;
                    }
                    cell.Value = safeText;
                    return safeText;

                case ParameterValueType.YesNo:
                    string yesNoStr = snapCell.RawValue ?? safeText;
                    // A parsed value such as raw "1" is written as the number 1, not as an Excel
                    // boolean, and the returned text is the raw string.
                    if (long.TryParse(yesNoStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long boolLong))
                    {
                        cell.Value = boolLong;
                        cell.Style.NumberFormat.Format = "0";
                        return yesNoStr;
                    }
                    cell.Value = safeText;
                    return safeText;

                case ParameterValueType.RealNumber:
                    // NaN and infinity are rejected because an Excel cell can't hold them, so they
                    // fall back to text; no number format is set, so General applies.
                    if (double.TryParse(safeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dblVal) &&
                        !double.IsNaN(dblVal) && !double.IsInfinity(dblVal))
                    {
                        cell.Value = dblVal;
                        return safeText;
                    }
                    cell.Value = safeText;
                    return safeText;

                // ElementId values are written as text, as is any unlisted value type.
                case ParameterValueType.ElementId:
                case ParameterValueType.Text:
                default:
                    cell.Value = safeText;
                    return safeText;
            }
        }

        private static void StyleHeaderCell(IXLCell cell, XLColor fillColor, XLColor fontColor, XLColor borderColor, bool isItalic)
        {
            cell.Style.Fill.BackgroundColor = fillColor;
            cell.Style.Font.FontColor = fontColor;
            cell.Style.Font.Bold = true;
            cell.Style.Font.Italic = isItalic;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Thin outside border for clean border style
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.OutsideBorderColor = borderColor;
        }

        /// <summary>
        /// A null fill leaves the existing background untouched; the lock flag applies to this cell
        /// only.
        /// </summary>
        private static void StyleDataCell(IXLCell cell, XLColor fillColor, XLColor borderColor, bool isLocked)
        {
            if (fillColor != null)
            {
                cell.Style.Fill.BackgroundColor = fillColor;
            }

            cell.Style.Protection.SetLocked(isLocked);
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.OutsideBorderColor = borderColor;
        }

        private static System.Collections.Generic.Dictionary<string, ParameterCellSnapshot> BuildCaseInsensitiveLookup(System.Collections.Generic.IReadOnlyDictionary<string, ParameterCellSnapshot> parameters)
        {
            // A later key overwrites an earlier one that differs only in case, so such duplicates
            // don't throw.
            System.Collections.Generic.Dictionary<string, ParameterCellSnapshot> lookup = new System.Collections.Generic.Dictionary<string, ParameterCellSnapshot>(parameters.Count, StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.Generic.KeyValuePair<string, ParameterCellSnapshot> kvp in parameters)
            {
                lookup[kvp.Key] = kvp.Value;
            }
            return lookup;
        }

        private static void UpdateMaxLength(int[] maxLengths, int index, string text)
        {
            // Null or empty text leaves the stored width unchanged.
            if (string.IsNullOrEmpty(text)) return;
            if (text.Length > maxLengths[index])
            {
                maxLengths[index] = text.Length;
            }
        }
    }
}
