/*
 * Produces three forms of a model health snapshot: JSON text through the source-generated
 * serializer context, a snapshot read back from that JSON, and a single HTML page that needs no
 * network access. ToHtml builds the page in one StringBuilder in this order: header, summary cards
 * (through AppendKpiCard), the warning triage table, the oversized-family table and footer. The
 * embedded stylesheet goes in the head and the script at the end of the body. Every free text from
 * the snapshot passes through EncodeHtml before it is written. The script's filtering and sorting
 * depend on element ids, data-severity values and data-sort-* attributes that ToHtml must emit in
 * matching form.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Core.Serialization;

namespace RevitOps.Core.Engines;

/// <summary>
/// Serializes, deserializes, and renders <see cref="ModelHealthSnapshot"/> documents.
///
/// JSON round-trip uses the source-generated <see cref="RevitOpsJsonContext"/>.
///
/// HTML rendering produces a fully self-contained document with inline
/// CSS/JS: no third-party CDN fonts or scripts, no telemetry pixels, and no
/// external asset references. The dashboard supports client-side severity
/// filtering, free-text search across the warning rows, and
/// click-to-sort headers.
/// </summary>
public static class HealthSnapshotFormatter
{
    // --- Embedded design tokens (RevitOps dark-only palette) -----------------
    private const string EmbeddedCss = """
        :root {
          --bg: #0b0c0e;
          --surface: #131519;
          --surface-alt: #1a1d24;
          --border: #252933;
          --border-strong: #383e4c;
          --text: #f1f3f5;
          --muted: #969da9;
          --accent: #0f766e;
          --accent-text: #5eead4;
          --accent-bg: #0e2928;
          --critical: #fca5a5;
          --critical-bg: #321518;
          --moderate: #fcd34d;
          --moderate-bg: #30230b;
          --benign: #6ee7b7;
          --benign-bg: #11291e;
          --info: #7dd3fc;
          --font-display: "Host Grotesk", "Segoe UI", -apple-system, BlinkMacSystemFont, sans-serif;
          --font-mono: "JetBrains Mono", "Cascadia Mono", Consolas, monospace;
        }
        * { box-sizing: border-box; }
        body {
          margin: 0;
          padding: 28px;
          background: var(--bg);
          color: var(--text);
          font-family: var(--font-display);
          line-height: 1.45;
          -webkit-font-smoothing: antialiased;
        }
        .container { max-width: 1360px; margin: 0 auto; }
        .header {
          display: flex;
          flex-wrap: wrap;
          justify-content: space-between;
          align-items: flex-start;
          gap: 16px;
          padding: 20px 24px;
          background: var(--surface);
          border: 1px solid var(--border);
          border-radius: 10px;
          margin-bottom: 18px;
        }
        .brand {
          font-family: var(--font-mono);
          font-size: 11px;
          font-weight: 700;
          letter-spacing: 0.1em;
          color: var(--accent-text);
          margin-bottom: 6px;
        }
        h1 { margin: 0; font-size: 24px; font-weight: 700; letter-spacing: -0.02em; }
        h2 { margin: 0; font-size: 16px; font-weight: 600; letter-spacing: -0.01em; }
        .meta { text-align: right; font-size: 12.5px; color: var(--muted); font-family: var(--font-mono); }
        .privacy-badge {
          display: inline-block;
          margin-top: 6px;
          padding: 3px 10px;
          border-radius: 6px;
          font-family: var(--font-mono);
          font-size: 11px;
          font-weight: 600;
          background: var(--benign-bg);
          color: var(--benign);
        }
        .kpi-grid {
          display: grid;
          grid-template-columns: repeat(auto-fit, minmax(150px, 1fr));
          gap: 10px;
          margin-bottom: 18px;
        }
        .kpi-card {
          background: var(--surface);
          border: 1px solid var(--border);
          border-radius: 10px;
          padding: 14px 16px;
        }
        .kpi-label { font-size: 11px; color: var(--muted); font-weight: 600; letter-spacing: 0.02em; }
        .kpi-value {
          font-family: var(--font-mono);
          font-variant-numeric: tabular-nums;
          font-size: 26px;
          font-weight: 700;
          margin: 5px 0 3px;
          letter-spacing: -0.02em;
        }
        .kpi-critical .kpi-value { color: var(--critical); }
        .kpi-moderate .kpi-value { color: var(--moderate); }
        .kpi-benign .kpi-value, .kpi-ok .kpi-value { color: var(--benign); }
        .kpi-info .kpi-value { color: var(--info); }
        .kpi-neutral .kpi-value { color: var(--text); }
        .kpi-sub { font-size: 11px; color: var(--muted); }
        .panel {
          background: var(--surface);
          border: 1px solid var(--border);
          border-radius: 10px;
          padding: 18px 20px;
          margin-bottom: 18px;
        }
        .panel-header {
          display: flex;
          flex-wrap: wrap;
          justify-content: space-between;
          align-items: center;
          gap: 12px;
          margin-bottom: 14px;
        }
        .controls { display: flex; flex-wrap: wrap; gap: 10px; align-items: center; }
        .chip-group { display: flex; gap: 6px; flex-wrap: wrap; }
        .chip {
          background: var(--surface-alt);
          color: var(--text);
          border: 1px solid var(--border);
          border-radius: 6px;
          padding: 6px 12px;
          font-family: var(--font-display);
          font-size: 12px;
          font-weight: 600;
          cursor: pointer;
        }
        .chip.active { background: var(--accent); border-color: var(--accent); color: #ffffff; }
        .search-input {
          background: var(--surface-alt);
          color: var(--text);
          border: 1px solid var(--border);
          border-radius: 6px;
          padding: 7px 12px;
          min-width: 260px;
          font-family: var(--font-display);
          font-size: 13px;
        }
        .search-input:focus { outline: none; border-color: var(--accent); }
        .table-wrap { overflow-x: auto; }
        table { width: 100%; border-collapse: collapse; font-size: 13px; }
        th, td { padding: 10px 12px; border-bottom: 1px solid var(--border); text-align: left; vertical-align: top; }
        th {
          background: var(--surface-alt);
          color: var(--muted);
          font-weight: 600;
          font-size: 11.5px;
          cursor: pointer;
          user-select: none;
        }
        tbody tr:hover { background: var(--accent-bg); }
        .badge {
          display: inline-block;
          padding: 3px 8px;
          border-radius: 4px;
          font-family: var(--font-mono);
          font-size: 11px;
          font-weight: 700;
        }
        .badge-critical { background: var(--critical-bg); color: var(--critical); }
        .badge-moderate { background: var(--moderate-bg); color: var(--moderate); }
        .badge-benign { background: var(--benign-bg); color: var(--benign); }
        .desc-text { font-weight: 500; }
        .sub-meta {
          font-family: var(--font-mono);
          font-size: 11px;
          color: var(--muted);
          margin-top: 3px;
          word-break: break-word;
        }
        .empty-state { padding: 24px; text-align: center; color: var(--muted); font-size: 14px; }
        .footer {
          text-align: center;
          color: var(--muted);
          font-family: var(--font-mono);
          font-size: 11.5px;
          padding: 8px 0 16px;
        }
        @media (max-width: 720px) {
          body { padding: 12px; }
          .meta { text-align: left; }
          .search-input { min-width: 180px; width: 100%; }
        }
        """;

    /// <summary>
    /// Runs in the browser once the page has loaded. It returns at once when there is no
    /// warningsTable, which is the case when ToHtml writes the empty-state message instead of a
    /// table. A row stays visible only if it matches the active severity chip and also contains the
    /// lowercased search text. Clicking a header flips that column's direction, and the first click
    /// sorts ascending because the direction starts out undefined. Re-appending the sorted rows
    /// moves the existing nodes, so rows keep whatever display style the filter gave them.
    /// </summary>
    private const string EmbeddedJs = """
        (function () {
          var table = document.getElementById('warningsTable');
          if (!table) return;
          var tbody = table.querySelector('tbody');
          var chips = document.querySelectorAll('.chip[data-severity]');
          var search = document.getElementById('warningSearch');
          var activeSeverity = 'all';
          var sortDir = {};

          function applyFilter() {
            var q = (search ? search.value : '').trim().toLowerCase();
            var rows = tbody.querySelectorAll('tr');
            for (var i = 0; i < rows.length; i++) {
              var row = rows[i];
              var sev = row.getAttribute('data-severity') || '';
              var sevOk = activeSeverity === 'all' || sev === activeSeverity;
              var textOk = !q || row.textContent.toLowerCase().indexOf(q) >= 0;
              row.style.display = (sevOk && textOk) ? '' : 'none';
            }
          }

          for (var c = 0; c < chips.length; c++) {
            chips[c].addEventListener('click', function () {
              for (var j = 0; j < chips.length; j++) chips[j].classList.remove('active');
              this.classList.add('active');
              activeSeverity = this.getAttribute('data-severity') || 'all';
              applyFilter();
            });
          }

          if (search) {
            search.addEventListener('input', applyFilter);
          }

          var headers = table.querySelectorAll('th[data-sort-col]');
          for (var h = 0; h < headers.length; h++) {
            headers[h].addEventListener('click', function () {
              var col = parseInt(this.getAttribute('data-sort-col'), 10);
              var type = this.getAttribute('data-sort-type') || 'text';
              sortDir[col] = !sortDir[col];
              var asc = sortDir[col];
              var rows = Array.prototype.slice.call(tbody.querySelectorAll('tr'));
              rows.sort(function (a, b) {
                var cellA = a.children[col];
                var cellB = b.children[col];
                if (type === 'number' || type === 'severity') {
                  var numA = parseFloat(cellA.getAttribute('data-sort-value') || cellA.textContent) || 0;
                  var numB = parseFloat(cellB.getAttribute('data-sort-value') || cellB.textContent) || 0;
                  return asc ? numA - numB : numB - numA;
                }
                var txtA = (cellA.textContent || '').trim().toLowerCase();
                var txtB = (cellB.textContent || '').trim().toLowerCase();
                return asc ? txtA.localeCompare(txtB) : txtB.localeCompare(txtA);
              });
              for (var r = 0; r < rows.length; r++) tbody.appendChild(rows[r]);
            });
          }
        })();
        """;

    /// <summary>
    /// Serializes the supplied snapshot to JSON using the source-generated context.
    /// </summary>
    public static string ToJson(ModelHealthSnapshot snapshot)
    {
        // Reject null here, before the serializer is called.
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        // The RevitOpsJsonContext metadata drives the output, so the JSON shape is whatever that
        // context generates for ModelHealthSnapshot.
        return JsonSerializer.Serialize(snapshot, RevitOpsJsonContext.Default.ModelHealthSnapshot);
    }

    /// <summary>
    /// Deserializes a snapshot document previously produced by <see cref="ToJson"/>.
    /// </summary>
    public static ModelHealthSnapshot FromJson(string json)
    {
        // Empty or whitespace-only input is turned away with an argument error, before the parser
        // ever sees it.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("JSON content cannot be empty.", nameof(json));
        }

        // The JSON literal null deserializes to a null reference. It is turned into
        // InvalidDataException so callers never get a null snapshot back.
        return JsonSerializer.Deserialize(json, RevitOpsJsonContext.Default.ModelHealthSnapshot)
            ?? throw new InvalidDataException("Failed to deserialize ModelHealthSnapshot.");
    }

    /// <summary>
    /// Renders a fully self-contained, offline-capable HTML dashboard report.
    /// All styles, scripts, and data are embedded — no external resources,
    /// no CDN fonts, no telemetry beacons.
    /// </summary>
    public static string ToHtml(ModelHealthSnapshot snapshot)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        // Encode each snapshot string once up front. safeTitle appears in both the title element
        // and the h1, and safeTime appears in both the header and the footer.
        string safeTitle = EncodeHtml(snapshot.DocumentTitle);
        string safeVersion = EncodeHtml(snapshot.RevitVersion);
        // Invariant culture fixes the digits and separators no matter what the machine's culture
        // is, and the quoted 'UTC' is copied into the text as written.
        string safeTime = EncodeHtml(snapshot.CapturedAtUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
        // Converts bytes to binary megabytes (1024 × 1024) with one decimal place. For example,
        // 52428800 bytes gives "50.0". The same text is used in the Oversized Families card
        // subtitle and in the section heading.
        string thresholdMb = (snapshot.OversizedFamilyThresholdBytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture);

        // The 16 KB starting capacity only cuts down early buffer growth. Larger reports grow the
        // buffer as needed.
        var sb = new StringBuilder(16 * 1024);

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"utf-8\" />");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        sb.Append("  <title>RevitOps Model Health Snapshot — ").Append(safeTitle).AppendLine("</title>");
        sb.AppendLine("  <style>");
        sb.AppendLine(EmbeddedCss);
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("  <div class=\"container\">");
        sb.AppendLine("    <header class=\"header\">");
        sb.AppendLine("      <div>");
        sb.AppendLine("        <div class=\"brand\">REVITOPS // MODEL HEALTH SNAPSHOT</div>");
        sb.Append("        <h1>").Append(safeTitle).AppendLine("</h1>");
        sb.AppendLine("      </div>");
        sb.AppendLine("      <div class=\"meta\">");
        sb.Append("        <div><strong>Revit Version:</strong> ").Append(safeVersion).AppendLine("</div>");
        sb.Append("        <div><strong>Captured:</strong> ").Append(safeTime).AppendLine("</div>");
        sb.AppendLine("        <div class=\"privacy-badge\">100% Local Offline Report</div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("    </header>");

        // Each card's colour class depends on its count. For most cards a non-zero count picks the
        // warning colour and zero picks kpi-ok. Total, Benign and Linked CAD always use fixed
        // classes.
        sb.AppendLine("    <section class=\"kpi-grid\" aria-label=\"Model Health Summary\">");
        AppendKpiCard(sb, "Total Warnings", snapshot.TotalWarnings.ToString(CultureInfo.InvariantCulture), "kpi-neutral", "All active Revit warnings");
        // Example: 0 critical warnings renders a kpi-ok (green) card, and 3 renders a kpi-critical
        // card.
        AppendKpiCard(sb, "Critical Warnings", snapshot.CriticalWarnings.ToString(CultureInfo.InvariantCulture), snapshot.CriticalWarnings > 0 ? "kpi-critical" : "kpi-ok", "Immediate resolution advised");
        AppendKpiCard(sb, "Moderate Warnings", snapshot.ModerateWarnings.ToString(CultureInfo.InvariantCulture), snapshot.ModerateWarnings > 0 ? "kpi-moderate" : "kpi-ok", "Review during coordination");
        AppendKpiCard(sb, "Benign Warnings", snapshot.BenignWarnings.ToString(CultureInfo.InvariantCulture), "kpi-benign", "Low impact / informational");
        AppendKpiCard(sb, "Imported CAD", snapshot.ImportedCadCount.ToString(CultureInfo.InvariantCulture), snapshot.ImportedCadCount > 0 ? "kpi-critical" : "kpi-ok", "Prefer Linked CAD over Imports");
        AppendKpiCard(sb, "Linked CAD", snapshot.LinkedCadCount.ToString(CultureInfo.InvariantCulture), "kpi-info", "External CAD links");
        AppendKpiCard(sb, "Unplaced Rooms", snapshot.UnplacedRoomCount.ToString(CultureInfo.InvariantCulture), snapshot.UnplacedRoomCount > 0 ? "kpi-moderate" : "kpi-ok", "Area <= 0 or no location");
        // The subtitle reuses the formatted threshold. A 52428800-byte threshold reads "Estimated
        // >= 50.0 MB".
        AppendKpiCard(sb, "Oversized Families", snapshot.OversizedFamilyCount.ToString(CultureInfo.InvariantCulture), snapshot.OversizedFamilyCount > 0 ? "kpi-moderate" : "kpi-ok", $"Estimated >= {thresholdMb} MB");
        sb.AppendLine("    </section>");

        sb.AppendLine("    <section class=\"panel\">");
        sb.AppendLine("      <div class=\"panel-header\">");
        sb.AppendLine("        <h2>Warning Triage</h2>");
        sb.AppendLine("        <div class=\"controls\">");
        // The chip data-severity values are compared with each row's data-severity, which is the
        // lowercased enum name written for each row. Both sides must use the same spelling, or
        // filtering hides every row. "all" is the value the script treats as no filter.
        sb.AppendLine("          <div class=\"chip-group\" role=\"group\" aria-label=\"Severity Filter\">");
        sb.AppendLine("            <button type=\"button\" class=\"chip active\" data-severity=\"all\">All</button>");
        sb.AppendLine("            <button type=\"button\" class=\"chip chip-critical\" data-severity=\"critical\">Critical</button>");
        sb.AppendLine("            <button type=\"button\" class=\"chip chip-moderate\" data-severity=\"moderate\">Moderate</button>");
        sb.AppendLine("            <button type=\"button\" class=\"chip chip-benign\" data-severity=\"benign\">Benign</button>");
        sb.AppendLine("          </div>");
        // The script finds this input by the id warningSearch. It matches the search text against
        // each row's whole text content, including the GUID and the element id preview.
        sb.AppendLine("          <input id=\"warningSearch\" type=\"search\" class=\"search-input\" placeholder=\"Filter warnings, rules, GUID, or element IDs...\" />");
        sb.AppendLine("        </div>");
        sb.AppendLine("      </div>");

        // A null warning list is treated as empty. Rows are ordered by the enum's numeric severity
        // value, highest first, then by description ignoring case. This is the order shown before
        // any header is clicked.
        var triageRows = (snapshot.Warnings ?? Array.Empty<TriagedWarning>())
            .OrderByDescending(w => w.Severity)
            .ThenBy(w => w.Description, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // When there are no warnings, no table is written, and the script exits early because it
        // finds no warningsTable.
        if (triageRows.Count == 0)
        {
            sb.AppendLine("      <div class=\"empty-state\">No Revit warnings detected in this model snapshot.</div>");
        }
        else
        {
            sb.AppendLine("      <div class=\"table-wrap\">");
            // The script needs the id warningsTable. Without it, filtering and sorting do nothing.
            sb.AppendLine("        <table id=\"warningsTable\">");
            sb.AppendLine("          <thead>");
            sb.AppendLine("            <tr>");
            // Each data-sort-col value is the index of the cell in every row, so the header order
            // and the cell order written below must stay in step. The severity and number types
            // sort on the cells' data-sort-value.
            sb.AppendLine("              <th data-sort-col=\"0\" data-sort-type=\"severity\">Severity &#8597;</th>");
            sb.AppendLine("              <th data-sort-col=\"1\" data-sort-type=\"text\">Description &#8597;</th>");
            sb.AppendLine("              <th data-sort-col=\"2\" data-sort-type=\"text\">Matched Rule &#8597;</th>");
            sb.AppendLine("              <th data-sort-col=\"3\" data-sort-type=\"number\">Elements &#8597;</th>");
            sb.AppendLine("              <th data-sort-col=\"4\" data-sort-type=\"text\">Recommended Action</th>");
            sb.AppendLine("            </tr>");
            sb.AppendLine("          </thead>");
            sb.AppendLine("          <tbody>");

            foreach (var w in triageRows)
            {
                // The lowercased enum name does double duty: it is the row's filter key and the
                // badge class suffix. For example, Moderate becomes "moderate" and then
                // badge-moderate.
                string sevClass = w.Severity.ToString().ToLowerInvariant();
                // The enum's underlying integer is the key the script uses when sorting the
                // severity column, so clicking the header orders rows by weight, not
                // alphabetically by name.
                string sevWeight = ((int)w.Severity).ToString(CultureInfo.InvariantCulture);
                // Joins failing and additional element ids, treats a null list as empty, and drops
                // duplicates while keeping first-seen order. For example, failing {1, 2} plus
                // additional {2, 3} gives {1, 2, 3} and a count of 3.
                var elementIds = (w.FailingElementIds ?? Array.Empty<long>())
                    .Concat(w.AdditionalElementIds ?? Array.Empty<long>())
                    .Distinct()
                    .ToList();
                string elementCountText = elementIds.Count.ToString(CultureInfo.InvariantCulture);
                // Lists at most 12 ids, then a remainder note. With 15 ids the first 12 are
                // listed, followed by " (+3 more)". With none the cell shows "-".
                string elementPreview = elementIds.Count == 0
                    ? "-"
                    : string.Join(", ", elementIds.Take(12).Select(id => id.ToString(CultureInfo.InvariantCulture)))
                      + (elementIds.Count > 12 ? $" (+{(elementIds.Count - 12).ToString(CultureInfo.InvariantCulture)} more)" : string.Empty);

                string safeDescription = EncodeHtml(w.Description);
                string safeGuid = EncodeHtml(w.WarningGuid);
                // A missing or whitespace rule name shows as "Default Fallback", and a missing
                // action shows as "-".
                string safeRule = EncodeHtml(string.IsNullOrWhiteSpace(w.MatchedRuleName) ? "Default Fallback" : w.MatchedRuleName);
                string safeAction = EncodeHtml(string.IsNullOrWhiteSpace(w.RecommendedAction) ? "-" : w.RecommendedAction);
                string safeElementPreview = EncodeHtml(elementPreview);
                string safeSeverity = EncodeHtml(w.Severity.ToString());

                sb.Append("            <tr data-severity=\"").Append(sevClass).AppendLine("\">");
                // data-sort-value carries the severity weight, so sorting uses the number rather
                // than the badge text.
                sb.Append("              <td data-sort-value=\"").Append(sevWeight).Append("\"><span class=\"badge badge-")
                  .Append(sevClass).Append("\">").Append(safeSeverity).AppendLine("</span></td>");
                sb.Append("              <td><div class=\"desc-text\">").Append(safeDescription).Append("</div>")
                  .Append("<div class=\"sub-meta\">GUID: ").Append(safeGuid).AppendLine("</div></td>");
                sb.Append("              <td>").Append(safeRule).AppendLine("</td>");
                // The count goes into data-sort-value because the cell's text runs the count and
                // the preview together. With ids 1, 2, 3 the text is "31, 2, 3", which parseFloat
                // would read as 31.
                sb.Append("              <td data-sort-value=\"").Append(elementCountText).Append("\"><strong>")
                  .Append(elementCountText).Append("</strong>")
                  .Append("<div class=\"sub-meta\">").Append(safeElementPreview).AppendLine("</div></td>");
                sb.Append("              <td>").Append(safeAction).AppendLine("</td>");
                sb.AppendLine("            </tr>");
            }

            sb.AppendLine("          </tbody>");
            sb.AppendLine("        </table>");
            sb.AppendLine("      </div>");
        }
        sb.AppendLine("    </section>");

        sb.AppendLine("    <section class=\"panel\">");
        sb.AppendLine("      <div class=\"panel-header\">");
        // &ge; is the HTML entity for the greater-than-or-equal sign. The heading shows the same
        // threshold text as the summary card.
        sb.Append("        <h2>Oversized Families (&ge; ").Append(thresholdMb).AppendLine(" MB Estimated)</h2>");
        sb.AppendLine("      </div>");

        // A null family list is treated as empty, which shows the empty-state message.
        var oversized = snapshot.OversizedFamilies ?? Array.Empty<OversizedFamilyInfo>();
        if (oversized.Count == 0)
        {
            sb.AppendLine("      <div class=\"empty-state\">No families exceeded the configured size threshold.</div>");
        }
        else
        {
            sb.AppendLine("      <div class=\"table-wrap\">");
            sb.AppendLine("        <table>");
            sb.AppendLine("          <thead>");
            sb.AppendLine("            <tr>");
            sb.AppendLine("              <th>Family Name</th>");
            sb.AppendLine("              <th>Category</th>");
            sb.AppendLine("              <th>Element ID</th>");
            sb.AppendLine("              <th>Estimated Size (MB)</th>");
            sb.AppendLine("            </tr>");
            sb.AppendLine("          </thead>");
            sb.AppendLine("          <tbody>");

            // Families are listed largest first. This table has no id and no data-sort-col
            // headers, so the script leaves it alone.
            foreach (var f in oversized.OrderByDescending(f => f.EstimatedSizeBytes))
            {
                // Shown with two decimals in binary megabytes. For example, 3670016 bytes gives
                // "3.50".
                string sizeMb = (f.EstimatedSizeBytes / 1048576.0).ToString("F2", CultureInfo.InvariantCulture);
                sb.AppendLine("            <tr>");
                sb.Append("              <td>").Append(EncodeHtml(f.FamilyName)).AppendLine("</td>");
                sb.Append("              <td>").Append(EncodeHtml(f.Category)).AppendLine("</td>");
                // The numeric id is formatted with invariant culture and is not HTML-encoded,
                // since it is a number.
                sb.Append("              <td>").Append(f.FamilyId.ToString(CultureInfo.InvariantCulture)).AppendLine("</td>");
                sb.Append("              <td><strong>").Append(sizeMb).AppendLine(" MB</strong></td>");
                sb.AppendLine("            </tr>");
            }

            sb.AppendLine("          </tbody>");
            sb.AppendLine("        </table>");
            sb.AppendLine("      </div>");
        }
        sb.AppendLine("    </section>");

        sb.AppendLine("    <footer class=\"footer\">");
        // The footer repeats the capture time from the header.
        sb.Append("      Generated locally by RevitOps Suite &bull; ").Append(safeTime).AppendLine(" &bull; Zero cloud telemetry or external assets.");
        sb.AppendLine("    </footer>");
        sb.AppendLine("  </div>");
        // The script sits after all the markup, so the table, chips and search box already exist
        // when its function runs during parsing.
        sb.AppendLine("  <script>");
        sb.AppendLine(EmbeddedJs);
        sb.AppendLine("  </script>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// Returns an empty string for null or empty input, so callers can pass optional snapshot
    /// fields directly. The Replace makes sure single quotes end up as &amp;#39; whatever the
    /// encoder does with them, so the result is also safe inside single-quoted attributes.
    /// </summary>
    internal static string EncodeHtml(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // WebUtility.HtmlEncode is available and stable on .NET Framework 4.8.
        return WebUtility.HtmlEncode(value).Replace("'", "&#39;");
    }

    /// <summary>
    /// Label, value and subtitle are encoded. styleClass is written into the class attribute
    /// unencoded, so it must be a plain CSS class name like those passed by ToHtml.
    /// </summary>
    private static void AppendKpiCard(StringBuilder sb, string label, string value, string styleClass, string subtitle)
    {
        sb.Append("      <div class=\"kpi-card ").Append(styleClass).AppendLine("\">");
        sb.Append("        <div class=\"kpi-label\">").Append(EncodeHtml(label)).AppendLine("</div>");
        sb.Append("        <div class=\"kpi-value\">").Append(EncodeHtml(value)).AppendLine("</div>");
        sb.Append("        <div class=\"kpi-sub\">").Append(EncodeHtml(subtitle)).AppendLine("</div>");
        sb.AppendLine("      </div>");
    }
}
