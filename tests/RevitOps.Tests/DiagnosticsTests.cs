/*
 * Checks two diagnostics paths of a running add-in session. One is the smoke runner, switched on
 * by an output-path environment variable. The other is the tool bridge over a local named pipe,
 * switched on by REVITOPS_ENABLE_MCP. Call sends one newline-terminated JSON request per
 * connection and parses the single line that comes back. The bridge test uses it to list tools,
 * read status, and run gated jobs before and after a trial starts.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Nice3point.Revit.Toolkit;
using Xunit;

namespace RevitOps.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void SmokeRunnerWritesItsReportOnTheFirstIdleWithADocument()
        {
            var report = Path.Combine(LicensingTests.TempDirectory(), "smoke.json");
            Environment.SetEnvironmentVariable("REVITOPS_SMOKE_TEST_OUTPUT", report);
            try
            {
                using var session = new AddInSession(trial: false);
                // One Idling event is raised on the API thread, and the report is read only after
                // the using block has disposed the session.
                RevitContext.RunOnApiThread(ui => { ui.RaiseIdling(); return 0; });
            }
            finally
            {
                Environment.SetEnvironmentVariable("REVITOPS_SMOKE_TEST_OUTPUT", null);
            }

            var json = JsonNode.Parse(File.ReadAllText(report))!;
            Assert.Equal("PASSED", (string?)json["overallStatus"]);
            // These counts match what the other tests see in the demo document: three warnings and
            // three sheets.
            Assert.Equal(3, (int)json["module3TotalWarnings"]!);
            Assert.Equal(3, (int)json["module2SheetCount"]!);
        }

        private static JsonNode Call(string tool, string arguments = "{}")
        {
            // Attempts 0, 1 and 2 retry after an IOException; on attempt 3 the filter is false and
            // the exception reaches the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var pipe = new NamedPipeClientStream(".", "RevitOps.Mcp.2025", PipeDirection.InOut);
                    pipe.Connect(10000);
                    // The arguments string is spliced in as raw JSON, so callers pass the text of
                    // a JSON object, and the trailing newline ends the request line.
                    var request = Encoding.UTF8.GetBytes($"{{\"tool\":\"{tool}\",\"arguments\":{arguments}}}\n");
                    pipe.Write(request, 0, request.Length);
                    return JsonNode.Parse(new StreamReader(pipe).ReadLine()!)!;
                }
                catch (IOException) when (attempt < 3)
                {
                    // On Unix a connection queued on the listener the bridge is just closing is
                    // reset; connecting again reaches the next one.
                    Thread.Sleep(300);
                }
            }
        }

        [Fact]
        public void PipeBridgeListsToolsAndGatesExportByTheAddInLicence()
        {
            Environment.SetEnvironmentVariable("REVITOPS_ENABLE_MCP", "1");
            try
            {
                using var session = new AddInSession(trial: false);
                Assert.Equal(14, Call("tools/list")["result"]!.AsArray().Count);
                Assert.Equal("Demo Project", (string?)Call("revitops_get_status")["result"]!["documentTitle"]);

                var arguments = $"{{\"outputDir\":\"{session.OutputDirectory}\"}}";
                var refused = Call("revitops_run_deliverables_export", arguments);
                // Without a licence the export comes back with an error field; lowercasing lets
                // "licens" match License, license or licensing.
                Assert.Contains("licens", ((string?)refused["error"] ?? string.Empty).ToLowerInvariant());

                // Starting the trial on the session's licence service opens the gate for later
                // calls on the same bridge without a restart.
                session.License.StartTrialAsync().GetAwaiter().GetResult();
                var exported = Call("revitops_run_deliverables_export", arguments);
                Assert.Equal(2, (int)exported["result"]!["totalSucceeded"]!);
                Assert.Equal(1, (int)Call("revitops_run_excel_sync_roundtrip", arguments)["result"]!["committedApplied"]!);

                var families = BatchFamilyParamsTests.WriteFamilies(session);
                var batch = Call("revitops_qa_batch_rfa", $"{{\"folderPath\":\"{families}\",\"outputDir\":\"{session.OutputDirectory}\"}}");
                Assert.Equal(2, (int)batch["result"]!["totalReplaced"]!);
            }
            finally
            {
                Environment.SetEnvironmentVariable("REVITOPS_ENABLE_MCP", null);
            }
        }
    }
}
