/*
 * Turns one triaged warning into a read-only grid row. The constructor merges the failing and
 * additional element ids once and builds their summary text. The other properties read through to
 * the wrapped warning on each access, and substitute placeholder text when the rule name or action
 * is blank. The id list is a snapshot taken by ToList, so it does not follow later changes to the
 * source's id collections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitOps.Core.Models.ModelHealth;

namespace RevitOps.Revit.UI.ViewModels
{
    /// <summary>
    /// DataGrid-ready row for warning-engine output.
    ///
    /// <para><b>Why this wrapper exists alongside <see cref="TriagedWarning"/>:</b>
    /// <see cref="TriagedWarning"/> is a domain model returned from the engine layer. WPF DataGrids
    /// need shapes the core model doesn't produce:</para>
    /// <list type="number">
    /// <item>A pre-formatted element-id summary string ("123456, 789012 (+2)") that fits in a column.</item>
    /// <item>A combined, de-duplicated list of all element ids and its count.</item>
    /// <item>Fallback display text for an empty matched rule name or recommended action.</item>
    /// </list>
    /// </summary>
    public sealed class WarningRowItem
    {
        public WarningRowItem(TriagedWarning source)
        {
            // The source must be non-null, because its id collections are read right after this
            // assignment. Either id collection may be null and then counts as empty.
            Source = source;

            // Pre-compute the id list and display string on construction so DataGrid column bindings
            // are O(1) per cell. WPF re-evaluates bindings frequently during scroll/resize,
            // and any LINQ/format work in those paths shows up as visible jank.
            // All element ids for this warning = primary + extras.
            AllElementIds = (source.FailingElementIds ?? Array.Empty<long>())
                .Concat(source.AdditionalElementIds ?? Array.Empty<long>())
                .Distinct()
                .ToList();
            // Distinct keeps first occurrences in order, so failing ids lead and an id present in
            // both lists appears once. For example, 10 distinct ids show the first eight followed
            // by " (+2)". Exactly eight show no suffix.
            ElementIdsDisplay = AllElementIds.Count == 0
                ? "-"
                : string.Join(", ", AllElementIds.Take(8).Select(id => id.ToString(CultureInfo.InvariantCulture)))
                  + (AllElementIds.Count > 8 ? $" (+{AllElementIds.Count - 8})" : string.Empty);
        }

        public TriagedWarning Source { get; }

        public WarningSeverity Severity => Source.Severity;
        /// <summary>
        /// Enum ToString yields the member name.
        /// </summary>
        public string SeverityLabel => Source.Severity.ToString();
        public string Description => Source.Description;
        public string WarningGuid => Source.WarningGuid;

        /// <summary>
        /// A whitespace-only name counts as blank here, just like null or empty.
        /// </summary>
        public string MatchedRuleName =>
            string.IsNullOrWhiteSpace(Source.MatchedRuleName) ? "Default Fallback" : Source.MatchedRuleName;

        public string RecommendedAction =>
            string.IsNullOrWhiteSpace(Source.RecommendedAction) ? "-" : Source.RecommendedAction;

        /// <summary>All element ids for this warning
        /// (primary failing elements + any additional ids from the warning), de-duplicated.</summary>
        public IReadOnlyList<long> AllElementIds { get; }

        /// <summary>Number of distinct element ids for this warning.</summary>
        public int ElementCount => AllElementIds.Count;

        /// <summary>Pre-formatted, comma-separated id list for binding; truncated at 8 entries
        /// with a "(+N)" suffix when there are more.</summary>
        public string ElementIdsDisplay { get; }
    }
}
