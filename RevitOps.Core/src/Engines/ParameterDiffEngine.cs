/*
 * Compares each spreadsheet row's cell values with a snapshot of live element parameters and
 * builds a report, keeping no state between calls. ComputeDiff indexes the snapshot by unique id,
 * element id and column name, and matches each imported row through ResolveLiveRow. For each cell
 * of a matched row it checks, in a fixed order, for a missing parameter, an unchanged value
 * (AreValuesEquivalent), a read-only field, and then type validation through ValidateNewValue.
 * Real-number cells go on to ValidateRealNumberOrUnit, which tries plain numbers, currency
 * prefixes, feet-inches patterns and number-plus-unit-suffix patterns in turn. Only items whose
 * status is Ok are marked approved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using RevitOps.Core.Models.ParameterSync;

namespace RevitOps.Core.Engines
{
    /// <summary>
    /// Stateless diff engine comparing imported Excel rows against the live parameter snapshot.
    /// Returns a structured report of only parameters whose normalised new value differs from
    /// the live value, with comprehensive type validation for Real Numbers, Yes/No, Whole
    /// Numbers, ElementIds (Int64), currency, unitized measurements, and fractional
    /// feet-inches values.
    /// </summary>
    public static class ParameterDiffEngine
    {
        /// <summary>
        /// Absolute tolerance used only when comparing RealNumber values. A difference up to 1e-9
        /// counts as equal, so "2.5" and "2.5000000001" are reported as unchanged.
        /// </summary>
        private const double NumericTolerance = 1e-9;

        /// <summary>
        /// Compares the imported Excel rows against the live parameter snapshot,
        /// returning a detailed report of all changes (valid, no-change, or
        /// type-mismatched).
        /// </summary>
        public static ParameterDiffReport ComputeDiff(
            IReadOnlyList<ExcelImportedRow> importedRows,
            ParameterTableSnapshot? liveSnapshot,
            string sourceXlsxPath,
            DateTimeOffset? evaluatedAtUtc = null)
        {
            // Both inputs are required. liveSnapshot is declared nullable, but a null snapshot is
            // rejected here just like null rows.
            if (importedRows == null)
            {
                throw new ArgumentNullException(nameof(importedRows));
            }

            if (liveSnapshot == null)
            {
                throw new ArgumentNullException(nameof(liveSnapshot));
            }

            // Passing evaluatedAtUtc gives the report a reproducible stamp; otherwise the current
            // UTC time is used.
            var evaluationStamp = evaluatedAtUtc ?? DateTimeOffset.UtcNow;

            // Build lookup structures from the snapshot.
            var rowsByUniqueId = new Dictionary<string, ElementParameterRow>(StringComparer.Ordinal);
            // The unique-id index uses trimmed ids and ordinal, case-sensitive keys. On duplicate
            // ids, a later snapshot row overwrites an earlier one. Rows with a blank unique id or
            // a non-positive element id are left out of that index, so they can only be found
            // through the other key.
            var rowsByElementId = new Dictionary<long, ElementParameterRow>();
            foreach (var row in liveSnapshot.Rows)
            {
                if (!string.IsNullOrWhiteSpace(row.UniqueId))
                {
                    rowsByUniqueId[row.UniqueId.Trim()] = row;
                }

                if (row.ElementId > 0)
                {
                    rowsByElementId[row.ElementId] = row;
                }
            }

            // Column definitions match case-insensitively, so a sheet header "mark" finds column
            // "Mark". Names that differ only by case keep the last definition.
            var columnsByName = new Dictionary<string, ParameterColumnDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in liveSnapshot.Columns)
            {
                columnsByName[column.ParameterName] = column;
            }

            var items = new List<ParameterDiffItem>();

            foreach (var importedRow in importedRows)
            {
                // An unmatched row yields a single MissingElement item with the "(Element)"
                // placeholder name. None of that row's cell values are examined.
                var liveRow = ResolveLiveRow(importedRow, rowsByUniqueId, rowsByElementId);
                if (liveRow is null)
                {
                    // Row present in the spreadsheet but not in the live document.
                    items.Add(new ParameterDiffItem
                    {
                        ElementId = importedRow.ElementId,
                        UniqueId = importedRow.UniqueId ?? string.Empty,
                        Category = importedRow.Category ?? string.Empty,
                        FamilyAndType = importedRow.FamilyAndType ?? string.Empty,
                        ParameterName = "(Element)",
                        ExpectedType = ParameterValueType.Text,
                        IsTypeParameter = false,
                        OldValue = null,
                        NewValue = null,
                        ValidationStatus = DiffValidationStatus.MissingElement,
                        ValidationMessage = $"Element (Id={importedRow.ElementId}, UniqueId='{importedRow.UniqueId}') was not found in the live Revit document.",
                        IsApproved = false
                    });

                    continue;
                }

                var liveParameters = BuildCaseInsensitiveParameterLookup(liveRow.Parameters);

                foreach (var valuePair in importedRow.Values)
                {
                    var parameterName = valuePair.Key;
                    var newRawValue = valuePair.Value;
                    // The trimmed text is used for every comparison and stored as NewValue, so
                    // surrounding spaces in the sheet never count as a change.
                    var normalizedNew = NormalizeText(newRawValue);

                    // columnDef is null when the snapshot defines no such column. Later steps then
                    // fall back to Text type, not read-only, and no unit symbol.
                    columnsByName.TryGetValue(parameterName, out var columnDef);

                    if (!liveParameters.TryGetValue(parameterName, out var liveCell))
                    {
                        // A blank cell counts as not applicable only when the snapshot knows the
                        // column. A blank cell under an unknown column, or any non-blank value,
                        // becomes MissingParameter.
                        if (columnDef is not null && string.IsNullOrEmpty(normalizedNew))
                        {
                            // Column is present in the sheet but the element doesn't own this parameter.
                            // A blank cell against a non-applicable parameter is safely ignored (Unchanged).
                            items.Add(new ParameterDiffItem
                            {
                                ElementId = liveRow.ElementId,
                                UniqueId = liveRow.UniqueId,
                                Category = liveRow.Category,
                                FamilyAndType = liveRow.FamilyAndType,
                                ParameterName = parameterName,
                                ExpectedType = columnDef.ValueType,
                                IsTypeParameter = columnDef.IsTypeParameter,
                                OldValue = string.Empty,
                                NewValue = string.Empty,
                                ValidationStatus = DiffValidationStatus.Unchanged,
                                ValidationMessage = "Parameter is not applicable to this element (blank).",
                                IsApproved = false
                            });
                        }
                        else
                        {
                            items.Add(new ParameterDiffItem
                            {
                                ElementId = liveRow.ElementId,
                                UniqueId = liveRow.UniqueId,
                                Category = liveRow.Category,
                                FamilyAndType = liveRow.FamilyAndType,
                                ParameterName = parameterName,
                                ExpectedType = columnDef?.ValueType ?? ParameterValueType.Text,
                                IsTypeParameter = columnDef?.IsTypeParameter ?? false,
                                OldValue = null,
                                NewValue = normalizedNew,
                                ValidationStatus = DiffValidationStatus.MissingParameter,
                                ValidationMessage = $"Parameter '{parameterName}' does not exist on element {liveRow.ElementId}.",
                                IsApproved = false
                            });
                        }

                        continue;
                    }

                    // The old value is the display string, falling back to the raw value only when
                    // DisplayValue is null. The raw value is kept separately because equivalence
                    // may match either form.
                    var currentDisplay = NormalizeText(liveCell.DisplayValue ?? liveCell.RawValue);
                    var currentRaw = NormalizeText(liveCell.RawValue);
                    // A read-only flag on either the cell or the column definition is enough to
                    // block the edit.
                    var isReadOnly = liveCell.IsReadOnly || (columnDef?.IsReadOnly ?? false);

                    // Equivalence is tested before the read-only check, so a read-only parameter
                    // whose sheet value matches is reported as Unchanged rather than ReadOnly.
                    if (AreValuesEquivalent(normalizedNew, currentDisplay, currentRaw, liveCell.ValueType))
                    {
                        items.Add(new ParameterDiffItem
                        {
                            ElementId = liveRow.ElementId,
                            UniqueId = liveRow.UniqueId,
                            Category = liveRow.Category,
                            FamilyAndType = liveRow.FamilyAndType,
                            ParameterName = liveCell.ParameterName,
                            ExpectedType = liveCell.ValueType,
                            IsTypeParameter = liveCell.IsTypeParameter,
                            OldValue = currentDisplay,
                            NewValue = normalizedNew,
                            ValidationStatus = DiffValidationStatus.Unchanged,
                            ValidationMessage = "No change.",
                            IsApproved = false
                        });

                        continue;
                    }

                    if (isReadOnly)
                    {
                        items.Add(new ParameterDiffItem
                        {
                            ElementId = liveRow.ElementId,
                            UniqueId = liveRow.UniqueId,
                            Category = liveRow.Category,
                            FamilyAndType = liveRow.FamilyAndType,
                            ParameterName = liveCell.ParameterName,
                            ExpectedType = liveCell.ValueType,
                            IsTypeParameter = liveCell.IsTypeParameter,
                            OldValue = currentDisplay,
                            NewValue = normalizedNew,
                            ValidationStatus = DiffValidationStatus.ReadOnly,
                            ValidationMessage = $"Parameter '{liveCell.ParameterName}' is read-only and cannot be modified.",
                            IsApproved = false
                        });

                        continue;
                    }

                    // Validation uses the live cell's type rather than the column's, while the
                    // unit symbol comes only from the column definition.
                    var (validationStatus, validationMessage) = ValidateNewValue(
                        normalizedNew,
                        liveCell.ValueType,
                        columnDef?.UnitSymbol);

                    // Approval is set only here, and only for an Ok status. Valid edits arrive
                    // pre-approved, while TypeMismatch and UnitParseError items stay unapproved.
                    items.Add(new ParameterDiffItem
                    {
                        ElementId = liveRow.ElementId,
                        UniqueId = liveRow.UniqueId,
                        Category = liveRow.Category,
                        FamilyAndType = liveRow.FamilyAndType,
                        ParameterName = liveCell.ParameterName,
                        ExpectedType = liveCell.ValueType,
                        IsTypeParameter = liveCell.IsTypeParameter,
                        OldValue = currentDisplay,
                        NewValue = normalizedNew,
                        ValidationStatus = validationStatus,
                        ValidationMessage = validationMessage,
                        IsApproved = validationStatus == DiffValidationStatus.Ok
                    });
                }
            }

            // Items keep the order of the imported rows and, within a row, the enumeration order
            // of its Values. A null source path is recorded as empty.
            return new ParameterDiffReport(
                sourceXlsxPath ?? string.Empty,
                liveSnapshot.DocumentTitle,
                evaluationStamp,
                items);
        }

        /// <summary>
        /// Evaluates if a string is a valid logical Yes/No value similar to Revit API interpretation.
        /// </summary>
        public static bool TryParseYesNo(string? input, out bool value)
        {
            // Null or whitespace input becomes empty and falls to the default case. Matching
            // ignores case, so "YES", "On" and "0" are accepted. Anything else, such as "2",
            // returns false with value false.
            var normalized = NormalizeText(input);
            switch (normalized.ToLowerInvariant())
            {
                case "yes":
                case "y":
                case "true":
                case "1":
                case "on":
                    value = true;
                    return true;
                case "no":
                case "n":
                case "false":
                case "0":
                case "off":
                    value = false;
                    return true;
                default:
                    value = false;
                    return false;
            }
        }

        /// <summary>
        /// Verifies formats, unit references, or standard numeric strings for Real Number parameters.
        /// </summary>
        public static (DiffValidationStatus Status, string Message) ValidateRealNumberOrUnit(
            string normalizedValue,
            string? expectedUnitSymbol = null)
        {
            // Checks run from strictest to loosest: plain number, currency prefix, feet-inches,
            // then number with a unit suffix. An empty cell is a TypeMismatch rather than a unit
            // error.
            if (string.IsNullOrEmpty(normalizedValue))
            {
                return (
                    DiffValidationStatus.TypeMismatch,
                    "Expected a numeric or unit-formatted value, but the cell is empty.");
            }

            // 1. Check standard floating-point or integer notation
            if (double.TryParse(normalizedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var numericVal) &&
                !double.IsNaN(numericVal) && !double.IsInfinity(numericVal))
            {
                // NumberStyles.Float accepts signs, decimals, exponents and surrounding
                // whitespace, so "1e3" and " -4.5 " pass. "NaN" parses but is rejected by the
                // checks above and falls through.
                return (DiffValidationStatus.Ok, "Valid numeric change.");
            }

            // 2. Check currency-prefixed formats
            if (CurrencyPrefixRegex.IsMatch(normalizedValue))
            {
                // The pattern takes an optional sign, then $, € or £, then a plain decimal, as in
                // "-$ 1.50". Thousands separators such as "$1,000" don't match and end as a
                // UnitParseError at the bottom.
                return (DiffValidationStatus.Ok, "Valid currency numeric change.");
            }

            // 3. Check for unit symbols or fractional feet-inches format (e.g. 5'-3", 1/4")
            var hasDigits = false;
            var hasUnitDelimiters = false;
            // The scan only records whether any digit and any foot or inch mark appear; it does
            // not check their order.
            foreach (var ch in normalizedValue)
            {
                if (char.IsDigit(ch))
                {
                    hasDigits = true;
                }
                else if (ch == '\'' || ch == '"')
                {
                    hasUnitDelimiters = true;
                }
            }

            // Text with neither digits nor marks, such as "abc" or "NaN", is a TypeMismatch.
            // Everything else that fails the patterns below is a UnitParseError.
            if (!hasDigits && !hasUnitDelimiters)
            {
                return (
                    DiffValidationStatus.TypeMismatch,
                    $"Value '{normalizedValue}' is not a valid number.");
            }

            // Support complex feet-inches fractional formats (5'-3 1/2", 5' 3 1/2", 4 1/2", 1/4")
            if (hasUnitDelimiters)
            {
                // Any ' or " sends the value only to the feet-inches patterns. "5'-3 1/2"" matches
                // the feet pattern with den=2, and "1/4"" fails it but matches the inches-only
                // pattern with onlyDen=4. "5'3", lacking the closing inch mark, matches neither.
                var feetInchesMatch = FeetOptionalInchesRegex.Match(normalizedValue);
                if (!feetInchesMatch.Success)
                {
                    feetInchesMatch = InchesOnlyRegex.Match(normalizedValue);
                }

                if (!feetInchesMatch.Success)
                {
                    return (
                        DiffValidationStatus.UnitParseError,
                        $"Malformed feet-inches unit format: '{normalizedValue}'.");
                }

                // Guard against zero denominators in fractional parts (e.g. "1/0" or "1-1/0")
                if (HasZeroDenominator(feetInchesMatch, "den") || HasZeroDenominator(feetInchesMatch, "onlyDen"))
                {
                    return (
                        DiffValidationStatus.UnitParseError,
                        $"Invalid zero denominator in fractional unit value: '{normalizedValue}'.");
                }

                // Reaching here means a pattern matched with no zero denominator. The value is
                // accepted without computing its length.
                return (DiffValidationStatus.Ok, "Valid feet-inches unit change.");
            }

            // Support numeric + unit symbol suffix (e.g. 12.5 m, 10 ft, 8.2 ft2, 2.5 m3, 500 mm, $150)
            var suffixMatch = NumericWithSuffixRegex.Match(normalizedValue);
            // Example: "12.5 m" fails double parsing, has digits and no marks, and captures "m" as
            // group 1.
            if (suffixMatch.Success)
            {
                // Inner runs of whitespace collapse to one space, so "10 sq   ft" yields "sq ft",
                // which is in KnownUnitSuffixes.
                var unitSuffix = System.Text.RegularExpressions.Regex.Replace(suffixMatch.Groups[1].Value.Trim(), @"\s+", " ");
                // The suffix is accepted if it equals the column's unit symbol, ignoring case and
                // surrounding spaces, or appears in the known set. So "12 xyz" is a UnitParseError
                // unless the column's symbol is "xyz".
                if ((!string.IsNullOrWhiteSpace(expectedUnitSymbol) &&
                     string.Equals(
                        unitSuffix,
                        expectedUnitSymbol.Trim(),
                        StringComparison.OrdinalIgnoreCase)) ||
                    KnownUnitSuffixes.Contains(unitSuffix))
                {
                    return (DiffValidationStatus.Ok, $"Valid unit value ({unitSuffix}).");
                }

                return (
                    DiffValidationStatus.UnitParseError,
                    $"Unrecognized unit suffix '{unitSuffix}' in value '{normalizedValue}'.");
            }

            // Reached by values with digits that fit none of the patterns, such as "$1,000" or "1
            // 2 3".
            return (
                DiffValidationStatus.UnitParseError,
                $"Invalid numeric or unit format: '{normalizedValue}'.");
        }

        private static (DiffValidationStatus Status, string Message) ValidateNewValue(
            string normalizedNew,
            ParameterValueType expectedType,
            string? unitSymbol)
        {
            // Text, and any type not listed in this switch, is accepted as-is.
            switch (expectedType)
            {
                case ParameterValueType.Text:
                    return (DiffValidationStatus.Ok, "Valid text change.");

                case ParameterValueType.WholeNumber:
                    // The value must fit Int32, so "3000000000" is a TypeMismatch here, although
                    // the ElementId case below accepts it. "1.0" also fails, because
                    // NumberStyles.Integer allows no decimal point.
                    if (int.TryParse(normalizedNew, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    {
                        return (DiffValidationStatus.Ok, "Valid whole number change.");
                    }

                    return (
                        DiffValidationStatus.TypeMismatch,
                        $"Expected a whole number (integer), got '{normalizedNew}'.");

                case ParameterValueType.ElementId:
                    if (long.TryParse(normalizedNew, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    {
                        return (DiffValidationStatus.Ok, "Valid ElementId change.");
                    }

                    return (
                        DiffValidationStatus.TypeMismatch,
                        $"Expected a numeric 64-bit ElementId, got '{normalizedNew}'.");

                case ParameterValueType.YesNo:
                    if (TryParseYesNo(normalizedNew, out _))
                    {
                        return (DiffValidationStatus.Ok, "Valid Yes/No change.");
                    }

                    return (
                        DiffValidationStatus.TypeMismatch,
                        $"Expected Yes/No (or True/False, 1/0), got '{normalizedNew}'.");

                case ParameterValueType.RealNumber:
                    // The column's unit symbol is passed through so that suffixes outside the
                    // known set can still be accepted.
                    return ValidateRealNumberOrUnit(normalizedNew, unitSymbol);

                default:
                    return (DiffValidationStatus.Ok, "Valid change.");
            }
        }

        private static bool AreValuesEquivalent(
            string normalizedNew,
            string currentDisplay,
            string currentRaw,
            ParameterValueType valueType)
        {
            // An exact ordinal match against the display value, or against a non-empty raw value,
            // settles most cases. The raw comparison is skipped when the raw value is empty.
            if (string.Equals(normalizedNew, currentDisplay, StringComparison.Ordinal)) return true;
            if (!string.IsNullOrEmpty(currentRaw) && string.Equals(normalizedNew, currentRaw, StringComparison.Ordinal)) return true;

            // Otherwise a type-aware comparison runs. Text and unlisted types reach the default
            // case and count as changed.
            switch (valueType)
            {
                case ParameterValueType.YesNo:
                    // The incoming value must parse, and the live value is read from the display
                    // first, then from the raw value. So "Yes" equals a raw "1".
                    if (TryParseYesNo(normalizedNew, out var incBool) &&
                        (TryParseYesNo(currentDisplay, out var curBool) || TryParseYesNo(currentRaw, out curBool)))
                    {
                        return incBool == curBool;
                    }

                    return false;

                case ParameterValueType.WholeNumber:
                    // Parsing normalises leading zeros and signs, so "007" equals "7". An
                    // unparsable value on either side counts as a change.
                    if (int.TryParse(normalizedNew, NumberStyles.Integer, CultureInfo.InvariantCulture, out var incInt))
                    {
                        if (int.TryParse(currentDisplay, NumberStyles.Integer, CultureInfo.InvariantCulture, out var curInt) ||
                            int.TryParse(currentRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out curInt))
                        {
                            return incInt == curInt;
                        }
                    }

                    return false;

                case ParameterValueType.ElementId:
                    if (long.TryParse(normalizedNew, NumberStyles.Integer, CultureInfo.InvariantCulture, out var incLong))
                    {
                        if (long.TryParse(currentDisplay, NumberStyles.Integer, CultureInfo.InvariantCulture, out var curLong) ||
                            long.TryParse(currentRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out curLong))
                        {
                            return incLong == curLong;
                        }
                    }

                    return false;

                case ParameterValueType.RealNumber:
                    // The display and raw values are each compared within NumericTolerance, so
                    // "2.50" equals a display of "2.5". A display with a unit, such as "2.5 m",
                    // doesn't parse, so only the raw value can match. Unit-formatted incoming
                    // values never parse here and match only by exact text.
                    if (double.TryParse(normalizedNew, NumberStyles.Float, CultureInfo.InvariantCulture, out var incDouble))
                    {
                        if (double.TryParse(currentDisplay, NumberStyles.Float, CultureInfo.InvariantCulture, out var curDouble) &&
                            Math.Abs(incDouble - curDouble) <= NumericTolerance)
                        {
                            return true;
                        }

                        if (double.TryParse(currentRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var curRawDouble) &&
                            Math.Abs(incDouble - curRawDouble) <= NumericTolerance)
                        {
                            return true;
                        }
                    }

                    return false;

                default:
                    return false;
            }
        }

        private static ElementParameterRow? ResolveLiveRow(
            ExcelImportedRow importedRow,
            Dictionary<string, ElementParameterRow> rowsByUniqueId,
            Dictionary<long, ElementParameterRow> rowsByElementId)
        {
            // The unique id takes priority. If it is blank or not in the snapshot, the row can
            // still match by a positive element id.
            if (!string.IsNullOrWhiteSpace(importedRow.UniqueId) &&
                rowsByUniqueId.TryGetValue(importedRow.UniqueId.Trim(), out var byUid))
            {
                return byUid;
            }

            if (importedRow.ElementId > 0 &&
                rowsByElementId.TryGetValue(importedRow.ElementId, out var byId))
            {
                return byId;
            }

            return null;
        }

        private static Dictionary<string, ParameterCellSnapshot> BuildCaseInsensitiveParameterLookup(
            IReadOnlyDictionary<string, ParameterCellSnapshot> source)
        {
            // Rebuilt with an ignore-case comparer so sheet headers find parameter names
            // regardless of case. Names differing only by case collapse to the last one
            // enumerated.
            var lookup = new Dictionary<string, ParameterCellSnapshot>(source.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in source)
            {
                lookup[kvp.Key] = kvp.Value;
            }

            return lookup;
        }

        private static bool HasZeroDenominator(Match match, string groupName)
        {
            // A group that took no part in the match gives false. "00" parses to zero and is
            // caught, while digit runs too long for a long fail to parse and are not flagged.
            var group = match.Groups[groupName];
            return group.Success && long.TryParse(group.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) && d == 0;
        }

        private static string NormalizeText(string? value)
        {
            // Null, empty and whitespace-only input all become empty, so blank cells compare as
            // the same value.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Matching ignores case, so "MM" and "Mm" both match "mm". Entries with inner spaces match
        /// after ValidateRealNumberOrUnit collapses whitespace in the suffix.
        /// </summary>
        private static readonly HashSet<string> KnownUnitSuffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Length
            "mm", "cm", "dm", "m", "km", "in", "ft", "yd",
            // Area
            "mm2", "mm²", "mm^2", "cm2", "cm²", "cm^2", "m2", "m²", "m^2", "in2", "in²", "in^2", "ft2", "ft²", "ft^2", "sf", "sqft", "sq ft", "sq m", "sqm", "ha", "ac",
            // Volume
            "mm3", "mm³", "mm^3", "cm3", "cm³", "cm^3", "m3", "m³", "m^3", "in3", "in³", "in^3", "ft3", "ft³", "ft^3", "cf", "cuft", "cu ft", "cu m", "cum", "l", "gal",
            // Angle / rotation
            "deg", "°", "rad", "%",
            // Mass / weight
            "g", "kg", "t", "lb", "lbs", "kip",
            // Force
            "n", "kn", "mn",
            // Pressure / stress
            "pa", "kpa", "mpa", "gpa", "psi", "ksi", "psf", "ksf",
            // Temperature
            "c", "°c", "f", "°f", "k",
            // Power / Energy
            "w", "kw", "mw", "btu/h", "btu/hr", "ton", "tons",
            // Electrical
            "v", "kv", "a", "ma", "va", "kva", "hz", "ohm", "ω",
            // Illuminance / luminous intensity
            "lm", "lx", "lux", "fc", "cd",
            // Airflow / Fluid flow
            "cfm", "l/s", "l/min", "m3/h", "m³/h", "gpm", "fps", "m/s", "fpm",
            // Time
            "ms", "s", "sec", "min", "h", "hr", "hrs",
            // Costs / financial
            "usd", "eur", "gbp", "ils", "$"
        };

        /// <summary>
        /// Group 1 captures the suffix. It must start with a letter or one of °, %, ², ³, ω, Ω, $.
        /// It may contain letters, digits, /, ^, - and spaces, and must end with a letter, digit,
        /// °, %, ² or ³. "8.2 ft2" gives "ft2" and "5 m/s" gives "m/s", while "5 m/" fails.
        /// </summary>
        private static readonly Regex NumericWithSuffixRegex = new Regex(
            "^\\s*[+-]?(?:\\d+(?:\\.\\d+)?|\\.\\d+)\\s*([a-zA-Z°%²³ωΩ$](?:[a-zA-Z0-9°%²³/\\^\\-\\s]*[a-zA-Z0-9°%²³])?)\\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches feet and an apostrophe, optionally followed by inches closed with a double
        /// quote. The inches are a whole or decimal number with an optional space-separated
        /// fraction (den), or a bare fraction (onlyDen). A hyphen or spaces may separate feet from
        /// inches, as in "5'", "5'-3"" and "5' 3 1/2"".
        /// </summary>
        private static readonly Regex FeetOptionalInchesRegex = new Regex(
            @"^\s*[+-]?\s*\d+(?:\.\d+)?\s*'(?:\s*-?\s*(?:\d+(?:\.\d+)?(?:\s+\d+\s*/\s*(?<den>\d+))?|\d+\s*/\s*(?<onlyDen>\d+))\s*"")?\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts the same inches forms without feet and requires the closing double quote, as in
        /// "4 1/2"" or "1/4"".
        /// </summary>
        private static readonly Regex InchesOnlyRegex = new Regex(
            @"^\s*[+-]?\s*(?:\d+(?:\.\d+)?(?:\s+\d+\s*/\s*(?<den>\d+))?|\d+\s*/\s*(?<onlyDen>\d+))\s*""\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The sign comes before the currency symbol, so "-$5" matches but "$-5" does not.
        /// </summary>
        private static readonly Regex CurrencyPrefixRegex = new Regex(
            @"^\s*[+-]?[$€£]\s*(?:\d+(?:\.\d+)?|\.\d+)\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
