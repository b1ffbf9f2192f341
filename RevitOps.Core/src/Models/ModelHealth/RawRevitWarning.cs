/*
 * Holds one warning's identifier, text and element ids; record equality compares the lists by
 * reference, not by contents.
 */
using System.Collections.Generic;

namespace RevitOps.Core.Models.ModelHealth;

public sealed record RawRevitWarning(
    string WarningGuid,
    string Description,
    IReadOnlyList<long> FailingElementIds,
    IReadOnlyList<long> AdditionalElementIds
);
