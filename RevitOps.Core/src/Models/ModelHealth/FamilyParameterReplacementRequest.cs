/*
 * Immutable input for one batch run, mapping legacy parameter names to shared names across a
 * folder of family files.
 */
namespace RevitOps.Core.Models.ModelHealth;

using System.Collections.Generic;

public sealed record FamilyParameterReplacementRequest(
    string FolderPath,
    bool IncludeSubfolders,
    string SharedParameterFilePath,
    string SharedParameterGroupName,
    IReadOnlyDictionary<string, string> LegacyToSharedNameMap,
    string TargetGroupTypeIdKey,
    bool CreateBackupCopies);
