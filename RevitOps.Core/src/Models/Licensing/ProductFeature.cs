/*
 * Gives each feature its own bit, so values combine with bitwise OR. AllReadOnly joins export and
 * audit (1 | 8 = 9), and All joins all six single bits (63).
 */
using System;

namespace RevitOps.Core.Models.Licensing
{
    [Flags]
    public enum ProductFeature
    {
        None = 0,
        ParameterSyncExport = 1 << 0,
        ParameterSyncCommit = 1 << 1,
        BatchDeliverables = 1 << 2,
        ModelHealthAudit = 1 << 3,
        GuardrailsLite = 1 << 4,
        BatchFamilyProcessor = 1 << 5,
        AllReadOnly = ParameterSyncExport | ModelHealthAudit,
        All = ParameterSyncExport | ParameterSyncCommit | BatchDeliverables | ModelHealthAudit | GuardrailsLite | BatchFamilyProcessor
    }
}
