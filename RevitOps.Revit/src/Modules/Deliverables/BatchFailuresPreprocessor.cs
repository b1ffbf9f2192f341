/*
 * Decides, for each batch of Revit failure messages, whether a transaction continues, commits
 * after resolving errors, or rolls back. Warnings are recorded and, if enabled, deleted. Errors
 * are auto-resolved when allowed; otherwise they are recorded and force a rollback. A counter held
 * on the instance caps committed resolution passes at three, and both lists keep growing across
 * every call on the same instance.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitOps.Revit.Modules.Deliverables
{
    public sealed class BatchFailuresPreprocessor : IFailuresPreprocessor
    {
        private readonly bool _suppressWarnings;
        private readonly bool _attemptResolveErrors;
        private const int MaxResolutionPasses = 3;
        /// <summary>
        /// Counts calls that returned ProceedWithCommit and is never reset, so after three such
        /// calls on this instance every later error is captured instead of resolved.
        /// </summary>
        private int _resolutionPassCount;

        private readonly List<string> _suppressedWarnings = new();
        private readonly List<string> _capturedErrors = new();

        public BatchFailuresPreprocessor(bool suppressWarnings = true, bool attemptResolveErrors = true)
        {
            _suppressWarnings = suppressWarnings;
            _attemptResolveErrors = attemptResolveErrors;
        }

        public IReadOnlyList<string> SuppressedWarnings => _suppressedWarnings;
        public IReadOnlyList<string> CapturedErrors => _capturedErrors;

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            var messages = failuresAccessor.GetFailureMessages();
            if (messages.Count == 0) 
                return FailureProcessingResult.Continue;

            bool hasResolutions = false;
            bool hasUnresolvableErrors = false;

            foreach (var message in messages)
            {
                var severity = message.GetSeverity();
                var description = message.GetDescriptionText();

                if (string.IsNullOrWhiteSpace(description))
                {
                    // Builds a fallback text from the severity and the failure definition's GUID
                    // when Revit gives no description.
                    description = $"Revit {severity} ({message.GetFailureDefinitionId().Guid})";
                }

                if (severity == FailureSeverity.Warning)
                {
                    // Recorded even when _suppressWarnings is false, so the list holds every
                    // warning seen, not only the deleted ones.
                    _suppressedWarnings.Add(description);
                    if (_suppressWarnings)
                    {
                        failuresAccessor.DeleteWarning(message);
                    }
                }
                else
                {
                    // Only Error severity can be resolved here, so any other non-warning severity
                    // always ends in _capturedErrors.
                    bool resolved = false;
                    if (severity == FailureSeverity.Error && _attemptResolveErrors && _resolutionPassCount < MaxResolutionPasses && message.HasResolutions())
                    {
                        if (failuresAccessor.IsFailureResolutionPermitted(message))
                        {
                            try
                            {
                                failuresAccessor.ResolveFailure(message);
                                // Auto-resolved errors are listed with the warnings under a
                                // prefix, so they are reported without counting as failures.
                                _suppressedWarnings.Add($"[Auto-Resolved Error] {description}");
                                hasResolutions = true;
                                resolved = true;
                            }
                            catch { }
                        }
                    }

                    // Reached with resolved still false when resolution was skipped, not
                    // permitted, or threw.
                    if (!resolved)
                    {
                        _capturedErrors.Add(description);
                        hasUnresolvableErrors = true;
                    }
                }
            }

            // A single unresolved error rolls back the transaction, even if other messages in the
            // same call were resolved.
            if (hasUnresolvableErrors)
                return FailureProcessingResult.ProceedWithRollBack;

            if (hasResolutions)
            {
                _resolutionPassCount++;
                return FailureProcessingResult.ProceedWithCommit;
            }

            return FailureProcessingResult.Continue;
        }
    }
}
