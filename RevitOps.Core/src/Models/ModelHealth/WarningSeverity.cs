/*
 * Ranks warning severity; the declared order gives Benign 0, Moderate 1 and Critical 2.
 */
namespace RevitOps.Core.Models.ModelHealth
{
    /// <summary>
    /// Severity classification for Revit model warnings.
    /// </summary>
    public enum WarningSeverity
    {
        Benign,
        Moderate,
        Critical
    }
}
