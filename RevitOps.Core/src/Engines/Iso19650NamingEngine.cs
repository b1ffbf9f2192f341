/*
 * Builds deliverable file names from ISO 19650 naming templates. A template holds literal text and
 * tokens written {Name}, {Name|Fallback} or {Name:upper} / {Name:lower}; a token with no value takes
 * its fallback, or nothing. Sheet tokens come from SheetMetadata (ProjectNumber, ProjectName,
 * Originator, SheetNumber, SheetName, Revision, RevisionDate, DrawnBy, PaperSize, Date, DateIso and
 * each custom sheet token). Results are made safe for file names, runs of separators left by empty
 * tokens are collapsed, and names are cut to the length limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RevitOps.Core.Models.Deliverables;

namespace RevitOps.Core.Engines
{
    public static class Iso19650NamingEngine
    {
        private static readonly Regex TokenPattern = new Regex(@"\{([^{}]*)\}", RegexOptions.Compiled);

        private static readonly char[] InvalidFileNameChars =
            Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).Distinct().ToArray();

        private static readonly string[] KnownTokens =
        {
            "ProjectNumber", "ProjectName", "Originator", "SheetNumber", "SheetName", "Revision",
            "RevisionDate", "DrawnBy", "PaperSize", "Date", "DateIso"
        };

        public static string FormatFileName(string template, IReadOnlyDictionary<string, string> tokens, int maxBaseNameLength = 180)
        {
            var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in tokens) lookup[pair.Key] = pair.Value;

            string formatted = TokenPattern.Replace(template ?? string.Empty, match =>
            {
                ParseToken(match.Groups[1].Value, out string name, out string? fallback, out string? modifier);
                lookup.TryGetValue(name, out string? value);
                if (string.IsNullOrWhiteSpace(value)) value = fallback ?? string.Empty;
                return modifier?.ToLowerInvariant() switch
                {
                    "upper" => value!.ToUpperInvariant(),
                    "lower" => value!.ToLowerInvariant(),
                    _ => value!
                };
            });

            formatted = Regex.Replace(formatted, @"([-_. ])[-_. ]*(?=[-_.])|([-_])\2+", m => m.Value.Substring(m.Value.Length - 1));
            formatted = formatted.Trim('-', '_', ' ', '.');
            return SanitizeFileName(formatted, maxBaseNameLength);
        }

        public static string FormatFileName(string template, SheetMetadata sheet, int maxBaseNameLength = 180, DateTimeOffset? currentDateUtc = null)
        {
            return FormatFileName(template, BuildSheetTokens(sheet, currentDateUtc ?? DateTimeOffset.UtcNow), maxBaseNameLength);
        }

        /// <summary>
        /// Adds "_2", "_3" and so on to a name already in usedNames, and records the name it returns.
        /// </summary>
        public static string FormatUniqueFileName(
            string template,
            SheetMetadata sheet,
            ISet<string> usedNames,
            int maxBaseNameLength = 180,
            DateTimeOffset? previewDate = null)
        {
            string baseName = FormatFileName(template, sheet, maxBaseNameLength, previewDate);
            string candidate = baseName;
            for (int n = 2; usedNames.Contains(candidate); n++)
            {
                string suffix = "_" + n.ToString(CultureInfo.InvariantCulture);
                candidate = (baseName.Length + suffix.Length > maxBaseNameLength
                    ? baseName.Substring(0, Math.Max(1, maxBaseNameLength - suffix.Length))
                    : baseName) + suffix;
            }
            usedNames.Add(candidate);
            return candidate;
        }

        public static IReadOnlyDictionary<long, string> FormatBatch(
            string template,
            IEnumerable<SheetMetadata> sheets,
            int maxBaseNameLength = 180,
            DateTimeOffset? currentDateUtc = null)
        {
            var date = currentDateUtc ?? DateTimeOffset.UtcNow;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var map = new Dictionary<long, string>();
            foreach (var sheet in sheets)
            {
                map[sheet.SheetId] = FormatUniqueFileName(template, sheet, used, maxBaseNameLength, date);
            }
            return map;
        }

        /// <summary>
        /// Replaces characters that file names may not hold with "_", trims, and cuts to maxLength;
        /// an empty result becomes "Unnamed".
        /// </summary>
        public static string SanitizeFileName(string name, int maxLength = 180)
        {
            var sb = new StringBuilder();
            foreach (char c in (name ?? string.Empty).Trim())
            {
                sb.Append(Array.IndexOf(InvalidFileNameChars, c) >= 0 || char.IsControl(c) ? '_' : c);
            }
            string result = sb.ToString().Trim().TrimEnd('.');
            if (result.Length > maxLength) result = result.Substring(0, maxLength).TrimEnd(' ', '.');
            return result.Length == 0 ? "Unnamed" : result;
        }

        public static TemplateValidationResult ValidateTemplate(string template, IEnumerable<string>? customTokens = null)
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            var referenced = new List<string>();
            var known = new HashSet<string>(KnownTokens.Concat(customTokens ?? Enumerable.Empty<string>()), StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(template))
            {
                errors.Add("Naming template is empty.");
                return new TemplateValidationResult(false, errors, warnings, referenced);
            }

            int depth = 0;
            foreach (char c in template)
            {
                if (c == '{' && ++depth > 1) break;
                if (c == '}' && --depth < 0) break;
            }
            if (depth != 0)
            {
                errors.Add("Naming template has unbalanced braces.");
            }

            foreach (Match match in TokenPattern.Matches(template))
            {
                ParseToken(match.Groups[1].Value, out string name, out string? fallback, out string? modifier);
                if (name.Length == 0)
                {
                    errors.Add("Naming template has an empty token '{}'.");
                    continue;
                }
                if (modifier != null && !modifier.Equals("upper", StringComparison.OrdinalIgnoreCase) && !modifier.Equals("lower", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"Token '{name}' has unknown modifier '{modifier}'.");
                }
                if (!known.Contains(name))
                {
                    warnings.Add(fallback == null
                        ? $"Unknown token '{name}' will be left empty."
                        : $"Unknown token '{name}' will use its fallback '{fallback}'.");
                }
                if (!referenced.Contains(name, StringComparer.OrdinalIgnoreCase)) referenced.Add(name);
            }

            string literal = TokenPattern.Replace(template, string.Empty);
            if (literal.IndexOfAny(InvalidFileNameChars) >= 0)
            {
                warnings.Add("Naming template holds characters that are not allowed in file names; they will be replaced by '_'.");
            }
            if (errors.Count == 0 && !referenced.Contains("SheetNumber", StringComparer.OrdinalIgnoreCase))
            {
                warnings.Add("Template has no {SheetNumber} token; sheets may get the same name and be numbered _2, _3.");
            }

            return new TemplateValidationResult(errors.Count == 0, errors, warnings, referenced);
        }

        private static Dictionary<string, string> BuildSheetTokens(SheetMetadata sheet, DateTimeOffset date)
        {
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (sheet.CustomTokens != null)
            {
                foreach (var pair in sheet.CustomTokens) tokens[pair.Key] = pair.Value;
            }
            tokens["ProjectNumber"] = sheet.ProjectNumber;
            tokens["ProjectName"] = sheet.ProjectName;
            tokens["Originator"] = sheet.Originator;
            tokens["SheetNumber"] = sheet.SheetNumber;
            tokens["SheetName"] = sheet.SheetName;
            tokens["Revision"] = sheet.Revision;
            tokens["RevisionDate"] = sheet.RevisionDate;
            tokens["DrawnBy"] = sheet.DrawnBy;
            tokens["PaperSize"] = sheet.DetectedPaperSize;
            tokens["Date"] = date.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            tokens["DateIso"] = date.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return tokens;
        }

        private static void ParseToken(string body, out string name, out string? fallback, out string? modifier)
        {
            fallback = null;
            modifier = null;
            int bar = body.IndexOf('|');
            if (bar >= 0)
            {
                fallback = body.Substring(bar + 1);
                body = body.Substring(0, bar);
            }
            int colon = body.IndexOf(':');
            if (colon >= 0)
            {
                modifier = body.Substring(colon + 1).Trim();
                body = body.Substring(0, colon);
            }
            name = body.Trim();
        }
    }
}
