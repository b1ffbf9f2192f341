namespace RevitOps.Core.Engines;

/// <summary>
/// Result of <see cref="PaperSizeMatcher.Match"/>: the matched format name (or the default name),
/// the orientation, the rounded sheet size and whether a standard format fitted.
/// </summary>
public sealed record PaperSizeMatchResult(
    string PaperFormatName,
    bool IsLandscape,
    double WidthMm,
    double HeightMm,
    bool IsStandardMatch);
