/*
 * Runs the model health module on the session's demo document. The first test saves the default
 * warning ruleset through the view model, audits warnings and CAD imports, and exports a snapshot.
 * The second saves a CAD guardrail policy, then checks how the built-in Import CAD command and
 * direct ImportInstance creation are handled. The view model and CadGuardrailsManager both use the
 * session's IExportPresetStore, so a policy saved by one is read back by the other.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Engines;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Revit.Modules.ModelHealth;
using RevitOps.Revit.UI.ViewModels;
using Xunit;

namespace RevitOps.Tests
{
    public class ModelHealthTests
    {
        [Fact]
        public async Task AuditClassifiesWarningsCountsCadAndExportsSnapshot()
        {
            using var session = new AddInSession(trial: false);
            var vm = session.Get<ModelHealthViewModel>();
            // Editing the ruleset JSON is expected to store the default ruleset under the fixed
            // name default-warning-rules, which is loaded back to compare rule counts.
            vm.EditWarningRulesetJsonCommand.Execute(null);
            var saved = await session.Get<IExportPresetStore>().LoadPresetAsync<WarningRuleset>(RevitModelHealthService.WarningRulesCategory, "default-warning-rules");
            Assert.Equal(WarningClassifierEngine.CreateDefaultRuleset().Rules.Count, saved!.Rules.Count);

            await vm.RefreshAuditAsync();

            Assert.True(vm.TotalWarnings == 3, vm.StatusMessage);
            // Two of the three warnings classify as critical, and the demo document holds one
            // imported and one linked CAD instance.
            Assert.Equal(2, vm.CriticalWarnings);
            Assert.Equal(1, vm.ImportedCadCount);
            Assert.Equal(1, vm.LinkedCadCount);
            await vm.ExportSnapshotAsync(session.OutputDirectory);
            Assert.Single(Directory.GetFiles(session.OutputDirectory, "*.html"));
            Assert.Single(Directory.GetFiles(session.OutputDirectory, "*.json"));
        }

        [Fact]
        public async Task SavedPolicyLoadsBackAndBlocksImportCadWithALogLine()
        {
            using var session = new AddInSession(trial: true);
            var importCad = RevitCommandId.LookupPostableCommandId(PostableCommand.ImportCAD)!;
            // Yes on the default policy's advisory passes the command on, and the built-in import runs.
            TaskDialog.NextResult = TaskDialogResult.Yes;
            Assert.True(RevitContext.RunOnApiThread(ui => ui.RunBuiltInCommand(importCad)));
            RevitContext.RunOnApiThread(ui => { ui.RaiseIdling(); return true; });
            var vm = session.Get<ModelHealthViewModel>();
            vm.GuardrailsEnabled = true;
            vm.SelectedDuplicateCadAction = GuardrailAction.Block;
            vm.LogGuardrailViolationsLocally = true;
            await vm.SaveGuardrailPolicyAsync();

            var reloaded = await new CadGuardrailsManager(session.Get<IExportPresetStore>()).LoadPolicyAsync();
            Assert.True(reloaded.Enabled);
            Assert.Equal(GuardrailAction.Block, reloaded.OnDuplicateCadImport);

            // With duplicate CAD imports set to Block, running Import CAD again returns false and
            // appends a BLOCK line naming the command and document to guardrails.log under
            // LocalApplicationData.
            var ran = RevitContext.RunOnApiThread(ui => ui.RunBuiltInCommand(importCad));
            Assert.False(ran);
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitOps", "Logs", "guardrails.log");
            Assert.Contains("BLOCK Command=ImportCAD Document='Demo Project'", File.ReadAllLines(log).Last());

            // Creates an ImportInstance inside its own transaction on the API thread and reports
            // whether the commit succeeded, so a rejection by the guardrails shows up as false.
            bool Import(string file) => RevitContext.RunOnApiThread(_ =>
            {
                using var transaction = new Transaction(session.Document, "Import " + file);
                transaction.Start();
                new ImportInstance(session.Document, file, isLinked: false);
                return transaction.Commit() == TransactionStatus.Committed;
            });
            Assert.True(Import("level2-plan.dwg"));
            // Under the Block policy level2-plan.dwg imports, while site-survey.dwg is expected
            // not to commit.
            Assert.False(Import("site-survey.dwg"));
        }
    }
}
