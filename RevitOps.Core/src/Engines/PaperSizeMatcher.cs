/*
 * Classifies a sheet's width and height in millimetres as the nearest entry in a fixed table of
 * ISO, ANSI and architectural sizes. Match rejects a bad tolerance and returns the default name
 * for a non-finite or non-positive size. Otherwise it compares edges regardless of orientation and
 * keeps the candidate with the smallest sum of squared edge errors among those within tolerance on
 * both edges.
 */
using System;

namespace RevitOps.Core.Engines;

public static class PaperSizeMatcher
{
    public const double DefaultToleranceMm = 15;
    public const string DefaultPaperFormatName = "Default";

    /// <summary>
    /// Each entry stores its short edge first, so a sheet in either orientation compares against
    /// the same row.
    /// </summary>
    private static readonly StandardPaperFormat[] StandardFormats =
    {
        new("ISO_A0", 841, 1189),
        new("ISO_A1", 594, 841),
        new("ISO_A2", 420, 594),
        new("ISO_A3", 297, 420),
        new("ISO_A4", 210, 297),
        new("ANSI_A", 215.9, 279.4),
        new("ANSI_B", 279.4, 431.8),
        new("ANSI_C", 431.8, 558.8),
        new("ANSI_D", 558.8, 863.6),
        new("ANSI_E", 863.6, 1117.6),
        new("ARCH_A", 228.6, 304.8),
        new("ARCH_B", 304.8, 457.2),
        new("ARCH_C", 457.2, 609.6),
        new("ARCH_D", 609.6, 914.4),
        new("ARCH_E", 914.4, 1219.2),
        new("ARCH_E1", 762, 1066.8)
    };

    public static PaperSizeMatchResult Match(
        double widthMm,
        double heightMm,
        double toleranceMm = DefaultToleranceMm)
    {
        if (toleranceMm < 0 || double.IsNaN(toleranceMm) || double.IsInfinity(toleranceMm))
        {
            throw new ArgumentOutOfRangeException(
                nameof(toleranceMm),
                "Tolerance must be a non-negative finite number.");
        }

        if (double.IsNaN(widthMm)
            || double.IsInfinity(widthMm)
            || double.IsNaN(heightMm)
            || double.IsInfinity(heightMm)
            || widthMm <= 0
            || heightMm <= 0)
        {
            return new PaperSizeMatchResult(
                DefaultPaperFormatName,
                true,
                SafeDimension(widthMm),
                SafeDimension(heightMm),
                false);
        }

        // A square sheet counts as landscape because the test uses >=.
        var isLandscape = widthMm >= heightMm;
        var shortEdge = Math.Min(widthMm, heightMm);
        var longEdge = Math.Max(widthMm, heightMm);

        StandardPaperFormat? bestMatch = null;
        var bestError = double.MaxValue;

        foreach (var candidate in StandardFormats)
        {
            // Example: a 300 by 422 sheet has errors of 3 and 2 against ISO_A3, both within the
            // default 15, which gives a score of 13.
            var shortError = Math.Abs(shortEdge - candidate.ShortEdgeMm);
            var longError = Math.Abs(longEdge - candidate.LongEdgeMm);

            // Each edge must fit within tolerance on its own, so a close area or ratio is not
            // enough.
            if (shortError > toleranceMm || longError > toleranceMm)
            {
                continue;
            }

            var totalError = (shortError * shortError) + (longError * longError);
            // The strict < keeps the earlier table entry when two candidates tie.
            if (totalError < bestError)
            {
                bestError = totalError;
                bestMatch = candidate;
            }
        }

        return bestMatch is { } match
            ? new PaperSizeMatchResult(
                match.Name,
                isLandscape,
                Math.Round(widthMm, 2),
                Math.Round(heightMm, 2),
                true)
            : new PaperSizeMatchResult(
                DefaultPaperFormatName,
                isLandscape,
                Math.Round(widthMm, 2),
                Math.Round(heightMm, 2),
                false);
    }

    /// <summary>
    /// Maps NaN and infinities to 0 and clamps negatives to 0, so the result never carries a
    /// non-finite or negative size.
    /// </summary>
    private static double SafeDimension(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Max(0, value);

    private readonly record struct StandardPaperFormat(
        string Name,
        double ShortEdgeMm,
        double LongEdgeMm);
}
