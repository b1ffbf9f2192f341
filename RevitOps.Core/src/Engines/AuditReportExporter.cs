/*
 * Writes a parameter commit report as a JSON file and a CSV file side by side in the audit folder,
 * both named from the commit time, and returns the report with the two paths filled in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RevitOps.Core.Models.ParameterSync;
using RevitOps.Core.Serialization;

namespace RevitOps.Core.Engines
{
    public static class AuditReportExporter
    {
        public static async Task<ParameterCommitReport> ExportAsync(
            ParameterCommitReport report,
            string auditOutputDirectory,
            CancellationToken cancellationToken = default)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            Directory.CreateDirectory(auditOutputDirectory);

            string stem = "RevitOps_ParameterSync_Audit_" + report.CommittedAtUtc.UtcDateTime.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
            string jsonPath = Path.Combine(auditOutputDirectory, stem + ".json");
            string csvPath = Path.Combine(auditOutputDirectory, stem + ".csv");
            var completed = report with { JsonAuditPath = jsonPath, CsvAuditPath = csvPath };

            using (var stream = File.Create(jsonPath))
            {
                await JsonSerializer.SerializeAsync(stream, completed, RevitOpsJsonContext.Default.ParameterCommitReport, cancellationToken).ConfigureAwait(false);
            }

            var csv = new StringBuilder("ElementId,UniqueId,ParameterName,OldValue,NewValue,Applied,Message\r\n");
            foreach (var e in report.Entries)
            {
                csv.Append(e.ElementId.ToString(CultureInfo.InvariantCulture)).Append(',')
                   .Append(Csv(e.UniqueId)).Append(',').Append(Csv(e.ParameterName)).Append(',')
                   .Append(Csv(e.OldValue)).Append(',').Append(Csv(e.NewValue)).Append(',')
                   .Append(e.Applied ? "true" : "false").Append(',').Append(Csv(e.Message)).Append("\r\n");
            }
            File.WriteAllText(csvPath, csv.ToString(), new UTF8Encoding(true));
            return completed;
        }

        private static string Csv(string value)
        {
            value ??= string.Empty;
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }
    }
}
