using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Revit.Threading;

namespace RevitOps.Revit.Diagnostics
{
    /// <summary>
    /// Local development/testing named pipe bridge.
    /// Disabled by default and gated by the REVITOPS_ENABLE_MCP environment variable
    /// or the user-profile flag file %LOCALAPPDATA%\RevitOps\mcp-enabled.flag.
    /// </summary>
    internal sealed class LocalMcpPipeBridge : IDisposable
    {
        public const string EnableEnvVar = "REVITOPS_ENABLE_MCP";
        public const string PipeNamePrefix = "RevitOps.Mcp.";

        /// <summary>The tools HandleRequestAsync serves, returned to a client that asks for "tools/list".</summary>
        public static readonly string[] ToolNames =
        {
            "revitops_get_status", "revitops_open_document", "revitops_export_3d_view_png",
            "revitops_run_model_health_and_isolate_png", "revitops_run_excel_sync_roundtrip",
            "revitops_run_deliverables_export", "revitops_capture_ui_pngs", "revitops_qa_module1",
            "revitops_trigger_undo", "revitops_read_parameter", "revitops_qa_module2",
            "revitops_qa_module3", "revitops_qa_batch_rfa", "revitops_qa_module4_licensing",
        };

        private readonly IServiceProvider _services;
        private readonly string _pipeName;
        private readonly CancellationTokenSource _cts = new();
        private Task? _listenerTask;

        private LocalMcpPipeBridge(IServiceProvider services, string revitVersion)
        {
            _services = services;
            _pipeName = $"{PipeNamePrefix}{revitVersion}";
        }

        public static LocalMcpPipeBridge? TryStart(UIControlledApplication app, IServiceProvider services)
        {
            string? envVal = Environment.GetEnvironmentVariable(EnableEnvVar);
            string flagPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RevitOps", "mcp-enabled.flag");

            bool isEnabled = string.Equals(envVal, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(envVal, "true", StringComparison.OrdinalIgnoreCase)
                || File.Exists(flagPath);

            if (!isEnabled) return null;

            var bridge = new LocalMcpPipeBridge(services, app.ControlledApplication.VersionNumber);
            bridge.Start();
            App.WriteDiagnosticLog($"LocalMcpPipeBridge listening on pipe '\\\\.\\pipe\\{bridge._pipeName}'.");
            return bridge;
        }

        private void Start()
        {
            _listenerTask = Task.Run(() => ListenLoopAsync(_cts.Token), _cts.Token);
        }

        private async Task ListenLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        _pipeName, PipeDirection.InOut, 4,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                    using var reader = new StreamReader(server, Encoding.UTF8, false, 4096, true);
                    using var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true };

                    string? requestLine = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(requestLine)) continue;

