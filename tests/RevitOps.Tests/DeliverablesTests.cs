using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nice3point.Revit.Toolkit;
using RevitOps.Revit.Modules.Deliverables;
using RevitOps.Revit.UI.ViewModels;
using RevitOps.StandInHost;
using Xunit;

namespace RevitOps.Tests
{
    public class DeliverablesTests
    {
        private static async Task<DeliverablesExportViewModel> OpenWindowModel(AddInSession session)
        {
            var vm = session.Get<DeliverablesExportViewModel>();
            await vm.InitializeAsync();
            vm.OutputDirectory = session.OutputDirectory;
            vm.PresetName = "Test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            return vm;
        }

        [Fact]
        public async Task BatchExportWritesOneNamedPdfAndDwgPerSheetAndAnIfc()
        {
            using var session = new AddInSession(trial: true);
            var vm = await OpenWindowModel(session);
            vm.SelectAllSheetsCommand.Execute(null);
            vm.ExportDwg = true;
            vm.ExportIfc = true;
            vm.StampRevisionOnExport = true;

            await vm.RunBatchExportCommand.ExecuteAsync(null);

            var files = Directory.GetFiles(session.OutputDirectory, "*.pdf").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.True(files.Length == 3, vm.StatusMessage);
            Assert.Equal("P1234-ARC-A101-P01-Ground Floor Plan.pdf", files[0]);
            Assert.Equal(3, Directory.GetFiles(session.OutputDirectory, "*.dwg").Length);
            Assert.Single(Directory.GetFiles(session.OutputDirectory, "*.ifc"));
        }

        [Fact]
        public async Task EmptyTemplateIsInvalidAndPresetSurvivesExportDeleteImport()
        {
            using var session = new AddInSession(trial: true);
            var vm = await OpenWindowModel(session);
            vm.NamingTemplate = string.Empty;
            Assert.True(vm.HasTemplateErrors);
            Assert.False(vm.RunBatchExportCommand.CanExecute(null));

            vm.NamingTemplate = "{SheetNumber}_{SheetName}";
            await vm.SavePresetCommand.ExecuteAsync(null);
            var file = Path.Combine(session.OutputDirectory, "preset.json");
            await vm.ExportPresetToFileAsync(file);
            await vm.DeletePresetCommand.ExecuteAsync(null);
            Assert.DoesNotContain(vm.Presets, p => p.Name == vm.PresetName);

            vm.NamingTemplate = "{SheetNumber}";
            await vm.ImportPresetFromFileAsync(file);
            Assert.Equal("{SheetNumber}_{SheetName}", vm.NamingTemplate);
            Assert.False(vm.HasTemplateErrors);
        }

        [Fact]
        public async Task ScheduledJobWritesArtifactsAndRunsHeadlessWhenADocumentOpens()
        {
            using var session = new AddInSession(trial: true);
            var vm = await OpenWindowModel(session);
            vm.ScheduleNightlyExportCommand.Execute(null);

            var jobs = new ScheduledExportManager().JobsDirectory;
            var jobId = vm.PresetName;
            var written = Directory.GetFiles(jobs).Select(Path.GetFileName).Where(n => n!.Contains(jobId.Replace(' ', '_')) || n.Contains(jobId)).ToList();
            Assert.True(written.Any(n => n!.EndsWith(".job.json")) && written.Any(n => n!.EndsWith(".ps1")) && written.Any(n => n!.EndsWith(".cmd")), string.Join(", ", written) + " / " + vm.StatusMessage);

            Environment.SetEnvironmentVariable(ScheduledExportManager.ScheduledJobEnvVar, jobId);
            RevitContext.RunOnApiThread(ui => ui.Application.AddDocument(DemoModel.Create("Nightly")));
            for (int i = 0; i < 100 && Directory.GetFiles(session.OutputDirectory, "RevitOps_ScheduledExport_*.json").Length == 0; i++)
            {
                Thread.Sleep(100);
            }

            Assert.Single(Directory.GetFiles(session.OutputDirectory, "RevitOps_ScheduledExport_*.json"));
            Assert.Equal(3, Directory.GetFiles(session.OutputDirectory, "*.pdf").Length);
        }
    }
}
