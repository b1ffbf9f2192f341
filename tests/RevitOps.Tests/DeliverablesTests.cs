/*
 * Exercises the deliverables export view model against the session's demo document. It covers file
 * naming and formats on a batch run, naming template validation, and a preset that is saved,
 * exported, deleted, reloaded and imported. It also covers a nightly job that a second, headless
 * session picks up through an environment variable. OpenWindowModel initialises the model before
 * pointing it at the session output. It gives the model a preset name made unique by eight hex
 * characters of a new GUID, so presets saved by separate tests or runs do not collide.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RevitOps.Revit.Modules.Deliverables;
using RevitOps.Revit.UI.ViewModels;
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

            // Names are sorted with OrderBy's default string comparer, so files[0] is the first in
            // sort order. Three PDFs means one per selected sheet, and StatusMessage is the assert
            // message so a failed run shows why.
            var files = Directory.GetFiles(session.OutputDirectory, "*.pdf").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.True(files.Length == 3, vm.StatusMessage);
            Assert.Equal("P1234-ARC-A101-P01-Ground Floor Plan.pdf", files[0]);
            Assert.Equal(3, Directory.GetFiles(session.OutputDirectory, "*.dwg").Length);
            // DWG also goes out once per sheet, while the test expects only one IFC file for the
            // whole batch.
            Assert.Single(Directory.GetFiles(session.OutputDirectory, "*.ifc"));
        }

        [Fact]
        public async Task EmptyTemplateIsInvalidAndPresetSurvivesExportDeleteImport()
        {
            using var session = new AddInSession(trial: true);
            var vm = await OpenWindowModel(session);
            vm.NamingTemplate = string.Empty;
            Assert.True(vm.HasTemplateErrors);
            // An empty template both flags an error and disables the export command, so the batch
            // cannot start with it.
            Assert.False(vm.RunBatchExportCommand.CanExecute(null));

            vm.NamingTemplate = "{SheetNumber}_{SheetName}";
            await vm.SavePresetCommand.ExecuteAsync(null);
            var file = Path.Combine(session.OutputDirectory, "preset.json");
            await vm.ExportPresetToFileAsync(file);
            await vm.DeletePresetCommand.ExecuteAsync(null);
            // After the delete the list no longer holds the name, while the copy exported to
            // preset.json is kept for the import at the end.
            Assert.DoesNotContain(vm.Presets, p => p.Name == vm.PresetName);

            // A preset file copied in under a name with a dot loads by the id the list gives it.
            var presets = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RevitOps", "Presets", DeliverablesExportViewModel.PresetCategory);
            // Copying straight into the per-user preset folder under ApplicationData bypasses
            // SavePreset; the InitializeAsync call below is expected to list the copy in Presets.
            File.Copy(file, Path.Combine(presets, "Issue.v2.json"), overwrite: true);
            await vm.InitializeAsync();
            // The id keeps the inner dot, with only the final .json dropped, so Issue.v2.json is
            // listed as Issue.v2.
            vm.SelectedPreset = vm.Presets.Single(p => p.Id == "Issue.v2");
            // Changing the template first shows that loading the preset overwrites it from the
            // file.
            vm.NamingTemplate = "{SheetNumber}";
            await vm.LoadPresetCommand.ExecuteAsync(null);
            Assert.Equal("{SheetNumber}_{SheetName}", vm.NamingTemplate);
            await vm.DeletePresetCommand.ExecuteAsync(null);
            // Deleting the selected preset is expected to remove Issue.v2.json from disk, not only
            // drop it from the list.
            Assert.False(File.Exists(Path.Combine(presets, "Issue.v2.json")), vm.StatusMessage);

            vm.NamingTemplate = "{SheetNumber}";
            await vm.ImportPresetFromFileAsync(file);
            Assert.Equal("{SheetNumber}_{SheetName}", vm.NamingTemplate);
            Assert.False(vm.HasTemplateErrors);
        }

        [Fact]
        public async Task ScheduledJobRunsHeadlessWhenTheAddInStartsWithItsJobId()
        {
            string data, jobId, output;
            using (var scheduling = new AddInSession(trial: true))
            {
                var vm = await OpenWindowModel(scheduling);
                // A non-ASCII prefix keeps the name unique and checks that job files are written
                // for a name with a non-ASCII character and spaces.
                vm.PresetName = "Süd " + vm.PresetName;
                vm.ScheduleNightlyExportCommand.Execute(null);
                (data, jobId, output) = (scheduling.DataDirectory, vm.PresetName.Replace(' ', '_'), scheduling.OutputDirectory);
                var written = Directory.GetFiles(new ScheduledExportManager().JobsDirectory).Select(Path.GetFileName).ToList();
                // Scheduling writes three files named from the id into the manager's jobs folder:
                // the job JSON, a PowerShell run script, and a .cmd that registers the task and
                // refers to that script.
                Assert.True(written.Contains(jobId + ".job.json") && written.Contains("run-" + jobId + ".ps1") && written.Contains("register-task-" + jobId + ".cmd"), vm.StatusMessage);
                var register = File.ReadAllText(Path.Combine(new ScheduledExportManager().JobsDirectory, "register-task-" + jobId + ".cmd"));
                Assert.Contains("run-" + jobId + ".ps1", register);
            }

            Environment.SetEnvironmentVariable(ScheduledExportManager.ScheduledJobEnvVar, jobId);
            try
            {
                // The second session starts without a trial on the same data directory, with the
                // job id in the environment, and is expected to run the job on its own.
                using var headless = new AddInSession(trial: false, data);
                var job = Path.Combine(new ScheduledExportManager().JobsDirectory, jobId + ".job.json");
                // Polls the job file up to 100 times at 100 ms, about ten seconds, until its
                // recorded result shows all three sheets passed.
                for (int i = 0; i < 100 && !File.ReadAllText(job).Contains("Passed 3, Failed 0"); i++)
                {
                    Thread.Sleep(100);
                }

                Assert.Contains("Passed 3, Failed 0", File.ReadAllText(job));
            }
            finally
            {
                // Cleared in finally so sessions created later in the same process do not see the
                // job id.
                Environment.SetEnvironmentVariable(ScheduledExportManager.ScheduledJobEnvVar, null);
            }

            Assert.Single(Directory.GetFiles(output, "RevitOps_ScheduledExport_*.json"));
            Assert.Equal(3, Directory.GetFiles(output, "*.pdf").Length);
        }
    }
}