                    string responseJson = await HandleRequestAsync(requestLine, ct).ConfigureAwait(false);
                    await writer.WriteLineAsync(responseJson).ConfigureAwait(false);
                    server.WaitForPipeDrain();
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    App.WriteDiagnosticLog($"LocalMcpPipeBridge loop error: {ex.Message}");
                    await Task.Delay(250, ct).ConfigureAwait(false);
                }
            }
        }

        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

        /// <summary>Dialog handler used only by the MCP QA path: dismisses any showing dialog with the OK result.</summary>
        internal static void OnQaDialogBoxShowing(object? sender, Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs e)
        {
            try { e.OverrideResult((int)Autodesk.Revit.UI.TaskDialogResult.Ok); }
            catch { /* ignored - dialog cannot be overridden */ }
        }

        /// <summary>Locates a parameter column in the live Excel sheet by header and returns its 1-based column index, or -1 if absent.</summary>
        private static int ResolveLiveParamCol(string? name, ref QaWorksheetFrame f)
        {
            if (string.IsNullOrWhiteSpace(name)) return -1;
            for (int c = 5; c <= f.lastCol; c++)
                if (string.Equals(f.ws.Cell(1, c).GetString().Trim(), name, StringComparison.OrdinalIgnoreCase)) return c;
            return -1;
        }

        /// <summary>Reads the live document's current value for the element(/type) identified by the given UniqueId and parameter name.</summary>
        private static string? ReadLiveElementParam(string? uid, string? pName, ref QaLiveDocFrame f)
        {
            if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(pName)) return null;
            var el = f.doc.GetElement(uid);
            var p = el?.LookupParameter(pName);
            if (p == null && el != null && el.GetTypeId() != ElementId.InvalidElementId)
            {
                p = f.doc.GetElement(el.GetTypeId())?.LookupParameter(pName);
            }
            if (p == null) return null;
            return p.StorageType == StorageType.String ? (p.AsString() ?? string.Empty) : p.AsValueString();
        }

        /// <summary>Maps a Revit spec type id to the DATATYPE keyword of a shared parameter file, or an empty string if unsupported.</summary>
        internal static string MapSpecTypeIdToSharedFileDataType(string specTypeId)
        {
            if (specTypeId.IndexOf("length", StringComparison.OrdinalIgnoreCase) >= 0) return "LENGTH";
            if (specTypeId.IndexOf("string.text", StringComparison.OrdinalIgnoreCase) >= 0 || specTypeId.IndexOf(":text", StringComparison.OrdinalIgnoreCase) >= 0) return "TEXT";
            if (specTypeId.IndexOf("yesno", StringComparison.OrdinalIgnoreCase) >= 0) return "YESNO";
            if (specTypeId.IndexOf("angle", StringComparison.OrdinalIgnoreCase) >= 0) return "ANGLE";
            if (specTypeId.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0) return "MATERIAL";
            if (specTypeId.IndexOf("area", StringComparison.OrdinalIgnoreCase) >= 0) return "AREA";
            if (specTypeId.IndexOf("integer", StringComparison.OrdinalIgnoreCase) >= 0) return "INTEGER";
            if (specTypeId.IndexOf("number", StringComparison.OrdinalIgnoreCase) >= 0) return "NUMBER";
            return string.Empty;
        }

        private async Task<string> HandleRequestAsync(string requestJson, CancellationToken ct)
        {
            try
            {
                var rootObj = JsonNode.Parse(requestJson)?.AsObject();
                var tool = rootObj?["tool"]?.GetValue<string>() ?? string.Empty;
                var argsObj = rootObj?["arguments"]?.AsObject() ?? new JsonObject();

                object? resultPayload = tool switch
                {
                    "tools/list" => ToolNames,
                    "revitops_get_status" => await HandleGetStatusAsync(ct),
                    "revitops_open_document" => await HandleOpenDocumentAsync(argsObj, ct),
                    "revitops_export_3d_view_png" => await HandleExport3dViewPngAsync(argsObj, ct),
                    "revitops_run_model_health_and_isolate_png" => await HandleModelHealthAndIsolateAsync(argsObj, ct),
                    "revitops_run_excel_sync_roundtrip" => await HandleExcelSyncRoundtripAsync(argsObj, ct),
                    "revitops_run_deliverables_export" => await HandleDeliverablesExportAsync(argsObj, ct),
                    "revitops_capture_ui_pngs" => await HandleCaptureUiPngsAsync(argsObj, ct),
                    "revitops_qa_module1" => await HandleQaModule1Async(argsObj, ct),
                    "revitops_trigger_undo" => await HandleTriggerUndoAsync(ct),
                    "revitops_read_parameter" => await HandleReadParameterAsync(argsObj, ct),
                    "revitops_qa_module2" => await HandleQaModule2Async(argsObj, ct),
                    "revitops_qa_module3" => await HandleQaModule3Async(argsObj, ct),
                    "revitops_qa_batch_rfa" => await HandleQaBatchRfaAsync(argsObj, ct),
                    "revitops_qa_module4_licensing" => await HandleQaModule4LicensingAsync(argsObj, ct),
                    _ => throw new InvalidOperationException($"Unknown RevitOps MCP tool '{tool}'."),
                };

                return JsonSerializer.Serialize(new { ok = true, tool, result = resultPayload }, JsonOpts);
            }
            catch (Exception ex)
            {
                App.WriteDiagnosticLog($"LocalMcpPipeBridge tool error: {ex}");
                return JsonSerializer.Serialize(new { ok = false, error = ex.Message, detail = ex.ToString() }, JsonOpts);
            }
        }

        private async Task<object?> HandleGetStatusAsync(CancellationToken ct)
        {
            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            var licSvc = _services.GetRequiredService<ILicenseService>();
            var guardrails = _services.GetRequiredService<RevitOps.Revit.Modules.ModelHealth.CadGuardrailsManager>();
            LicenseStatus licenseStatus = licSvc.CurrentStatus;

            return await dispatcher.DispatchAsync(ctx =>
            {
                var rCtx = (RevitExecutionContext)ctx;
                Document? doc = rCtx.ActiveDocument;
                int elementCount = 0, sheetCount = 0, warningCount = 0, viewCount = 0;
                if (doc != null)
                {
                    elementCount = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
                    sheetCount = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Count(s => !s.IsPlaceholder);
                    warningCount = doc.GetWarnings().Count;
                    viewCount = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Count(v => !v.IsTemplate);
                }
                return new
                {
                    revitVersion = rCtx.RevitVersionNumber,
                    runtimeVersion = Environment.Version.ToString(),
                    assemblyLoadContext = "NetFramework48",
                    isIsolatedAlc = false,
                    hasActiveDocument = doc != null,
                    documentTitle = doc?.Title,
                    documentPath = doc?.PathName,
                    elementCount,
                    sheetCount,
                    warningCount,
                    view3dCount = viewCount,
                    codePage1252Available = Encoding.GetEncoding(1252).CodePage == 1252,
                    licenseMode = licenseStatus.Mode.ToString(),
                    guardrailsEnabled = guardrails.CurrentPolicy.Enabled
                };
            }, ct).ConfigureAwait(false);
        }

        private async Task<object?> HandleExport3dViewPngAsync(JsonObject args, CancellationToken ct)
        {
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_McpOutputs");
            string filePrefix = args["filePrefix"]?.GetValue<string>() ?? "01_model_3d_overview";
            int pixelSize = args["pixelSize"]?.GetValue<int>() ?? 1600;
            string? viewNameFilter = args["viewName"]?.GetValue<string>();

            Directory.CreateDirectory(outputDir);
            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();

            return await dispatcher.DispatchAsync(ctx =>
            {
                var rCtx = (RevitExecutionContext)ctx;
                Document doc = rCtx.RequireActiveDocument();

                var allViews = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                    .Cast<View3D>().Where(v => !v.IsTemplate).ToList();

                View3D? targetView = null;
                if (!string.IsNullOrWhiteSpace(viewNameFilter))
                {
                    targetView = allViews.FirstOrDefault(v => v.Name.Equals(viewNameFilter, StringComparison.OrdinalIgnoreCase));
                }

                if (targetView == null)
                {
                    targetView = allViews.FirstOrDefault(v => v.Name.Equals("{3D}", StringComparison.OrdinalIgnoreCase))
                                 ?? allViews.FirstOrDefault(v => !v.IsPerspective)
                                 ?? allViews.FirstOrDefault();
                }

                if (targetView == null)
                    throw new InvalidOperationException("No non-template 3D view found in active document.");

                string imagePath = ExportViewToPng(doc, targetView, outputDir, filePrefix, pixelSize);
                return new { viewName = targetView.Name, viewId = targetView.Id.Value, pngPath = imagePath, fileBytes = File.Exists(imagePath) ? new FileInfo(imagePath).Length : 0L };
            }, ct).ConfigureAwait(false);
        }

        private async Task<object?> HandleModelHealthAndIsolateAsync(JsonObject args, CancellationToken ct)
        {
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_McpOutputs");
            int pixelSize = args["pixelSize"]?.GetValue<int>() ?? 1600;
            Directory.CreateDirectory(outputDir);

            var modelHealth = _services.GetRequiredService<IModelHealthService>();
            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();

            ModelHealthSnapshot snapshot = await modelHealth.AnalyzeActiveDocumentAsync(null, ct).ConfigureAwait(false);

            string htmlPath = await modelHealth.ExportHealthSnapshotAsync(snapshot, outputDir, true, true, ct).ConfigureAwait(false);

            var targetWarning = snapshot.Warnings
                .OrderByDescending(w => w.Severity)
                .FirstOrDefault(w => w.FailingElementIds.Count > 0);

            string? isolatedPngPath = null;
            string? isolatedWarningDesc = null;
            int isolatedElementCount = 0;

            if (targetWarning != null)
            {
                var idsToIsolate = targetWarning.FailingElementIds.Concat(targetWarning.AdditionalElementIds).Distinct().ToList();
                bool isolated = await modelHealth.IsolateElementsInQaViewAsync(idsToIsolate, 3.0, ct).ConfigureAwait(false);
                if (isolated)
                {
                    isolatedWarningDesc = targetWarning.Description;
                    isolatedElementCount = idsToIsolate.Count;
                    isolatedPngPath = await dispatcher.DispatchAsync(ctx =>
                    {
                        var rCtx = (RevitExecutionContext)ctx;
                        Document doc = rCtx.RequireActiveDocument();
                        View3D? qaView = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                            .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name.Equals(RevitOps.Revit.Modules.ModelHealth.RevitModelHealthService.QaViewName, StringComparison.OrdinalIgnoreCase));
                        if (qaView == null) return null;
                        return ExportViewToPng(doc, qaView, outputDir, "02_qa_warning_isolated_3d", pixelSize);
                    }, ct).ConfigureAwait(false);
                }
            }

            return new
            {
                documentTitle = snapshot.DocumentTitle,
                totalWarnings = snapshot.TotalWarnings,
                criticalWarnings = snapshot.CriticalWarnings,
                moderateWarnings = snapshot.ModerateWarnings,
                benignWarnings = snapshot.BenignWarnings,
                importedCadCount = snapshot.ImportedCadCount,
                linkedCadCount = snapshot.LinkedCadCount,
                unplacedRoomCount = snapshot.UnplacedRoomCount,
                oversizedFamilyCount = snapshot.OversizedFamilyCount,
                htmlSnapshotPath = htmlPath,
                isolatedWarningDescription = isolatedWarningDesc,
                isolatedElementCount = isolatedElementCount,
                isolatedQaPngPath = isolatedPngPath
            };
        }

        private async Task<object?> HandleExcelSyncRoundtripAsync(JsonObject args, CancellationToken ct)
        {
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_McpOutputs");
            Directory.CreateDirectory(outputDir);
            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            var presetStore = _services.GetRequiredService<IExportPresetStore>();

            var licenseService = _services.GetRequiredService<ILicenseService>();
            var syncService = new RevitOps.Revit.Modules.ParameterSync.RevitParameterSyncService(dispatcher, licenseService, presetStore);

            var sources = await syncService.ListAvailableSourcesAsync(ct).ConfigureAwait(false);
            var chosen = sources.FirstOrDefault(s => s.Kind == RevitOps.Core.Models.ParameterSync.SyncSourceKind.Schedule && s.EstimatedElementCount > 0 && s.EstimatedElementCount <= 200)
                         ?? sources.FirstOrDefault(s => s.EstimatedElementCount > 0)
                         ?? throw new InvalidOperationException("No populated schedules or categories found.");

            var profile = new RevitOps.Core.Models.ParameterSync.SyncLinkProfile(
                "mcp-live-roundtrip", "MCP Live Round-Trip", chosen.Kind, chosen.Id, chosen.DisplayName, true, true, Array.Empty<string>(), null);

            string xlsxPath = Path.Combine(outputDir, "revitops_live_export.xlsx");
            await syncService.ExportToExcelAsync(profile, xlsxPath, ct).ConfigureAwait(false);

            string editedParam = string.Empty;
            string originalVal = string.Empty;

            using (var wb = new ClosedXML.Excel.XLWorkbook(xlsxPath))
            {
                var ws = wb.Worksheets.First(s => !s.Name.StartsWith("_", StringComparison.Ordinal));
                int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 4;
                int editableCol = -1;
                for (int c = 5; c <= lastCol; c++)
                {
                    if (ws.Cell(1, c).GetString().Equals("Comments", StringComparison.OrdinalIgnoreCase) && !ws.Cell(2, c).Style.Protection.Locked)
                    {
                        editableCol = c; break;
                    }
                }
                if (editableCol < 0)
                {
                    for (int c = 5; c <= lastCol; c++)
                    {
                        if (!ws.Cell(2, c).Style.Protection.Locked)
                        {
                            editableCol = c; break;
                        }
                    }
                }

                if (editableCol > 0)
                {
                    int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
                    if (lastRow >= 2)
                    {
                        editedParam = ws.Cell(1, editableCol).GetString();
                        originalVal = ws.Cell(2, editableCol).GetString();
                        ws.Cell(2, editableCol).Value = "RevitOps_MCP_Verified_2027";
                    }
                }
                wb.Save();
            }

            var diffReport = await syncService.PreviewImportDiffAsync(xlsxPath, profile, ct).ConfigureAwait(false);
            RevitOps.Core.Models.ParameterSync.ParameterCommitReport? commitReport = null;
            if (diffReport.ValidChangeCount > 0)
            {
                string auditDir = Path.Combine(outputDir, "ExcelAudit");
                commitReport = await syncService.CommitApprovedDiffsAsync(diffReport, auditDir, ct).ConfigureAwait(false);
            }

            return new
            {
                sourceName = chosen.DisplayName,
                sourceEstimatedElements = chosen.EstimatedElementCount,
                xlsxPath,
                editedParameter = editedParam,
                originalValue = originalVal,
                newValue = "RevitOps_MCP_Verified_2027",
                diffValidCount = diffReport.ValidChangeCount,
                diffBlockedCount = diffReport.BlockedCount,
                diffUnchangedCount = diffReport.UnchangedCount,
                committedApplied = commitReport?.TotalApplied ?? 0,
                jsonAuditPath = commitReport?.JsonAuditPath,
                csvAuditPath = commitReport?.CsvAuditPath
            };
        }

        private async Task<object?> HandleDeliverablesExportAsync(JsonObject args, CancellationToken ct)
        {
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_McpOutputs", "Deliverables");
            int maxSheets = args["maxSheets"]?.GetValue<int>() ?? 2;
            Directory.CreateDirectory(outputDir);

            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            var licenseService = _services.GetRequiredService<ILicenseService>();
            var exportService = new RevitOps.Revit.Modules.Deliverables.RevitDeliverablesExportService(dispatcher, licenseService);

            var sheetSets = await exportService.ListSheetSetsAsync(ct).ConfigureAwait(false);
            var availableSheets = await exportService.ListSheetsAsync(null, ct).ConfigureAwait(false);
            var selected = availableSheets.Take(Math.Max(1, maxSheets)).ToList();

            var preset = new RevitOps.Core.Models.Deliverables.DeliverablesExportPreset(
                "mcp-live-iso19650",
                "MCP Live ISO 19650 PDF",
                outputDir,
                "{ProjectNumber|PRJ}-{Originator|ARC}-{SheetNumber}-{Revision|P01}-{SheetName}",
                true, false, false, true, false, false, true, null, null);

            RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary? summary = null;
            if (selected.Count > 0)
            {
                summary = await exportService.ExecuteBatchExportAsync(
                    preset, selected.Select(s => s.SheetId).ToList(), null, ct).ConfigureAwait(false);
            }

            return new
            {
                sheetSetCount = sheetSets.Count,
                totalSheetCount = availableSheets.Count,
                exportedSheetCount = selected.Count,
                totalSucceeded = summary?.TotalSucceeded ?? 0,
                totalFailed = summary?.TotalFailed ?? 0,
                sheets = selected.Select(s => new { s.SheetNumber, s.SheetName, s.DetectedPaperSize, s.WidthMm, s.HeightMm, s.IsLandscape }).ToList(),
                results = summary?.Results.Select(r => new { r.SheetNumber, format = r.Format.ToString(), r.Succeeded, r.OutputFilePath, r.DetectedPaperInfo, r.Message, exists = File.Exists(r.OutputFilePath), bytes = File.Exists(r.OutputFilePath) ? new FileInfo(r.OutputFilePath).Length : 0L }).ToList()
            };
        }

        private async Task<object?> HandleCaptureUiPngsAsync(JsonObject args, CancellationToken ct)
        {
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_McpOutputs", "UI");
            Directory.CreateDirectory(outputDir);

            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            var healthService = _services.GetRequiredService<IModelHealthService>();
            var snapshot = await healthService.AnalyzeActiveDocumentAsync(null, ct).ConfigureAwait(false);

            var capturedFiles = new System.Collections.Generic.Dictionary<string, string>();

            await dispatcher.DispatchAsync(_ =>
            {
                RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(RevitOps.Revit.UI.Themes.AppTheme.Dark);

                var healthVm = _services.GetRequiredService<RevitOps.Revit.UI.ViewModels.ModelHealthViewModel>();
                var healthWin = new RevitOps.Revit.UI.Views.ModelHealthWindow(healthVm);
                capturedFiles["modelHealthDark"] = RenderWindowToPng(healthWin, Path.Combine(outputDir, "05_ui_model_health_dark.png"), 1120, 740, () =>
                {
                    healthVm.DocumentTitle = snapshot.DocumentTitle;
                    healthVm.TotalWarnings = snapshot.TotalWarnings;
                    healthVm.CriticalWarnings = snapshot.CriticalWarnings;
                    healthVm.ModerateWarnings = snapshot.ModerateWarnings;
                    healthVm.BenignWarnings = snapshot.BenignWarnings;
                    healthVm.ImportedCadCount = snapshot.ImportedCadCount;
                    healthVm.LinkedCadCount = snapshot.LinkedCadCount;
                    healthVm.UnplacedRoomCount = snapshot.UnplacedRoomCount;
                    healthVm.OversizedFamilyCount = snapshot.OversizedFamilyCount;
                    healthVm.StatusMessage = $"Live Revit 2027 Audit: {snapshot.TotalWarnings} warnings ({snapshot.CriticalWarnings} critical).";
                    foreach (var w in snapshot.Warnings.Take(25))
                        healthVm.FilteredWarnings.Add(new RevitOps.Revit.UI.ViewModels.WarningRowItem(w));
                });

                var deliveryVm = _services.GetRequiredService<RevitOps.Revit.UI.ViewModels.DeliverablesExportViewModel>();
                var deliveryWin = new RevitOps.Revit.UI.Views.DeliverablesExportWindow(deliveryVm);
                capturedFiles["deliverablesDark"] = RenderWindowToPng(deliveryWin, Path.Combine(outputDir, "06_ui_deliverables_dark.png"), 1120, 740);

                RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(RevitOps.Revit.UI.Themes.AppTheme.Light);
                var paramVm = _services.GetRequiredService<RevitOps.Revit.UI.ViewModels.ParameterSyncViewModel>();
                var paramWin = new RevitOps.Revit.UI.Views.ParameterSyncWindow(paramVm);
                capturedFiles["parameterSyncLight"] = RenderWindowToPng(paramWin, Path.Combine(outputDir, "07_ui_parameter_sync_light.png"), 1120, 740);
                RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(RevitOps.Revit.UI.Themes.AppTheme.Dark);

                var licVm = _services.GetRequiredService<RevitOps.Revit.UI.ViewModels.LicenseSettingsViewModel>();
                var licWin = new RevitOps.Revit.UI.Views.LicenseSettingsWindow(licVm);
                capturedFiles["licenseDark"] = RenderWindowToPng(licWin, Path.Combine(outputDir, "08_ui_license_dark.png"), 760, 620);
            }, ct).ConfigureAwait(false);

            return new { capturedFiles };
        }

        private async Task<object?> HandleOpenDocumentAsync(JsonObject args, CancellationToken ct)
        {
            string filePath = args["filePath"]?.GetValue<string>() ?? throw new ArgumentException("filePath is required.");
            if (!File.Exists(filePath)) throw new FileNotFoundException($"Revit model not found: '{filePath}'.", filePath);
            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            return await dispatcher.DispatchAsync(ctx =>
            {
                var rCtx = (RevitExecutionContext)ctx;
                UIApplication uiApp = rCtx.UiApplication;
                Document? previousDoc = rCtx.ActiveDocument;
                // Headless (non-interactive) MCP callers can't acknowledge a modal dialog (e.g. "missing
                // units format" when opening older docs); dismiss any showing default rather than hang here.
                void DismissAnyShowingDialog(object? dialogSender, Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs dialogArgs)
                {
                    try { dialogArgs.OverrideResult((int)Autodesk.Revit.UI.TaskDialogResult.Ok); } catch { /* default already applied */ }
                }
                uiApp.DialogBoxShowing += DismissAnyShowingDialog;
                try
                {
                    var uiDoc = uiApp.OpenAndActivateDocument(filePath);
                    Document doc = uiDoc.Document;
                    if (previousDoc != null && !string.Equals(previousDoc.PathName, doc.PathName, StringComparison.OrdinalIgnoreCase))
                    {
                        try { previousDoc.Close(false); } catch { }
                    }
                    return new 
                    { 
                        documentTitle = doc.Title, 
                        documentPath = doc.PathName,
                        isReadOnly = doc.IsReadOnly,
                        warningCount = doc.GetWarnings().Count,
                        sheetCount = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Count(s => !s.IsPlaceholder)
                    };
                }
                finally
                {
                    uiApp.DialogBoxShowing -= DismissAnyShowingDialog;
                }
            }, ct).ConfigureAwait(false);
        }

        private async Task<object?> HandleTriggerUndoAsync(CancellationToken ct)
        {
            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            return await dispatcher.DispatchAsync(ctx =>
            {
                var rCtx = (RevitExecutionContext)ctx;
                const int UNDO_COMMAND_ID = 33032;
                var cmdId = RevitCommandId.LookupPostableCommandId((PostableCommand)UNDO_COMMAND_ID);
                bool posted = cmdId != null && rCtx.UiApplication.CanPostCommand(cmdId);
                if (posted) rCtx.UiApplication.PostCommand(cmdId!);
                return new { posted };
            }, ct).ConfigureAwait(false);
        }

        private async Task<object?> HandleReadParameterAsync(JsonObject args, CancellationToken ct)
        {
            string uniqueId = args["uniqueId"]?.GetValue<string>() ?? string.Empty;
            long elementId = args["elementId"]?.GetValue<long>() ?? 0;
            string parameterName = args["parameterName"]?.GetValue<string>() ?? string.Empty;

            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            return await dispatcher.DispatchAsync<object>(ctx =>
            {
                var doc = ((RevitExecutionContext)ctx).RequireActiveDocument();
                Element? el = !string.IsNullOrWhiteSpace(uniqueId) ? doc.GetElement(uniqueId) : null;
                if (el == null) el = elementId > 0 ? doc.GetElement(new ElementId(elementId)) : null;
                if (el == null) return new { found = false, value = (string?)null };

                var param = el.LookupParameter(parameterName);
                if (param == null)
                {
                    var typeId = el.GetTypeId();
                    if (typeId != ElementId.InvalidElementId)
                    {
                        var typeEl = doc.GetElement(typeId);
                        param = typeEl?.LookupParameter(parameterName);
                    }
                }
                return new
                {
                    found = param != null,
                    elementId = el.Id.Value,
                    uniqueId = el.UniqueId,
                    parameterName,
                    value = param == null ? null : param.StorageType == StorageType.String ? (param.AsString() ?? string.Empty) : (param.AsValueString() ?? string.Empty)
                };
            }, ct).ConfigureAwait(false);
        }

        private async Task<object?> HandleQaModule1Async(JsonObject args, CancellationToken ct)
        {
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_QA", "Module1");
            string sourceHint = args["sourceHint"]?.GetValue<string>() ?? string.Empty;
            bool captureUi = args["captureUi"]?.GetValue<bool>() ?? true;
            string uiPrefix = args["uiPrefix"]?.GetValue<string>() ?? "m1";
            Directory.CreateDirectory(outputDir);

            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            var presetStore = _services.GetRequiredService<IExportPresetStore>();
            var shellLauncher = _services.GetRequiredService<IShellLauncher>();
            var licenseService = _services.GetRequiredService<ILicenseService>();
            var syncService = new RevitOps.Revit.Modules.ParameterSync.RevitParameterSyncService(dispatcher, licenseService, presetStore);

            // --- Source discovery + selection ---
            var sources = await syncService.ListAvailableSourcesAsync(ct).ConfigureAwait(false);
            RevitOps.Core.Models.ParameterSync.SyncSourceDescriptor? chosen = null;
            if (!string.IsNullOrWhiteSpace(sourceHint))
            {
                chosen = sources.FirstOrDefault(s => s.EstimatedElementCount > 0
                    && (s.DisplayName.IndexOf(sourceHint, StringComparison.OrdinalIgnoreCase) >= 0
                        || s.Id.IndexOf(sourceHint, StringComparison.OrdinalIgnoreCase) >= 0));
            }
            chosen ??= sources.FirstOrDefault(s => s.Kind == RevitOps.Core.Models.ParameterSync.SyncSourceKind.Schedule && s.EstimatedElementCount >= 3 && s.EstimatedElementCount <= 300)
                    ?? sources.FirstOrDefault(s => s.EstimatedElementCount >= 2)
                    ?? sources.FirstOrDefault(s => s.EstimatedElementCount > 0)
                    ?? throw new InvalidOperationException("No populated schedules or categories found.");

            var profile = new RevitOps.Core.Models.ParameterSync.SyncLinkProfile(
                "qa_" + uiPrefix, "QA " + chosen.DisplayName, chosen.Kind, chosen.Id, chosen.DisplayName, true, true, Array.Empty<string>(), null);

            // --- Capture + export ---
            var snapshot = await syncService.CaptureSnapshotAsync(profile, ct).ConfigureAwait(false);
            string xlsxPath = Path.Combine(outputDir, uiPrefix + "_export.xlsx");
            await syncService.ExportToExcelAsync(profile, xlsxPath, ct).ConfigureAwait(false);

            // Select columns to inject: a writable text parameter (prefer "Comments", then "Mark"),
            // a read-only parameter (prefer area/volume) and a writable numeric parameter.
            var writableCol = snapshot.Columns.FirstOrDefault(c => !c.IsReadOnly && !c.IsTypeParameter && c.ValueType == RevitOps.Core.Models.ParameterSync.ParameterValueType.Text && c.ParameterName.Equals("Comments", StringComparison.OrdinalIgnoreCase))
                          ?? snapshot.Columns.FirstOrDefault(c => !c.IsReadOnly && !c.IsTypeParameter && c.ValueType == RevitOps.Core.Models.ParameterSync.ParameterValueType.Text && c.ParameterName.Equals("Mark", StringComparison.OrdinalIgnoreCase))
                          ?? snapshot.Columns.FirstOrDefault(c => !c.IsReadOnly && !c.IsTypeParameter && c.ValueType == RevitOps.Core.Models.ParameterSync.ParameterValueType.Text)
                          ?? snapshot.Columns.FirstOrDefault(c => !c.IsReadOnly && c.ValueType == RevitOps.Core.Models.ParameterSync.ParameterValueType.Text);
            var readOnlyCol = snapshot.Columns.FirstOrDefault(c => c.IsReadOnly && (c.ParameterName.Equals("Area", StringComparison.OrdinalIgnoreCase) || c.ParameterName.Equals("Volume", StringComparison.OrdinalIgnoreCase) || c.ParameterName.IndexOf("Area", StringComparison.OrdinalIgnoreCase) >= 0 || c.ParameterName.IndexOf("Fläche", StringComparison.OrdinalIgnoreCase) >= 0 || c.ParameterName.IndexOf("面積", StringComparison.OrdinalIgnoreCase) >= 0))
                          ?? snapshot.Columns.FirstOrDefault(c => c.IsReadOnly);
            var numberCol = snapshot.Columns.FirstOrDefault(c => !c.IsReadOnly && !c.IsTypeParameter && c.ValueType == RevitOps.Core.Models.ParameterSync.ParameterValueType.RealNumber)
                          ?? snapshot.Columns.FirstOrDefault(c => !c.IsReadOnly && c.ValueType == RevitOps.Core.Models.ParameterSync.ParameterValueType.RealNumber)
                          ?? snapshot.Columns.FirstOrDefault(c => !c.IsReadOnly && c.ValueType == RevitOps.Core.Models.ParameterSync.ParameterValueType.WholeNumber);

            // --- Inject edits directly into the exported workbook's data rows (deterministic; no UI automation) ---
            string? approvedParamName = null;
            long approvedElementId = 0;
            string approvedUniqueId = string.Empty;
            string? approvedOriginalValue = null;
            long unapprovedElementId = 0;
            string unapprovedUniqueId = string.Empty;
            string? unapprovedOriginalValue = null;
            string? readOnlyParamName = null;
            string? typeMismatchParamName = null;

            using (var wb = new ClosedXML.Excel.XLWorkbook(xlsxPath))
            {
                var ws = wb.Worksheets.First(s => !s.Name.StartsWith("_", StringComparison.Ordinal));
                int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 4;
                int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
                var frame = new QaWorksheetFrame { ws = ws, lastCol = lastCol };

                // (a) approved edit on row 2
                int approvedCol = ResolveLiveParamCol(writableCol?.ParameterName, ref frame);
                if (approvedCol > 0 && lastRow >= 2)
                {
                    approvedParamName = writableCol!.ParameterName;
                    approvedElementId = Convert.ToInt64(Math.Round(ws.Cell(2, 1).Value.IsNumber ? ws.Cell(2, 1).GetDouble() : long.Parse(ws.Cell(2, 1).GetString(), System.Globalization.CultureInfo.InvariantCulture)));
                    approvedUniqueId = ws.Cell(2, 2).GetString();
                    approvedOriginalValue = ws.Cell(2, approvedCol).GetString();
                    ws.Cell(2, approvedCol).Value = "MinoNor_QA_Verified_2027";

                    // (b) unapproved edit on row 3: same parameter, deliberately skipped in the diff check below
                    if (lastRow >= 3)
                    {
                        unapprovedElementId = Convert.ToInt64(Math.Round(ws.Cell(3, 1).Value.IsNumber ? ws.Cell(3, 1).GetDouble() : long.Parse(ws.Cell(3, 1).GetString(), System.Globalization.CultureInfo.InvariantCulture)));
                        unapprovedUniqueId = ws.Cell(3, 2).GetString();
                        unapprovedOriginalValue = ws.Cell(3, approvedCol).GetString();
                        ws.Cell(3, approvedCol).Value = "MinoNor_QA_Unapproved_Skip";
                    }
                }

                // (c) read-only edit: first non-empty data cell of the chosen read-only param column (round-trip should block/error)
                int readOnlyColLive = ResolveLiveParamCol(readOnlyCol?.ParameterName, ref frame);
                if (readOnlyColLive > 0 && lastRow >= 2)
                {
                    for (int r = 2; r <= Math.Min(lastRow, 20); r++)
                    {
                        if (!string.IsNullOrWhiteSpace(ws.Cell(r, readOnlyColLive).GetString()))
                        {
                            readOnlyParamName = readOnlyCol!.ParameterName;
                            ws.Cell(r, readOnlyColLive).Value = "999999";
                            break;
                        }
                    }
                }

                // (d) type-invalid edit (numeric param receiving text): first writable data cell of the numeric column
                int numberColLive = ResolveLiveParamCol(numberCol?.ParameterName, ref frame);
                if (numberColLive > 0 && lastRow >= 2)
                {
                    for (int r = 2; r <= Math.Min(lastRow, 20); r++)
                    {
                        string rowUid = ws.Cell(r, 2).GetString();
                        var sourceRow = snapshot.Rows.FirstOrDefault(sr => sr.UniqueId == rowUid);
                        if (sourceRow != null && sourceRow.Parameters.TryGetValue(numberCol!.ParameterName, out var cell) && !cell.IsReadOnly)
                        {
                            typeMismatchParamName = numberCol.ParameterName;
                            ws.Cell(r, numberColLive).Value = "TBD";
                            break;
                        }
                    }
                }

                wb.Save();
            }

            // --- Preview import diff + (optional) UI capture + commit ---
            var diffReport = await syncService.PreviewImportDiffAsync(xlsxPath, profile, ct).ConfigureAwait(false);
            if (unapprovedElementId > 0 && approvedParamName != null)
            {
                // mark every diff row for this element/parameter as skipped, so CommitApprovedDiffsAsync won't apply them
                foreach (var item in diffReport.Items)
                {
                    if (item.ElementId == unapprovedElementId && item.ParameterName.Equals(approvedParamName, StringComparison.OrdinalIgnoreCase))
                        item.IsApproved = false;
                }
            }

            int readOnlyCaught = diffReport.Items.Count(i => i.ValidationStatus == RevitOps.Core.Models.ParameterSync.DiffValidationStatus.ReadOnly && !i.IsApproved);
            int typeMismatchCaught = diffReport.Items.Count(i => (i.ValidationStatus == RevitOps.Core.Models.ParameterSync.DiffValidationStatus.TypeMismatch || i.ValidationStatus == RevitOps.Core.Models.ParameterSync.DiffValidationStatus.UnitParseError) && !i.IsApproved);
            int validCount = diffReport.ValidChangeCount;
            int approvedCount = diffReport.Items.Count(i => i.IsApproved);

            var uiPngs = new Dictionary<string, string>();
            if (captureUi)
            {
                await dispatcher.DispatchAsync(_ =>
                {
                    foreach (var theme in new[] { RevitOps.Revit.UI.Themes.AppTheme.Dark, RevitOps.Revit.UI.Themes.AppTheme.Light })
                    {
                        RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(theme);
                        string tLabel = theme == RevitOps.Revit.UI.Themes.AppTheme.Dark ? "dark" : "light";

                        var paramVm = new RevitOps.Revit.UI.ViewModels.ParameterSyncViewModel(syncService, licenseService, presetStore, shellLauncher);
                        foreach (var s in sources) paramVm.AvailableSources.Add(s);
                        paramVm.SelectedSource = chosen;
                        paramVm.ProfileName = profile.Name;
                        paramVm.ExportXlsxPath = xlsxPath;
                        paramVm.ImportXlsxPath = xlsxPath;
                        paramVm.LastExportedXlsxPath = xlsxPath;
                        // populate the diff rows directly via the view model's private members
                        var allRowsField = typeof(RevitOps.Revit.UI.ViewModels.ParameterSyncViewModel).GetField("_allDiffRows", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        typeof(RevitOps.Revit.UI.ViewModels.ParameterSyncViewModel).GetField("_currentDiffReport", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(paramVm, diffReport);
                        if (allRowsField?.GetValue(paramVm) is System.Collections.Generic.List<RevitOps.Revit.UI.ViewModels.ParameterDiffRowViewModel> all)
                        {
                            all.Clear();
                            foreach (var item in diffReport.Items)
                                all.Add(new RevitOps.Revit.UI.ViewModels.ParameterDiffRowViewModel(item, () => { }));
                        }
                        typeof(RevitOps.Revit.UI.ViewModels.ParameterSyncViewModel).GetMethod("RecalculateSummaryCounters", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(paramVm, null);
                        typeof(RevitOps.Revit.UI.ViewModels.ParameterSyncViewModel).GetMethod("ApplyDiffFilter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(paramVm, null);
                        paramVm.StatusMessage = $"Diff ready for '{diffReport.DocumentTitle}': {diffReport.ValidChangeCount} valid change(s), {diffReport.BlockedCount} blocked error(s), {diffReport.UnchangedCount} unchanged.";

                        // capture both tabs per theme: tab 0 = Export (default), tab 1 = Import Diff
                        paramVm.SelectedTabIndex = 0;
                        var exportTabWindow = new RevitOps.Revit.UI.Views.ParameterSyncWindow(paramVm);
                        uiPngs["export_" + tLabel] = RenderWindowToPng(exportTabWindow, Path.Combine(outputDir, uiPrefix + "_sync_export_" + tLabel + ".png"), 1180, 760, scale: 1.5);

                        paramVm.SelectedTabIndex = 1;
                        var diffTabWindow = new RevitOps.Revit.UI.Views.ParameterSyncWindow(paramVm);
                        uiPngs["diff_" + tLabel] = RenderWindowToPng(diffTabWindow, Path.Combine(outputDir, uiPrefix + "_sync_diff_" + tLabel + ".png"), 1180, 760, scale: 1.5);
                    }
                    RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(RevitOps.Revit.UI.Themes.AppTheme.Dark);
                }, ct).ConfigureAwait(false);
            }

            string auditOut = Path.Combine(outputDir, "AuditReports");
            var commitReport = await syncService.CommitApprovedDiffsAsync(diffReport, auditOut, ct).ConfigureAwait(false);

            // --- Read back live document values for the two edited cells ---
            var (liveApprovedValue, liveUnapprovedValue) = await dispatcher.DispatchAsync(ctx =>
            {
                var doc = ((RevitExecutionContext)ctx).RequireActiveDocument();
                var frame = new QaLiveDocFrame { doc = doc };
                return (
                    ReadLiveElementParam(approvedUniqueId, approvedParamName, ref frame),
                    ReadLiveElementParam(unapprovedUniqueId, approvedParamName, ref frame));
            }, ct).ConfigureAwait(false);

            return new
            {
                documentTitle = snapshot.DocumentTitle,
                availableSourceCount = sources.Count,
                chosenSource = chosen.DisplayName,
                rowCount = snapshot.Rows.Count,
                columnCount = snapshot.Columns.Count,
                xlsxPath,
                xlsxBytes = File.Exists(xlsxPath) ? new FileInfo(xlsxPath).Length : 0L,
                // edit 1: approved
                approvedElementId,
                approvedUniqueId,
                approvedParamName,
                approvedOriginalValue,
                approvedNewValue = "MinoNor_QA_Verified_2027",
                liveApprovedAfterCommit = liveApprovedValue,
                // edit 2: unapproved (skipped in diff + commit)
                unapprovedElementId,
                unapprovedOriginalValue,
                liveUnapprovedAfterCommit = liveUnapprovedValue,
                selectiveApprovalWorked = string.Equals(liveApprovedValue, "MinoNor_QA_Verified_2027", StringComparison.Ordinal)
                                         && (unapprovedElementId == 0 || string.Equals(liveUnapprovedValue ?? string.Empty, unapprovedOriginalValue ?? string.Empty, StringComparison.Ordinal)),
                // edit 3: read-only param
                readOnlyParamName,
                readOnlyCaught,
                // edit 4: type-invalid param
                typeMismatchParamName,
                typeMismatchCaught,
                // diff summary
                diffValidCount = validCount,
                diffApprovedCount = approvedCount,
                diffBlockedCount = diffReport.BlockedCount,
                diffUnchangedCount = diffReport.UnchangedCount,
                diffSampleItems = diffReport.Items.Where(i => i.ValidationStatus != RevitOps.Core.Models.ParameterSync.DiffValidationStatus.Ok).Take(12).Select(i => new { i.ElementId, i.ParameterName, i.OldValue, i.NewValue, status = i.ValidationStatus.ToString(), i.IsApproved, i.ValidationMessage }).ToList(),
                // commit
                committedApplied = commitReport.TotalApplied,
                committedFailed = commitReport.TotalFailed,
                transactionName = commitReport.TransactionName,
                jsonAuditExists = !string.IsNullOrWhiteSpace(commitReport.JsonAuditPath) && File.Exists(commitReport.JsonAuditPath!),
                csvAuditExists = !string.IsNullOrWhiteSpace(commitReport.CsvAuditPath) && File.Exists(commitReport.CsvAuditPath!),
                jsonAuditPath = commitReport.JsonAuditPath,
                csvAuditPath = commitReport.CsvAuditPath,
                uiPngs
            };
        }

        private async Task<object?> HandleQaModule2Async(JsonObject args, CancellationToken ct)
        {
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_QA", "Module2");
            int maxSheets = args["maxSheets"]?.GetValue<int>() ?? 3;
            bool exportDwg = args["exportDwg"]?.GetValue<bool>() ?? true;
            bool exportIfc = args["exportIfc"]?.GetValue<bool>() ?? false;
            bool stampRevision = args["stampRevision"]?.GetValue<bool>() ?? true;
            bool combinePdf = args["combinePdf"]?.GetValue<bool>() ?? false;
            bool captureUi = args["captureUi"]?.GetValue<bool>() ?? true;
            string uiPrefix = args["uiPrefix"]?.GetValue<string>() ?? "m2";
            string namingTemplate = args["namingTemplate"]?.GetValue<string>() ?? "{ProjectNumber|PRJ}-{Originator|BIM}-{SheetNumber}-{Revision|P01}-{SheetName}";
            Directory.CreateDirectory(outputDir);

            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            var presetStore = _services.GetRequiredService<IExportPresetStore>();
            var shellLauncher = _services.GetRequiredService<IShellLauncher>();
            var licenseService = _services.GetRequiredService<ILicenseService>();
            var exportService = new RevitOps.Revit.Modules.Deliverables.RevitDeliverablesExportService(dispatcher, licenseService);

            // --- Discovery ---
            var sheetSets = await exportService.ListSheetSetsAsync(ct).ConfigureAwait(false);
            var allSheets = await exportService.ListSheetsAsync(null, ct).ConfigureAwait(false);
            var selected = new System.Collections.Generic.List<RevitOps.Core.Models.Deliverables.SheetMetadata>();
            var distinctTemplates = allSheets
                .GroupBy(s => s.DetectedPaperSize + "_" + (s.IsLandscape ? "L" : "P"))
                .Select(g => g.First())
                .ToList();
            selected.AddRange(distinctTemplates.Take(maxSheets));
            foreach (var s in allSheets)
            {
                if (selected.Count >= maxSheets) break;
                if (!selected.Any(x => x.SheetId == s.SheetId)) selected.Add(s);
            }

            // --- Batch with full flags ---
            var preset = new RevitOps.Core.Models.Deliverables.DeliverablesExportPreset(
                "qa_" + uiPrefix + "_iso19650", "QA ISO 19650 Issue (" + uiPrefix + ")", outputDir, namingTemplate,
                true, exportDwg, exportIfc, true, combinePdf, false, true, null, "IFC4RV", 300, true, stampRevision, "MinoNor QA Issue");

            RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary? summary = null;
            if (selected.Count > 0 || exportIfc)
            {
                summary = await exportService.ExecuteBatchExportAsync(preset, selected.Select(s => s.SheetId).ToList(), null, ct).ConfigureAwait(false);
            }

            // --- Scheduled export artifacts (deterministic, headless) ---
            var schedMgr = new RevitOps.Revit.Modules.Deliverables.ScheduledExportManager(Path.Combine(outputDir, "ScheduledJob"));
            string modelPath = exportService.LastActiveDocumentPath ?? string.Empty;
            var job = new RevitOps.Core.Models.Deliverables.ScheduledExportJob(
                "nightly_" + uiPrefix, preset.Name, modelPath, null, preset,
                RevitOps.Revit.Modules.Deliverables.ScheduledExportManager.NormalizeDailyTime("23:30"), false, null, null);
            var (jobJsonPath, launcherScriptPath, registerTaskCommand) = schedMgr.CreateScheduledExportArtifacts(job);

            // --- UI capture (both themes) ---
            var uiPngs = new Dictionary<string, string>();
            if (captureUi)
            {
                await dispatcher.DispatchAsync(_ =>
                {
                    foreach (var theme in new[] { RevitOps.Revit.UI.Themes.AppTheme.Dark, RevitOps.Revit.UI.Themes.AppTheme.Light })
                    {
                        RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(theme);
                        string tLabel = theme == RevitOps.Revit.UI.Themes.AppTheme.Dark ? "dark" : "light";

                        var delVm = new RevitOps.Revit.UI.ViewModels.DeliverablesExportViewModel(exportService, presetStore, shellLauncher, licenseService);
                        foreach (var ss in sheetSets) delVm.SheetSets.Add(ss);
                        delVm.SelectedSheetSet = sheetSets.Count > 0 ? sheetSets[0] : null;
                        delVm.PresetName = preset.Name;
                        delVm.OutputDirectory = outputDir;
                        delVm.NamingTemplate = namingTemplate;
                        delVm.ExportPdf = true;
                        delVm.ExportDwg = exportDwg;
                        delVm.ExportIfc = exportIfc;
                        delVm.StampRevisionOnExport = stampRevision;
                        delVm.RevisionStampDescription = "MinoNor QA Issue";
                        delVm.ScheduledDailyTime = "23:30";

                        var takenFileNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var s in allSheets.Take(30))
                        {
                            var item = new RevitOps.Revit.UI.ViewModels.SelectableSheetItem(s, selected.Any(sel => sel.SheetId == s.SheetId));
                            item.PreviewFileName = RevitOps.Core.Engines.Iso19650NamingEngine.FormatUniqueFileName(namingTemplate, s, takenFileNames) + ".pdf";
                            delVm.Sheets.Add(item);
                        }
                        delVm.NotifySheetSelectionChanged();

                        if (summary != null)
                        {
                            foreach (var r in summary.Results) delVm.Results.Add(new RevitOps.Revit.UI.ViewModels.DeliverableResultRow(r));
                            delVm.SucceededCount = summary.TotalSucceeded;
                            delVm.FailedCount = summary.TotalFailed;
                            delVm.ProgressPercent = 100;
                            var dur = (summary.CompletedAtUtc - summary.StartedAtUtc);
                            delVm.StatusMessage = $"Batch complete in {dur.TotalSeconds:0.0}s — {summary.TotalSucceeded} succeeded, {summary.TotalFailed} failed.";
                        }

                        var win = new RevitOps.Revit.UI.Views.DeliverablesExportWindow(delVm);
                        uiPngs["deliverables_" + tLabel] = RenderWindowToPng(win, Path.Combine(outputDir, uiPrefix + "_deliverables_" + tLabel + ".png"), 1260, 830, scale: 1.5);
                    }
                    RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(RevitOps.Revit.UI.Themes.AppTheme.Dark);
                }, ct).ConfigureAwait(false);
            }

            return new
            {
                activeDocPath = modelPath,
                sheetSetCount = sheetSets.Count,
                totalSheetCount = allSheets.Count,
                distinctPaperSizesFound = allSheets.Select(s => $"{s.DetectedPaperSize} ({s.WidthMm:0}x{s.HeightMm:0}mm, {(s.IsLandscape ? "L" : "P")})").Distinct().ToList(),
                selectedSheets = selected.Select(s => new { s.SheetId, s.SheetNumber, s.SheetName, s.Revision, s.DetectedPaperSize, s.WidthMm, s.HeightMm, s.IsLandscape }).ToList(),
                totalSucceeded = summary?.TotalSucceeded ?? 0,
                totalFailed = summary?.TotalFailed ?? 0,
                results = summary?.Results.Select(r => new { r.SheetNumber, format = r.Format.ToString(), r.Succeeded, r.OutputFilePath, fileName = Path.GetFileName(r.OutputFilePath), r.DetectedPaperInfo, r.Message, warningCount = r.SuppressedWarnings.Count, suppressedWarnings = r.SuppressedWarnings, exists = File.Exists(r.OutputFilePath), bytes = File.Exists(r.OutputFilePath) ? new FileInfo(r.OutputFilePath).Length : 0L }).ToList(),
                scheduledJob = new { jobJsonPath, launcherScriptPath, registerTaskCommand, capturedDocPath = job.RevitModelPath, dailyTimeLocal = job.DailyTimeLocal, jobJsonExists = File.Exists(jobJsonPath), launcherExists = File.Exists(launcherScriptPath) },
                uiPngs
            };
        }

        private async Task<object?> HandleQaModule3Async(JsonObject args, CancellationToken ct)
        {
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_QA", "Module3");
            string uiPrefix = args["uiPrefix"]?.GetValue<string>() ?? "m3";
            bool captureUi = args["captureUi"]?.GetValue<bool>() ?? true;
            string? testGuardrailsRfaPath = args["testGuardrailsRfaPath"]?.GetValue<string>();
            Directory.CreateDirectory(outputDir);

            var modelHealth = _services.GetRequiredService<IModelHealthService>();
            var guardrails = _services.GetRequiredService<RevitOps.Revit.Modules.ModelHealth.CadGuardrailsManager>();
            var shellLauncher = _services.GetRequiredService<IShellLauncher>();
            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();

            // --- Audit + report export ---
            ModelHealthSnapshot snapshot = await modelHealth.AnalyzeActiveDocumentAsync(null, ct).ConfigureAwait(false);
            string htmlPath = await modelHealth.ExportHealthSnapshotAsync(snapshot, outputDir, true, true, ct).ConfigureAwait(false);
            string jsonPath = Path.ChangeExtension(htmlPath, ".json");

            string? isolatedPng = null;
            string? isolatedWarningDesc = null;
            int isolatedElementCount = 0;

            // --- 3D overview (prefer the default "{3D}" view, then non-perspective views) ---
            string? overviewPng = await dispatcher.DispatchAsync<string?>(ctx =>
            {
                Document doc = ((RevitExecutionContext)ctx).RequireActiveDocument();
                View3D? view = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                    .Cast<View3D>().Where(v => !v.IsTemplate)
                    .OrderByDescending(v => v.Name.Equals("{3D}", StringComparison.OrdinalIgnoreCase))
                    .ThenBy(v => v.IsPerspective)
                    .FirstOrDefault();
                if (view == null) return null;
                return ExportViewToPng(doc, view, outputDir, uiPrefix + "_3d_overview", 1600);
            }, ct).ConfigureAwait(false);

            // --- Isolate the most severe warning with the most failing elements ---
            var targetWarning = snapshot.Warnings
                .OrderByDescending(w => w.Severity)
                .ThenByDescending(w => w.FailingElementIds.Count)
                .FirstOrDefault(w => w.FailingElementIds.Count > 0);

            if (targetWarning != null)
            {
                var idsToIsolate = targetWarning.FailingElementIds.Concat(targetWarning.AdditionalElementIds).Distinct().ToList();
                if (await modelHealth.IsolateElementsInQaViewAsync(idsToIsolate, 3.0, ct).ConfigureAwait(false))
                {
                    isolatedWarningDesc = targetWarning.Description;
                    isolatedElementCount = idsToIsolate.Count;
                    isolatedPng = await dispatcher.DispatchAsync<string?>(ctx =>
                    {
                        Document doc = ((RevitExecutionContext)ctx).RequireActiveDocument();
                        View3D? qaView = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                            .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name.Equals(RevitOps.Revit.Modules.ModelHealth.RevitModelHealthService.QaViewName, StringComparison.OrdinalIgnoreCase));
                        if (qaView == null) return null;
                        return ExportViewToPng(doc, qaView, outputDir, uiPrefix + "_qa_isolated_3d", 1600);
                    }, ct).ConfigureAwait(false);
                }
            }

            // --- Guardrails: apply a strict policy temporarily, evaluate family names, optionally test a live family load ---
            GuardrailPolicy originalPolicy = guardrails.CurrentPolicy;
            object? guardrailsTest = null;
            try
            {
                GuardrailPolicy strictPolicy = originalPolicy with
                {
                    Enabled = true,
                    OnCadFullExplode = GuardrailAction.Block,
                    OnDuplicateCadImport = GuardrailAction.Warn,
                    OnNonStandardFamilyLoad = GuardrailAction.Block,
                    FamilyNameAllowedRegex = "^[A-Z]{2,4}_[A-Za-z0-9_-]+$"
                };
                await guardrails.UpdatePolicyAsync(strictPolicy, ct).ConfigureAwait(false);

                var evalBad = RevitOps.Core.Engines.FamilyLoadPolicyEvaluator.Evaluate("bad family name!!.rfa", 2097152L, strictPolicy);
                var evalGood = RevitOps.Core.Engines.FamilyLoadPolicyEvaluator.Evaluate("ARC_Door_SingleFlush.rfa", 2097152L, strictPolicy);

                bool? liveLoadReturned = null;
                string? liveDialog = null;
                if (!string.IsNullOrWhiteSpace(testGuardrailsRfaPath) && File.Exists(testGuardrailsRfaPath))
                {
                    (liveLoadReturned, liveDialog) = await dispatcher.DispatchAsync<(bool?, string?)>(ctx =>
                    {
                        var rCtx = (RevitExecutionContext)ctx;
                        Document doc = rCtx.RequireActiveDocument();
                        string? dialogMsg = null;
                        void CaptureDialog(object? dialogSender, Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs dialogArgs)
                        {
                            if (dialogArgs is Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs taskArgs)
                                dialogMsg = taskArgs.DialogId + ": " + taskArgs.Message;
                            try { dialogArgs.OverrideResult((int)Autodesk.Revit.UI.TaskDialogResult.Ok); } catch { }
                        }
                        rCtx.UiApplication.DialogBoxShowing += CaptureDialog;
                        try
                        {
                            using (var tx = new Transaction(doc, "QA Guardrail Family Load Test"))
                            {
                                tx.Start();
                                bool loaded = doc.LoadFamily(testGuardrailsRfaPath, out Family _);
                                tx.RollBack();
                                return ((bool?)loaded, dialogMsg);
                            }
                        }
                        finally
                        {
                            rCtx.UiApplication.DialogBoxShowing -= CaptureDialog;
                        }
                    }, ct).ConfigureAwait(false);
                }

                guardrailsTest = new
                {
                    policyApplied = guardrails.CurrentPolicy.OnCadFullExplode == GuardrailAction.Block && guardrails.CurrentPolicy.OnNonStandardFamilyLoad == GuardrailAction.Block,
                    badNameCompliant = evalBad.IsCompliant,
                    badNameAction = evalBad.EffectiveAction.ToString(),
                    badNameViolations = evalBad.Violations,
                    goodNameCompliant = evalGood.IsCompliant,
                    liveFamilyLoadReturned = liveLoadReturned,
                    liveInterceptedDialog = liveDialog
                };
            }
            finally
            {
                await guardrails.UpdatePolicyAsync(originalPolicy, ct).ConfigureAwait(false);
            }

            // --- UI capture (both themes) ---
            var uiPngs = new Dictionary<string, string>();
            if (captureUi)
            {
                await dispatcher.DispatchAsync(_ =>
                {
                    foreach (var theme in new[] { RevitOps.Revit.UI.Themes.AppTheme.Dark, RevitOps.Revit.UI.Themes.AppTheme.Light })
                    {
                        RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(theme);
                        string tLabel = theme == RevitOps.Revit.UI.Themes.AppTheme.Dark ? "dark" : "light";

                        var healthVm = new RevitOps.Revit.UI.ViewModels.ModelHealthViewModel(modelHealth, guardrails, shellLauncher);
                        typeof(RevitOps.Revit.UI.ViewModels.ModelHealthViewModel).GetMethod("ApplySnapshot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(healthVm, new object[] { snapshot });
                        healthVm.LastExportedReportPath = htmlPath;
                        healthVm.StatusMessage = $"Audit complete: {snapshot.TotalWarnings} warnings ({snapshot.CriticalWarnings} critical), {snapshot.ImportedCadCount} imported CAD, {snapshot.UnplacedRoomCount} unplaced rooms.";

                        var win = new RevitOps.Revit.UI.Views.ModelHealthWindow(healthVm);
                        uiPngs["health_" + tLabel] = RenderWindowToPng(win, Path.Combine(outputDir, uiPrefix + "_health_" + tLabel + ".png"), 1260, 800, scale: 1.5);
                    }
                    RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(RevitOps.Revit.UI.Themes.AppTheme.Dark);
                }, ct).ConfigureAwait(false);
            }

            return new
            {
                documentTitle = snapshot.DocumentTitle,
                totalWarnings = snapshot.TotalWarnings,
                criticalWarnings = snapshot.CriticalWarnings,
                moderateWarnings = snapshot.ModerateWarnings,
                benignWarnings = snapshot.BenignWarnings,
                importedCadCount = snapshot.ImportedCadCount,
                linkedCadCount = snapshot.LinkedCadCount,
                unplacedRoomCount = snapshot.UnplacedRoomCount,
                oversizedFamilyCount = snapshot.OversizedFamilyCount,
                oversizedFamilies = snapshot.OversizedFamilies.Take(10).Select(f => new { f.FamilyName, f.Category, f.EstimatedSizeBytes }).ToList(),
                topWarnings = snapshot.Warnings.OrderByDescending(w => w.Severity).Take(5).Select(w => new { severity = w.Severity.ToString(), w.Description, w.MatchedRuleName, count = w.FailingElementIds.Count }).ToList(),
                htmlPath,
                htmlExists = File.Exists(htmlPath),
                jsonPath,
                jsonExists = File.Exists(jsonPath),
                overviewPng,
                isolatedPng,
                isolatedWarningDesc,
                isolatedElementCount,
                guardrailsTest,
                uiPngs
            };
        }

        private async Task<object?> HandleQaBatchRfaAsync(JsonObject args, CancellationToken ct)
        {
            string folderPath = args["folderPath"]?.GetValue<string>() ?? throw new ArgumentException("folderPath is required.");
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_QA", "BatchRfa");
            Directory.CreateDirectory(outputDir);

            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();
            var presetStore = _services.GetRequiredService<IExportPresetStore>();
            var shellLauncher = _services.GetRequiredService<IShellLauncher>();
            var licenseService = _services.GetRequiredService<ILicenseService>();
            var healthService = new RevitOps.Revit.Modules.ModelHealth.RevitModelHealthService(dispatcher, presetStore, licenseService);

            // --- Discover local (non-shared) family parameters from the sample RFAs (documents opened & closed; none saved) ---
            var discoveredParams = await dispatcher.DispatchAsync(uiCtx =>
            {
                var uiApp = ((RevitExecutionContext)uiCtx).UiApplication;
                Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
                var found = new System.Collections.Generic.List<(string RfaFile, string Name, string DataTypeId, bool IsInstance)>();
                foreach (var rfaFile in System.IO.Directory.EnumerateFiles(folderPath, "*.rfa", System.IO.SearchOption.TopDirectoryOnly).OrderBy(x => x))
                {
                    if (rfaFile.EndsWith(".bak.rfa", StringComparison.OrdinalIgnoreCase)) continue;
                    Autodesk.Revit.DB.Document? doc = null;
                    try
                    {
                        doc = app.OpenDocumentFile(rfaFile);
                        if (doc == null || !doc.IsFamilyDocument) continue;
                        foreach (Autodesk.Revit.DB.FamilyParameter fp in doc.FamilyManager.Parameters)
                        {
                            if (fp.IsShared || fp.IsReporting || fp.IsDeterminedByFormula) continue;
                            if (fp.Definition is Autodesk.Revit.DB.InternalDefinition intDef && intDef.BuiltInParameter != Autodesk.Revit.DB.BuiltInParameter.INVALID) continue; // Revit system parameter, not user-editable/breakable
                            string? name = fp.Definition?.Name;
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            var specId = fp.Definition?.GetDataType();
                            found.Add((System.IO.Path.GetFileName(rfaFile), name!, specId?.TypeId ?? string.Empty, fp.IsInstance));
                        }
                    }
                    finally
                    {
                        try { doc?.Close(false); } catch { }
                    }
                }
                return found;
            }, ct).ConfigureAwait(false);

            // --- Build a custom shared parameter file from up to 3 DISTINCT real parameters found above ---
            var selectedTargets = new System.Collections.Generic.List<(string LegacyName, string SharedName, string DataTypeId, Guid Guid)>();
            var seenLegacy = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in discoveredParams)
            {
                if (selectedTargets.Count >= 3) break;
                if (!seenLegacy.Add(p.Name)) continue;
                string spAttr = MapSpecTypeIdToSharedFileDataType(p.DataTypeId);
                if (string.IsNullOrEmpty(spAttr)) continue;
                string safeName = new string(p.Name.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
                if (string.IsNullOrEmpty(safeName)) safeName = $"Param{selectedTargets.Count + 1}";
                selectedTargets.Add((p.Name, "MINONOR_" + safeName, spAttr, Guid.NewGuid()));
            }

            string sharedParamFilePath = System.IO.Path.Combine(outputDir, "MinoNor_Standard_SharedParams.txt");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# This is a Revit shared parameter file.");
            sb.AppendLine("# Do not edit manually.");
            sb.AppendLine("*META\tVERSION\tMINVERSION");
            sb.AppendLine("META\t2\t1");
            sb.AppendLine("*GROUP\tID\tNAME");
            sb.AppendLine("GROUP\t1\tMinoNor_Standards");
            sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            foreach (var t in selectedTargets)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "PARAM\t{0:D}\t{1}\t{2}\t\t1\t1\tMinoNor QA standardized parameter\t1\t0", t.Guid, t.SharedName, t.DataTypeId));
            System.IO.File.WriteAllText(sharedParamFilePath, sb.ToString(), new System.Text.UnicodeEncoding(false, true));

            var mappings = selectedTargets.ToDictionary(t => t.LegacyName, t => t.SharedName, StringComparer.OrdinalIgnoreCase);
            var batchRequest = new RevitOps.Core.Models.ModelHealth.FamilyParameterReplacementRequest(
                folderPath, false, sharedParamFilePath, "MinoNor_Standards", mappings, "KeepExisting", true);

            var batchResults = await healthService.ProcessFamilyFolderAsync(batchRequest, null, ct).ConfigureAwait(false);

            var backupFiles = System.IO.Directory.GetFiles(folderPath, "*.bak.rfa");

            // --- Read back each ORIGINAL file (not a .bak) that reports parametersReplaced > 0, counting now-shared params ---
            var verifiedSharedInSavedRfas = await dispatcher.DispatchAsync(uiCtx =>
            {
                var uiApp = ((RevitExecutionContext)uiCtx).UiApplication;
                Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
                var report = new System.Collections.Generic.List<object>();
                var expectedGuids = selectedTargets.Select(t => t.Guid).ToHashSet();
                foreach (var r in batchResults.Where(x => x.ParametersReplaced > 0))
                {
                    Autodesk.Revit.DB.Document? doc = null;
                    try
                    {
                        doc = app.OpenDocumentFile(r.FamilyFilePath);
                        if (doc == null || !doc.IsFamilyDocument) continue;
                        var shared = doc.FamilyManager.Parameters.Cast<Autodesk.Revit.DB.FamilyParameter>()
                            .Where(fp => fp.IsShared && expectedGuids.Contains(fp.GUID))
                            .Select(fp => new { name = fp.Definition?.Name, guid = fp.GUID.ToString("D") })
                            .ToList();
                        report.Add(new { file = System.IO.Path.GetFileName(r.FamilyFilePath), matchedSharedParams = shared });
                    }
                    finally
                    {
                        try { doc?.Close(false); } catch { }
                    }
                }
                return report;
            }, ct).ConfigureAwait(false);

            var uiPngs = new System.Collections.Generic.Dictionary<string, string>();
            // Where WPF cannot be loaded no window is captured and the batch results are still
            // reported.
            try
            {
            await dispatcher.DispatchAsync(_ =>
            {
                foreach (var theme in new[] { RevitOps.Revit.UI.Themes.AppTheme.Dark, RevitOps.Revit.UI.Themes.AppTheme.Light })
                {
                    RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(theme);
                    string tLabel = theme == RevitOps.Revit.UI.Themes.AppTheme.Dark ? "dark" : "light";

                    var vm = new RevitOps.Revit.UI.ViewModels.BatchFamilyParamsViewModel(healthService, licenseService, shellLauncher);
                    vm.FolderPath = folderPath;
                    vm.LoadSharedParameterFileMetadata(sharedParamFilePath);
                    vm.TargetGroupTypeIdKey = "KeepExisting";
                    vm.CreateBackupCopies = true;
                    foreach (var t in selectedTargets)
                        vm.ParameterMappings.Add(new RevitOps.Revit.UI.ViewModels.ParameterMappingRow { LegacyParameterName = t.LegacyName, SharedParameterName = t.SharedName });
                    foreach (var r in batchResults)
                        vm.Results.Add(new RevitOps.Revit.UI.ViewModels.BatchFamilyResultItem(r));
                    vm.ProcessedCount = batchResults.Count;
                    vm.SucceededCount = batchResults.Count(r => r.Succeeded);
                    vm.FailedCount = batchResults.Count(r => !r.Succeeded);
                    vm.TotalReplacedCount = batchResults.Sum(r => r.ParametersReplaced);
                    vm.StatusMessage = $"Batch complete: {vm.ProcessedCount} file(s) processed ({vm.SucceededCount} OK, {vm.FailedCount} failed, {vm.TotalReplacedCount} parameter(s) replaced).";

                    var win = new RevitOps.Revit.UI.Views.BatchFamilyParamsWindow(vm);
                    uiPngs["batch_rfa_" + tLabel] = RenderWindowToPng(win, Path.Combine(outputDir, "m3_batch_rfa_" + tLabel + ".png"), 1080, 760, scale: 1.5);
                }
                RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(RevitOps.Revit.UI.Themes.AppTheme.Dark);
            }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException)
            {
            }

            return new
            {
                discoveredCandidateCount = discoveredParams.Count,
                discoveredSample = discoveredParams.Take(10).Select(p => new { FileName = p.RfaFile, ParamName = p.Name, SpecTypeIdStr = p.DataTypeId, p.IsInstance }).ToList(),
                selectedMappings = selectedTargets.Select(t => new { t.LegacyName, t.SharedName, DataTypeName = t.DataTypeId, guid = t.Guid.ToString("D") }).ToList(),
                sharedParamFilePath,
                processedCount = batchResults.Count,
                succeededCount = batchResults.Count(r => r.Succeeded),
                failedCount = batchResults.Count(r => !r.Succeeded),
                totalReplaced = batchResults.Sum(r => r.ParametersReplaced),
                backupFileCount = backupFiles.Length,
                verifiedSharedInSavedRfas,
                results = batchResults.Select(r => new { file = System.IO.Path.GetFileName(r.FamilyFilePath), r.Succeeded, r.ParametersReplaced, r.Messages }).ToList(),
                uiPngs
            };
        }

        private async Task<object?> HandleQaModule4LicensingAsync(JsonObject args, CancellationToken ct)
        {
            string outputDir = args["outputDir"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "RevitOps_QA", "Module4");
            string testLicenseKey = args["licenseKey"]?.GetValue<string>() ?? string.Empty;
            string configuredLicenseUrl = Environment.GetEnvironmentVariable("MINONOR_LICENSE_URL") ?? Environment.GetEnvironmentVariable("REVITOPS_LICENSE_URL") ?? "https://license-server.example";
            string serverUrl = args["serverUrl"]?.GetValue<string>() ?? configuredLicenseUrl;
            Directory.CreateDirectory(outputDir);

            var dispatcher = _services.GetRequiredService<IRevitEventDispatcher>();

            // Isolated lease store per run, in a randomly named folder.
            string isolatedStoreDir = Path.Combine(outputDir, "DpapiStore_" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(isolatedStoreDir);
            var store = new RevitOps.Licensing.DpapiLeaseStore(isolatedStoreDir, additionalEntropy: null);

            var uiPngs = new Dictionary<string, string>();

            async Task CaptureLicenseTab(RevitOps.Core.Abstractions.ILicenseService svc, string fileStem, RevitOps.Revit.UI.Themes.AppTheme theme)
            {
                await dispatcher.DispatchAsync(_ =>
                {
                    RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(theme);
                    var licVm = new RevitOps.Revit.UI.ViewModels.LicenseSettingsViewModel(svc, null, null);
                    var licWin = new RevitOps.Revit.UI.Views.LicenseSettingsWindow(licVm);
                    uiPngs[fileStem] = RenderWindowToPng(licWin, Path.Combine(outputDir, fileStem + ".png"), 680, 790, scale: 1.5);
                    RevitOps.Revit.UI.Themes.ThemeManager.SetTheme(RevitOps.Revit.UI.Themes.AppTheme.Dark);
                }, ct).ConfigureAwait(false);
            }

            var cfg = new RevitOps.Core.Models.Licensing.LicenseClientConfig(serverUrl, null, OfflineGraceDays: 14);
            using var licSvc = new RevitOps.Licensing.LicenseService(cfg, transport: null, store: store);

            var initStatus = await licSvc.InitializeAsync(ct).ConfigureAwait(false);
            bool readOnlyAuditOk = initStatus.Mode == RevitOps.Core.Models.Licensing.LicenseMode.ReadOnlyAuditMode
                && licSvc.IsFeatureEnabled(RevitOps.Core.Models.Licensing.ProductFeature.ModelHealthAudit)
                && licSvc.IsFeatureEnabled(RevitOps.Core.Models.Licensing.ProductFeature.ParameterSyncExport)
                && !licSvc.IsFeatureEnabled(RevitOps.Core.Models.Licensing.ProductFeature.BatchFamilyProcessor)
                && !licSvc.IsFeatureEnabled(RevitOps.Core.Models.Licensing.ProductFeature.BatchDeliverables);
            await CaptureLicenseTab(licSvc, "m4_license_readonly_dark", RevitOps.Revit.UI.Themes.AppTheme.Dark).ConfigureAwait(false);

            var trialStatus = await licSvc.StartTrialAsync(30, ct).ConfigureAwait(false);
            bool trialOk = trialStatus.Mode == RevitOps.Core.Models.Licensing.LicenseMode.Trial30Day
                && licSvc.IsFeatureEnabled(RevitOps.Core.Models.Licensing.ProductFeature.All);
            await CaptureLicenseTab(licSvc, "m4_license_trial_dark", RevitOps.Revit.UI.Themes.AppTheme.Dark).ConfigureAwait(false);
            await CaptureLicenseTab(licSvc, "m4_license_trial_light", RevitOps.Revit.UI.Themes.AppTheme.Light).ConfigureAwait(false);

            RevitOps.Core.Models.Licensing.LicenseStatus? checkoutStatus = null;
            RevitOps.Core.Models.Licensing.LicenseStatus? heartbeatStatus = null;
            RevitOps.Core.Models.Licensing.LicenseStatus? offlineGraceStatus = null;
            RevitOps.Core.Models.Licensing.LicenseStatus? releaseStatus = null;

            if (!string.IsNullOrWhiteSpace(testLicenseKey))
            {
                checkoutStatus = await licSvc.CheckoutSeatAsync(testLicenseKey, ct).ConfigureAwait(false);
                heartbeatStatus = await licSvc.HeartbeatAsync(ct).ConfigureAwait(false);
                await CaptureLicenseTab(licSvc, "m4_license_floating_dark", RevitOps.Revit.UI.Themes.AppTheme.Dark).ConfigureAwait(false);
                await CaptureLicenseTab(licSvc, "m4_license_floating_light", RevitOps.Revit.UI.Themes.AppTheme.Light).ConfigureAwait(false);

                // Force offline grace: point a second service at the configured licence server with a short
                // timeout, sharing the same isolated lease store
                string offlineUrl = configuredLicenseUrl;
                var offlineCfg = new RevitOps.Core.Models.Licensing.LicenseClientConfig(offlineUrl, testLicenseKey, OfflineGraceDays: 14);
                var offlineTransport = new RevitOps.Licensing.FloatingLicenseClient(offlineUrl, TimeSpan.FromSeconds(2));
                using var offlineSvc = new RevitOps.Licensing.LicenseService(offlineCfg, transport: offlineTransport, store: store);
                offlineGraceStatus = await offlineSvc.InitializeAsync(ct).ConfigureAwait(false);
                await CaptureLicenseTab(offlineSvc, "m4_license_offline_grace_dark", RevitOps.Revit.UI.Themes.AppTheme.Dark).ConfigureAwait(false);

                await licSvc.ReleaseSeatAsync(ct).ConfigureAwait(false);
                releaseStatus = licSvc.CurrentStatus;
            }

            var storedFiles = Directory.GetFiles(isolatedStoreDir).Select(System.IO.Path.GetFileName).ToList();

            return new
            {
                serverUrl,
                machineHash = licSvc.MachineHash,
                dpapiFilesCreated = storedFiles,
                readOnlyAudit = new { mode = initStatus.Mode.ToString(), ok = readOnlyAuditOk, message = initStatus.StatusMessage },
                trial30Day = new { mode = trialStatus.Mode.ToString(), ok = trialOk, expiresAtUtc = trialStatus.LeaseExpiresAtUtc, message = trialStatus.StatusMessage },
                liveCheckout = checkoutStatus == null ? null : new { mode = checkoutStatus.Mode.ToString(), seatType = checkoutStatus.SeatType.ToString(), expiresAtUtc = checkoutStatus.LeaseExpiresAtUtc, message = checkoutStatus.StatusMessage },
                liveHeartbeat = heartbeatStatus == null ? null : new { mode = heartbeatStatus.Mode.ToString(), expiresAtUtc = heartbeatStatus.LeaseExpiresAtUtc, message = heartbeatStatus.StatusMessage },
                offlineGrace14Day = offlineGraceStatus == null ? null : new { mode = offlineGraceStatus.Mode.ToString(), graceDays = offlineGraceStatus.OfflineGraceRemaining?.TotalDays, message = offlineGraceStatus.StatusMessage },
                afterRelease = releaseStatus == null ? null : new { mode = releaseStatus.Mode.ToString(), message = releaseStatus.StatusMessage },
                uiPngs
            };
        }

        private static string ExportViewToPng(Document doc, View view, string outputDir, string filePrefix, int pixelSize)
        {
            string targetFilePath = Path.Combine(outputDir, filePrefix);
            var beforeFiles = new System.Collections.Generic.HashSet<string>(Directory.GetFiles(outputDir, "*.png"), StringComparer.OrdinalIgnoreCase);

            var imgOptions = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = targetFilePath,
                FitDirection = FitDirectionType.Horizontal,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = pixelSize
            };
            imgOptions.SetViewsAndSheets(new System.Collections.Generic.List<ElementId> { view.Id });
            doc.ExportImage(imgOptions);

            string resultFile = Directory.GetFiles(outputDir, filePrefix + "*.png")
                .FirstOrDefault(f => !beforeFiles.Contains(f))
                ?? Directory.GetFiles(outputDir, "*.png").Where(f => !beforeFiles.Contains(f)).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();

            string expectedFinalPath = Path.Combine(outputDir, filePrefix + ".png");
            if (resultFile != null && !resultFile.Equals(expectedFinalPath, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(expectedFinalPath)) File.Delete(expectedFinalPath);
                File.Move(resultFile, expectedFinalPath);
            }
            return expectedFinalPath;
        }

        /// <summary>
        /// Shows the window off-screen, renders its content to a PNG via RenderTargetBitmap, then closes it.
        /// </summary>
        private static string RenderWindowToPng(
            System.Windows.Window window,
            string pngPath,
            double width,
            double height,
            Action? beforeLayout = null,
            double scale = 1.0)
        {
            window.WindowStyle = System.Windows.WindowStyle.None;
            window.ResizeMode = System.Windows.ResizeMode.NoResize;
            window.Width = width;
            window.Height = height;
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            window.Left = -32000;
            window.Top = -32000;
            window.ShowInTaskbar = false;
            window.ShowActivated = false;

            try
            {
                window.Show();
                beforeLayout?.Invoke();
                window.Measure(new System.Windows.Size(width, height));
                window.Arrange(new System.Windows.Rect(0, 0, width, height));
                window.UpdateLayout();

                if (window.Content is System.Windows.Media.Visual contentVisual)
                {
                    const double baseDpi = 96.0;
                    double dpi = baseDpi * scale;
                    int pxW = (int)Math.Round(width * scale);
                    int pxH = (int)Math.Round(height * scale);

                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        pxW, pxH, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
                    var drawingVisual = new System.Windows.Media.DrawingVisual();
                    using (var dc = drawingVisual.RenderOpen())
                    {
                        // Paint the window's background first, so the captured PNG has no transparent areas
                        dc.DrawRectangle(window.Background ?? System.Windows.Media.Brushes.Black, null, new System.Windows.Rect(0, 0, width, height));
                        var brush = new System.Windows.Media.VisualBrush(contentVisual)
                        {
                            Stretch = System.Windows.Media.Stretch.None,
                            AlignmentX = System.Windows.Media.AlignmentX.Left,
                            AlignmentY = System.Windows.Media.AlignmentY.Top
                        };
                        dc.DrawRectangle(brush, null, new System.Windows.Rect(0, 0, width, height));
                    }
                    rtb.Render(drawingVisual);

                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    using var fs = File.Create(pngPath);
                    encoder.Save(fs);
                }
            }
            finally
            {
                window.Close();
            }

            return pngPath;
        }

        public void Dispose()
        {
            _cts.Cancel();
            try { _listenerTask?.Wait(TimeSpan.FromSeconds(1)); } catch { }
            _cts.Dispose();
        }

        private struct QaWorksheetFrame
        {
            public ClosedXML.Excel.IXLWorksheet ws;
            public int lastCol;
        }

        private struct QaLiveDocFrame
        {
            public Document doc;
        }
    }
}
