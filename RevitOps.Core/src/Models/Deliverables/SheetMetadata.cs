using System.Collections.Generic;

namespace RevitOps.Core.Models.Deliverables;

/// <summary>
/// Project and sheet parameter values resolved for a single sheet.
/// </summary>
public sealed record SheetMetadata(
    long SheetId,
    string UniqueId,
    string SheetNumber,
    string SheetName,
    string Revision,
    string RevisionDate,
    string DrawnBy,
    string ProjectNumber,
    string ProjectName,
    string Originator,
    double WidthMm,
    double HeightMm,
    string DetectedPaperSize,
    bool IsLandscape,
    IReadOnlyDictionary<string, string> CustomTokens);
