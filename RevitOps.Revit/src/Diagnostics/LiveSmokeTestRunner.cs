/*
 * Runs one end-to-end check inside a live session when an environment variable names a report
 * path. TryAttach hooks Idling only in that case. The first idle tick with an open document claims
 * the run and then checks licensing, builds and themes each main window, round-trips a parameter
 * export, lists sheets and formats a sample name, and analyzes model health. Every result goes
 * into one dictionary, which is written as indented JSON to the named path whether the checks pass
 * or fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Engines;
using RevitOps.Core.Models.Deliverables;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Models.ParameterSync;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Revit.Modules.ModelHealth;
using RevitOps.Revit.UI.Themes;
using RevitOps.Revit.UI.Views;

namespace RevitOps.Revit.Diagnostics;

/// <summary>
/// Auto-executes comprehensive end-to-end live smoke test on Revit Idling if environment variable
/// REVITOPS_SMOKE_TEST_OUTPUT is defined, dumping a deterministic JSON diagnostic report to disk.
/// </summary>
internal sealed class LiveSmokeTestRunner
{
    private const string EnvVarName = "REVITOPS_SMOKE_TEST_OUTPUT";
    private static readonly JsonSerializerOptions IndentedJsonOptions = new JsonSerializerOptions { WriteIndented = true };
    private readonly string _outputJsonPath;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Stays 0 until the first qualifying Idling call swaps it to 1; later calls return at once,
    /// even though the handler stays subscribed.
    /// </summary>
    private int _executed;

    private LiveSmokeTestRunner(string outputJsonPath, IServiceProvider services)
    {
        _outputJsonPath = outputJsonPath;
        _services = services;
    }

    /// <summary>
    /// Returns null and subscribes nothing when the variable is unset or blank; the caller keeps
    /// the returned runner in order to call Detach.
    /// </summary>
    public static LiveSmokeTestRunner? TryAttach(UIControlledApplication app, IServiceProvider services)
    {
        var path = Environment.GetEnvironmentVariable(EnvVarName);
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var runner = new LiveSmokeTestRunner(path, services);
        app.Idling += runner.OnIdling;
        App.WriteDiagnosticLog($"LiveSmokeTestRunner attached. Target report: {path}");
        return runner;
    }

    public void Detach(UIControlledApplication app)
    {
        app.Idling -= OnIdling;
    }

    private void OnIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        // Any sender other than the UI application is skipped without using up the single run.
        if (sender is not UIApplication uiApp)
        {
            return;
        }

        var uiDoc = uiApp.ActiveUIDocument;
        // Idle ticks with no active document return before the claim, so the test waits until a
        // model is open.
        if (uiDoc?.Document == null)
        {
            return;
        }

        // Ensure smoke test executes exactly once per Revit session
        if (Interlocked.Exchange(ref _executed, 1) != 0)
        {
            return;
        }

        // Keys are added as each step finishes, so after a throw the report still holds every key
        // set before the failing step, plus overallStatus and error.
        var report = new Dictionary<string, object>();

        try
        {
            var doc = uiDoc.Document;

            report["revitVersion"] = uiApp.Application.VersionNumber;
            report["runtimeVersion"] = Environment.Version.ToString();
            report["documentTitle"] = doc.Title;
            // These two entries are fixed values, not measured ones.
            report["assemblyLoadContext"] = "NetFramework48";
            report["isIsolatedAlc"] = false;

            var enc1252 = Encoding.GetEncoding(1252);
            // GetEncoding throws when code page 1252 can't be provided, which sends the run to the
            // catch block as FAILED.
            report["codePage1252Available"] = (enc1252.CodePage == 1252);

            // 1. Licensing validation
            var licenseService = _services.GetRequiredService<ILicenseService>();
            // The async services are blocked on with GetAwaiter().GetResult() because the whole
            // test runs synchronously inside the Idling handler; their exceptions reach the catch
            // unwrapped.
            var status = licenseService.InitializeAsync().GetAwaiter().GetResult();
            report["licenseMode"] = status.Mode.ToString();
            report["licenseAuditAllowed"] = licenseService.IsFeatureEnabled(ProductFeature.ParameterSyncExport);

            // 2. Instantiate & Apply themes to all primary module Windows in WPF
            try
            {
                report["wpfWindowsConstructed"] = ConstructWindows();
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException)
            {
                // Where WPF cannot be loaded the windows are reported unavailable and the module
                // checks below still run.
                report["wpfWindowsConstructed"] = "unavailable: " + ex.Message;
            }

            // 3. Headless Parameter Sync Dry-Run Export & Round-Trip Diff Verification
            var syncService = _services.GetRequiredService<IParameterSyncService>();
            var sources = syncService.ListAvailableSourcesAsync().GetAwaiter().GetResult();
            report["module1SourceCount"] = sources.Count;

            // Prefers the first source with a positive estimated element count, otherwise the
            // first source; with no sources the round-trip is skipped and its keys are absent.
            var targetSource = sources.FirstOrDefault(s => s.EstimatedElementCount > 0) ?? (sources.Count > 0 ? sources[0] : null);
            if (targetSource != null)
            {
                var profile = new SyncLinkProfile(
                    "smoke-test-profile",
                    "Smoke Test",
                    targetSource.Kind,
                    targetSource.Id,
                    targetSource.DisplayName,
                    true,
                    true,
                    Array.Empty<string>());

                var tempFolder = Path.Combine(Path.GetTempPath(), "RevitOps_LiveSmoke");
                Directory.CreateDirectory(tempFolder);
                // A fixed file in a temp subfolder that is overwritten on every run.
                var excelPath = Path.Combine(tempFolder, "smoke_export.xlsx");

                var exported = syncService.ExportToExcelAsync(profile, excelPath).GetAwaiter().GetResult();
                // The diff reads the path that the export returned rather than the requested one.
                var diff = syncService.PreviewImportDiffAsync(exported, profile).GetAwaiter().GetResult();

                report["module1ExportedFileExists"] = File.Exists(exported);
                // Length throws when the file is missing, so a false existence flag always comes
                // with a FAILED status.
                report["module1ExportedBytes"] = new FileInfo(exported).Length;
                report["module1DiffRowsEvaluated"] = diff.Items.Count;
            }

            // 4. Headless Deliverables Summary & ISO Naming Evaluation
            var exportSvc = _services.GetRequiredService<IDeliverablesExportService>();
            var sheetSets = exportSvc.ListSheetSetsAsync().GetAwaiter().GetResult();
            var sheets = exportSvc.ListSheetsAsync(null).GetAwaiter().GetResult();

            report["module2SheetSetCount"] = sheetSets.Count;
            report["module2SheetCount"] = sheets.Count;

            if (sheets.Count > 0)
            {
                // Only the first sheet is sampled; with no sheets, both sample keys are left out.
                var sampleSheet = sheets[0];
                report["module2SampleSheetPaper"] = $"{sampleSheet.DetectedPaperSize} ({sampleSheet.WidthMm:0}x{sampleSheet.HeightMm:0}mm, Landscape={sampleSheet.IsLandscape})";
                report["module2SampleIsoName"] = Iso19650NamingEngine.FormatFileName(
                    "{ProjectNumber|PRJ}-{Originator|ARC}-{SheetNumber}-{Revision|P01}-{SheetName}",
                    sampleSheet,
                    180);
            }

            // 5. Headless Model Health Analysis & Snapshot Dumping
            var healthService = _services.GetRequiredService<IModelHealthService>();
            var snapshot = healthService.AnalyzeActiveDocumentAsync().GetAwaiter().GetResult();
            var snapDir = Path.Combine(Path.GetTempPath(), "RevitOps_LiveSmoke", "Snapshots");
            // The snapshot goes to a Snapshots subfolder of the same temp folder, and the returned
            // path is checked for existence below.
            var htmlPath = healthService.ExportHealthSnapshotAsync(snapshot, snapDir).GetAwaiter().GetResult();

            // Manager instantiation to verify CAD guardrails loaded
            var guardRail = _services.GetRequiredService<CadGuardrailsManager>();

            report["module3TotalWarnings"] = snapshot.TotalWarnings;
            report["module3CriticalWarnings"] = snapshot.CriticalWarnings;
            report["module3ImportedCadCount"] = snapshot.ImportedCadCount;
            report["module3UnplacedRoomCount"] = snapshot.UnplacedRoomCount;
            report["module3HtmlSnapshotExists"] = File.Exists(htmlPath);
            // Resolving the guardrails manager throws when it isn't registered; otherwise its
            // policy flag is recorded.
            report["module3GuardrailsEnabled"] = guardRail.CurrentPolicy.Enabled;

            // Reached only when every step above completed without throwing.
            report["overallStatus"] = "PASSED";
        }
        catch (Exception ex)
        {
            report["overallStatus"] = "FAILED";
            report["error"] = ex.ToString();
            App.WriteDiagnosticLog($"LiveSmokeTestRunner FAILED: {ex}");
        }
        finally
        {
            try
            {
                // A bare file name has no directory part, so nothing is created and the report
                // goes to the current directory.
                var dir = Path.GetDirectoryName(_outputJsonPath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The values mix strings, numbers, bools and a nested dictionary; declared as
                // object, each is written by its runtime type.
                var text = JsonSerializer.Serialize(report, IndentedJsonOptions);
                File.WriteAllText(_outputJsonPath, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                App.WriteDiagnosticLog($"LiveSmokeTestRunner wrote report to {_outputJsonPath}");
            }
            catch (Exception ioEx)
            {
                // A write failure is only logged, so the diagnostic log is then the only record of
                // the outcome.
                App.WriteDiagnosticLog($"LiveSmokeTestRunner failed to write report: {ioEx}");
            }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private Dictionary<string, bool> ConstructWindows()
    {
        var wpfCheck = new Dictionary<string, bool>();
        var windowTypes = new[]
        {
            typeof(ParameterSyncWindow),
            typeof(DeliverablesExportWindow),
            typeof(ModelHealthWindow),
            typeof(BatchFamilyParamsWindow),
            typeof(LicenseSettingsWindow)
        };

        foreach (var windowType in windowTypes)
        {
            // Each window type is resolved from the container, so a missing registration fails
            // the whole run. The windows are never shown, and the theme is switched to Light
            // and then Dark.
            var win = (System.Windows.Window)_services.GetRequiredService(windowType);
            ThemeManager.ApplyToWindow(win);
            ThemeManager.SetTheme(AppTheme.Light);
            ThemeManager.SetTheme(AppTheme.Dark);
            wpfCheck[windowType.Name] = true;
        }
        return wpfCheck;
    }
}
