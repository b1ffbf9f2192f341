/*
 * Checks the precedence WarningClassifierEngine gives to GUID and text matches on three raw
 * warnings built by Warning, each with one element id and an empty second list.
 */
using RevitOps.Core.Engines;
using RevitOps.Core.Models.ModelHealth;
using Xunit;

namespace RevitOps.Tests
{
    public class WarningClassifierTests
    {
        private static RawRevitWarning Warning(string guid, string text) =>
            new RawRevitWarning(guid, text, new long[] { 1 }, new long[0]);

        [Fact]
        public void GuidMatchWinsOverTextAndUnmatchedTakesDefault()
        {
            var engine = new WarningClassifierEngine();
            var result = engine.Classify(new[]
            {
                Warning("{6E1EFEFE-C8E0-483D-8482-150B9F1B21A5}", "Highlighted floors overlap"),
                Warning(null, "Wall and floor overlap."),
                Warning(null, "Something nobody wrote a rule for"),
            });

            // The GUID decides the rule even though the text describes overlapping floors. The
            // text-only warning matches by its text, and the third falls to the default severity.
            Assert.Equal("Duplicate Identical Instances", result[0].MatchedRuleName);
            Assert.Equal("Wall and Floor Overlap", result[1].MatchedRuleName);
            Assert.Null(result[2].MatchedRuleName);
            Assert.Equal(WarningClassifierEngine.CreateDefaultRuleset().DefaultSeverity, result[2].Severity);
        }
    }
}
