/*
 * Describes one component family with its category and estimated size in bytes.
 */
namespace RevitOps.Core.Models.ModelHealth;

public sealed record OversizedFamilyInfo(
    long FamilyId,
    string FamilyName,
    string Category,
    long EstimatedSizeBytes
);
