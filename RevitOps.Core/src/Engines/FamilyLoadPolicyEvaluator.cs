/*
 * Decides whether a component file may be loaded under the office policy. Evaluate first returns a
 * compliant Allow result without any checks when the policy is disabled or its action is Allow.
 * Otherwise it normalizes the name and matches it against the policy's pattern, or the built-in
 * default. It then compares the file size with the policy limit, collecting violations in that
 * order. Any violation makes the result non-compliant and carries the policy's configured action.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RevitOps.Core.Models.ModelHealth;

namespace RevitOps.Core.Engines
{
    /// <summary>
    /// Results evaluating a proposed family load against firm policy rules.
    /// </summary>
    /// <param name="IsCompliant">True if the family load is 100% compliant with firm policies.</param>
    /// <param name="EffectiveAction">The firm guardrail action to execute (e.g. Allow, Warn, Block).</param>
    /// <param name="Violations">List of human-readable validation errors.</param>
    public sealed record FamilyLoadEvaluationResult(
        bool IsCompliant,
        GuardrailAction EffectiveAction,
        IReadOnlyList<string> Violations);

    /// <summary>
    /// Core engine to evaluate proposed family loads against the firm-wide <see cref="GuardrailPolicy"/>,
    /// checking family naming conventions and file size limits.
    /// </summary>
    public static class FamilyLoadPolicyEvaluator
    {
        /// <summary>
        /// The first character must be a letter or digit, followed by 1 to 80 letters, digits,
        /// underscores, hyphens, whitespace or dots, so the name is 2 to 81 characters long; "A"
        /// alone fails.
        /// </summary>
        public const string DefaultAllowedNameRegex = @"^[A-Za-z0-9][A-Za-z0-9_\-\s\.]{1,80}$";

        /// <summary>
        /// Bounds each match so a costly policy pattern cannot stall the evaluation; running past
        /// the limit records a violation rather than passing.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Evaluates a family candidate against the provided <see cref="GuardrailPolicy"/>.
        /// </summary>
        /// <param name="familyName">The candidate family name.</param>
        /// <param name="fileSizeBytes">The candidate .rfa file size in bytes (if available).</param>
        /// <param name="policy">The active firm-wide guardrail policy.</param>
        /// <returns>A <see cref="FamilyLoadEvaluationResult"/> detailing compliance and violations.</returns>
        public static FamilyLoadEvaluationResult Evaluate(
            string familyName,
            long? fileSizeBytes,
            GuardrailPolicy policy)
        {
            if (policy == null)
                throw new ArgumentNullException(nameof(policy));

            if (!policy.Enabled || policy.OnNonStandardFamilyLoad == GuardrailAction.Allow)
                return new FamilyLoadEvaluationResult(true, GuardrailAction.Allow, Array.Empty<string>());

            List<string> violations = new List<string>();
            // A null name becomes empty, and trimming comes before the extension strip so trailing
            // spaces cannot hide ".rfa".
            string name = (familyName ?? string.Empty).Trim();

            // Strip .rfa extension if present for evaluation
            if (name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                // Removes exactly the four extension characters, e.g. "Door_Single.rfa" becomes
                // "Door_Single".
                name = name.Substring(0, name.Length - 4);
            }

            // 1. Firm Naming Regex Check
            string regexStr = string.IsNullOrWhiteSpace(policy.FamilyNameAllowedRegex)
                ? DefaultAllowedNameRegex
                : policy.FamilyNameAllowedRegex.Trim();

            // " .rfa" trims to ".rfa" and strips to "", so it lands here and skips the pattern
            // match.
            if (string.IsNullOrWhiteSpace(name))
            {
                violations.Add("Family name is empty.");
            }
            else
            {
                try
                {
                    if (!Regex.IsMatch(name, regexStr, RegexOptions.CultureInvariant, RegexTimeout))
                    {
                        violations.Add($"Family name '{name}' does not match firm convention regex '{regexStr}'.");
                    }
                }
                catch (ArgumentException)
                {
                    // If regex is invalid/malformed, we don't block valid loads
                }
                catch (RegexMatchTimeoutException)
                {
                    violations.Add($"Family name validation timed out against regex '{regexStr}'.");
                }
            }

            // 2. File Size Check (bytes)
            if (fileSizeBytes.HasValue && policy.MaxFamilyFileSizeBytes > 0 && fileSizeBytes.Value > policy.MaxFamilyFileSizeBytes)
            {
                // Reached only when the size is known, the limit is positive and the size exceeds
                // it; a limit of zero or less disables the check. For example, 15728640 bytes
                // shows as 15.0 MB.
                double candidateMb = fileSizeBytes.Value / (1024.0 * 1024.0);
                double limitMb = policy.MaxFamilyFileSizeBytes / (1024.0 * 1024.0);
                violations.Add($"Family file size ({candidateMb:F1} MB) exceeds firm limit ({limitMb:F1} MB).");
            }

            if (violations.Count == 0)
                return new FamilyLoadEvaluationResult(true, GuardrailAction.Allow, violations);

            // This action cannot be Allow, because that case returned at the top.
            return new FamilyLoadEvaluationResult(false, policy.OnNonStandardFamilyLoad, violations);
        }
    }
}
