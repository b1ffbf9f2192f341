/*
 * Sorts raw host warnings into Benign, Moderate or Critical by matching each one against an
 * ordered rule list, then copies the matched rule's name, severity and advice into a
 * TriagedWarning. Classify runs ClassifySingle over the list in order. ClassifySingle tries a GUID
 * match across all rules first, then a description substring match, and falls back to the
 * ruleset's default severity. The engine's only state is a ruleset fixed at construction, which is
 * used whenever a call passes none. CreateDefaultRuleset supplies the built-in rule list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitOps.Core.Models.ModelHealth;

namespace RevitOps.Core.Engines
{
    /// <summary>
    /// Pure deterministic classification engine for Revit warnings.
    /// </summary>
    public sealed class WarningClassifierEngine
    {
        /// <summary>
        /// Id given to the ruleset that CreateDefaultRuleset returns.
        /// </summary>
        public const string DefaultRulesetId = "default-warning-rules";
        /// <summary>
        /// Fallback ruleset for calls that pass none; the constructor ensures it is never null.
        /// </summary>
        private readonly WarningRuleset _defaultRuleset;

        /// <summary>
        /// Passing null, or nothing, uses a freshly built copy of the built-in rules.
        /// </summary>
        public WarningClassifierEngine(WarningRuleset defaultRuleset = null)
        {
            _defaultRuleset = defaultRuleset ?? CreateDefaultRuleset();
        }

        /// <summary>
        /// Classifies a list of raw Revit warnings against the provided custom ruleset.
        /// </summary>
        public IReadOnlyList<TriagedWarning> Classify(IReadOnlyList<RawRevitWarning> warnings, WarningRuleset ruleset = null)
        {
            if (warnings == null) throw new ArgumentNullException(nameof(warnings));
            // An empty list returns the shared empty array without consulting any ruleset.
            if (warnings.Count == 0) return Array.Empty<TriagedWarning>();

            // The ruleset is resolved once here and passed on explicitly, so every warning in one
            // call is judged by the same rules.
            var effectiveRuleset = ruleset ?? _defaultRuleset;
            var result = new List<TriagedWarning>(warnings.Count);

            // The output keeps the input's order and length, one TriagedWarning per input. A null
            // entry makes ClassifySingle throw, so the whole call fails and no partial list is
            // returned.
            foreach (var raw in warnings)
            {
                result.Add(ClassifySingle(raw, effectiveRuleset));
            }

            return result;
        }

        /// <summary>
        /// Classifies a single raw warning against the ruleset.
        /// </summary>
        public TriagedWarning ClassifySingle(RawRevitWarning warning, WarningRuleset ruleset = null)
        {
            if (warning == null) throw new ArgumentNullException(nameof(warning));
            var effectiveRuleset = ruleset ?? _defaultRuleset;

            // A null ruleset means the constructor's fallback. A ruleset whose Rules is null acts
            // as empty, so every warning gets the default severity with no rule name or advice.
            var rules = effectiveRuleset.Rules ?? Array.Empty<WarningRule>();
            // Normalizing both sides lets differently written GUIDs compare equal. For example, '
            // {ABC} ' becomes 'ABC', which then matches a rule GUID of 'abc' because the
            // comparison below ignores case.
            var guid = NormalizeGuid(warning.WarningGuid);
            var description = warning.Description ?? string.Empty;

            // Priority 1: Exact GUID match.
            if (!string.IsNullOrEmpty(guid))
            {
                // The whole list is scanned for a GUID hit before any description test. A GUID
                // match therefore wins even over a rule earlier in the list that would match by
                // text. Rules without a GUID are skipped here, and a warning with no GUID skips
                // this pass entirely.
                for (int i = 0; i < rules.Count; i++)
                {
                    var rule = rules[i];
                    var ruleGuid = NormalizeGuid(rule.WarningGuid);
                    if (!string.IsNullOrEmpty(ruleGuid) && string.Equals(guid, ruleGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        return BuildTriagedWarning(warning, rule);
                    }
                }
            }

            // Priority 2: Normalized description contains match.
            if (description.Length > 0)
            {
                // Second pass: the first rule, in list order, whose trimmed needle occurs in the
                // description wins, so rule order decides overlaps. Rules with a blank
                // DescriptionContains never match here, and an empty description skips the pass.
                for (int i = 0; i < rules.Count; i++)
                {
                    var rule = rules[i];
                    if (!string.IsNullOrWhiteSpace(rule.DescriptionContains))
                    {
                        // Trimming lets a padded needle such as ' tag is outside ' still match
                        // when the phrase starts or ends the description; the blank check above
                        // guarantees the trimmed needle is not empty.
                        var needle = rule.DescriptionContains.Trim();
                        if (ContainsIgnoreCase(description, needle))
                        {
                            return BuildTriagedWarning(warning, rule);
                        }
                    }
                }
            }

            // Default unmatched warning.
            return new TriagedWarning(
                WarningGuid: warning.WarningGuid ?? string.Empty,
                Description: description,
                Severity: effectiveRuleset.DefaultSeverity,
                MatchedRuleName: null,
                RecommendedAction: null,
                FailingElementIds: warning.FailingElementIds ?? Array.Empty<long>(),
                AdditionalElementIds: warning.AdditionalElementIds ?? Array.Empty<long>());
        }

        private static bool ContainsIgnoreCase(string source, string value)
        {
            // Uses an ordinal, case-insensitive search with no culture rules, so 'Tag Is Outside'
            // finds 'tag is outside'. An empty needle would match any text at index 0, which is
            // why callers pass only non-empty needles.
            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Built-in default ruleset containing standard AEC Revit warning mappings.
        /// </summary>
        public static WarningRuleset CreateDefaultRuleset()
        {
            // Order matters for the description pass because the first hit wins. 'floor overlap'
            // sits after 'highlighted floors overlap' and 'wall and floor overlap'. So a
            // description containing 'wall and floor overlap' takes the earlier Wall and Floor
            // Overlap rule, not the later one. Only two rules carry a GUID; the rest match by text
            // alone. The two Mark rules differ only in quote character, so either quoting style
            // matches. A new list is built on each call.
            var rules = new List<WarningRule>
            {
                // --- CRITICAL ---
                new WarningRule(
                    RuleName: "Duplicate Identical Instances",
                    WarningGuid: "6e1efefe-c8e0-483d-8482-150b9f1b21a5",
                    DescriptionContains: "identical instances in the same place",
                    Severity: WarningSeverity.Critical,
                    RecommendedAction: "Isolate elements in 3D QA view and delete duplicate instances to prevent double-counting in schedules."),

                new WarningRule(
                    RuleName: "Room Separation Lines Overlap",
                    DescriptionContains: "room separation lines overlap",
                    Severity: WarningSeverity.Critical,
                    RecommendedAction: "Trim or delete overlapping room separation lines to stabilize room boundary calculations."),

                new WarningRule(
                    RuleName: "Unenclosed Room",
                    DescriptionContains: "not in a properly enclosed region",
                    Severity: WarningSeverity.Critical,
                    RecommendedAction: "Close bounding walls or add room separation lines so room area and volume compute accurately."),

                new WarningRule(
                    RuleName: "Multiple Rooms in Same Enclosed Region",
                    DescriptionContains: "multiple rooms are in the same enclosed region",
                    Severity: WarningSeverity.Critical,
                    RecommendedAction: "Remove redundant room elements or add room separation lines between distinct spaces."),

                new WarningRule(
                    RuleName: "Highlighted Floors Overlap",
                    DescriptionContains: "highlighted floors overlap",
                    Severity: WarningSeverity.Critical,
                    RecommendedAction: "Edit floor sketch boundaries or join geometry to eliminate overlapping floor slabs."),

                new WarningRule(
                    RuleName: "Wall and Floor Overlap",
                    DescriptionContains: "wall and floor overlap",
                    Severity: WarningSeverity.Critical,
                    RecommendedAction: "Adjust wall base/top offsets or join geometry cleanly with the intersecting slab."),

                new WarningRule(
                    RuleName: "Highlighted Walls and Floors Overlap",
                    DescriptionContains: "floor overlap",
                    Severity: WarningSeverity.Critical,
                    RecommendedAction: "Resolve conflicting wall/floor boundaries to prevent geometry regeneration slowdowns."),

                new WarningRule(
                    RuleName: "Analytical Model Disconnect",
                    DescriptionContains: "analytical",
                    Severity: WarningSeverity.Critical,
                    RecommendedAction: "Inspect structural analytical nodes and reconnect disconnected analytical members."),

                new WarningRule(
                    RuleName: "Circular Chain of References",
                    DescriptionContains: "circular chain of references",
                    Severity: WarningSeverity.Critical,
                    RecommendedAction: "Break cyclic constraints or host dependencies immediately to prevent model corruption."),

                // --- MODERATE ---
                new WarningRule(
                    RuleName: "Element Slightly Off Axis",
                    DescriptionContains: "slightly off axis",
                    Severity: WarningSeverity.Moderate,
                    RecommendedAction: "Align element to orthogonal grids/reference planes to avoid dimensioning and join errors."),

                new WarningRule(
                    RuleName: "Highlighted Walls Overlap",
                    WarningGuid: "b4176cef-6086-45a8-a066-c3fd424c9412",
                    DescriptionContains: "highlighted walls overlap",
                    Severity: WarningSeverity.Moderate,
                    RecommendedAction: "Use Cut Geometry, embed wall cleanly, or shorten overlapping wall segments."),

                new WarningRule(
                    RuleName: "Highlighted Lines Overlap",
                    DescriptionContains: "highlighted lines overlap",
                    Severity: WarningSeverity.Moderate,
                    RecommendedAction: "Consolidate or remove coincident sketch/model lines."),

                new WarningRule(
                    RuleName: "Area Separation Lines Overlap",
                    DescriptionContains: "area separation lines overlap",
                    Severity: WarningSeverity.Moderate,
                    RecommendedAction: "Remove overlapping area boundary lines to ensure consistent area plans."),

                // --- BENIGN ---
                new WarningRule(
                    RuleName: "Duplicate Mark Value",
                    DescriptionContains: "duplicate \"mark\" values",
                    Severity: WarningSeverity.Benign,
                    RecommendedAction: "Renumber Mark parameter via RevitOps Excel Sync if unique asset IDs are required."),

                new WarningRule(
                    RuleName: "Duplicate Mark Value (Single Quote)",
                    DescriptionContains: "duplicate 'mark' values",
                    Severity: WarningSeverity.Benign,
                    RecommendedAction: "Renumber Mark parameter via RevitOps Excel Sync if unique asset IDs are required."),

                new WarningRule(
                    RuleName: "Duplicate Type Mark Value",
                    DescriptionContains: "duplicate \"type mark\" values",
                    Severity: WarningSeverity.Benign,
                    RecommendedAction: "Review Type Mark schedule when preparing construction documentation."),

                new WarningRule(
                    RuleName: "Tag Outside Host",
                    DescriptionContains: "tag is outside",
                    Severity: WarningSeverity.Benign,
                    RecommendedAction: "Move tag back inside its host room/space or enable a leader line."),

                new WarningRule(
                    RuleName: "Element Outside Host",
                    DescriptionContains: "outside of its host",
                    Severity: WarningSeverity.Benign,
                    RecommendedAction: "Adjust annotation or hosted tag placement relative to its host element.")
            };

            // Under this ruleset, warnings that match no rule come out Moderate.
            return new WarningRuleset(
                RulesetId: DefaultRulesetId,
                Name: "AEC Standard Warning Triage Ruleset",
                DefaultSeverity: WarningSeverity.Moderate,
                Rules: rules);
        }

        /// <summary>
        /// Copies the warning's text and ids, replacing null fields with an empty string or empty
        /// array, and takes severity, rule name and advice from the rule. The unmatched path builds
        /// the same shape, but with the ruleset's default severity and nulls for rule name and
        /// advice.
        /// </summary>
        private static TriagedWarning BuildTriagedWarning(RawRevitWarning warning, WarningRule rule)
        {
            return new TriagedWarning(
                WarningGuid: warning.WarningGuid ?? string.Empty,
                Description: warning.Description ?? string.Empty,
                Severity: rule.Severity,
                MatchedRuleName: rule.RuleName,
                RecommendedAction: rule.RecommendedAction,
                FailingElementIds: warning.FailingElementIds ?? Array.Empty<long>(),
                AdditionalElementIds: warning.AdditionalElementIds ?? Array.Empty<long>());
        }

        /// <summary>
        /// Returns an empty string for null or blank input, which callers treat as no GUID.
        /// Otherwise it trims whitespace, then any braces at either end: '  {a1b2}  ' gives 'a1b2'.
        /// Whitespace inside the braces is kept, so '{ a1b2 }' gives ' a1b2 '.
        /// </summary>
        private static string NormalizeGuid(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return value.Trim().Trim('{', '}');
        }
    }
}
