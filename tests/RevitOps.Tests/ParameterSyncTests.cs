/*
 * Drives ParameterSyncViewModel through an Excel round trip on the demo document. Each test
 * exports a source to .xlsx and previews the import diff. The first test also edits cells with
 * ClosedXML, previews again, approves and commits. OpenSource picks the first source whose display
 * name contains the given text and names the workbook after it in the session output folder.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using RevitOps.Revit.UI.ViewModels;
using Xunit;

namespace RevitOps.Tests
{
    public class ParameterSyncTests
    {
        private static async Task<ParameterSyncViewModel> OpenSource(AddInSession session, string source)
        {
            var vm = session.Get<ParameterSyncViewModel>();
            await vm.InitializeAsync();
            vm.SelectedSource = vm.AvailableSources.First(s => s.DisplayName.Contains(source));
            vm.ExportXlsxPath = Path.Combine(session.OutputDirectory, source + ".xlsx");
            return vm;
        }

        [Fact]
        public async Task ExportEditImportAndCommitChangesTheDocumentWithAudit()
        {
            using var session = new AddInSession(trial: true);
            var vm = await OpenSource(session, "Walls");
            vm.AuditOutputDirectory = Path.Combine(session.OutputDirectory, "audit");

            await vm.ExportToExcelCommand.ExecuteAsync(null);
            Assert.True(File.Exists(vm.LastExportedXlsxPath), vm.StatusMessage);

            await vm.PreviewImportDiffCommand.ExecuteAsync(null);
            // An untouched workbook must give no changes and no blocked rows; the export is read
            // back through ImportXlsxPath, which the test never sets itself.
            Assert.True(vm.ValidChangeCount == 0 && vm.BlockedCount == 0, vm.StatusMessage);

            using (var workbook = new XLWorkbook(vm.ImportXlsxPath))
            {
                var sheet = workbook.Worksheet("Parameters");
                // Columns are found by header text in row 1, so column order does not matter. Rows
                // 2 to 4 are the first three data rows.
                int Column(string header) => sheet.Row(1).CellsUsed().First(c => c.GetString() == header).Address.ColumnNumber;
                sheet.Cell(2, Column("Comments")).Value = "Checked";
                sheet.Cell(3, Column("Mark")).Value = "W-99";
                // "tall" is not a length, so this row is expected to be blocked, leaving two valid
                // changes and one blocked.
                sheet.Cell(4, Column("Unconnected Height")).Value = "tall";
                workbook.Save();
            }

            await vm.PreviewImportDiffCommand.ExecuteAsync(null);
            Assert.True(vm.ValidChangeCount == 2 && vm.BlockedCount == 1, vm.StatusMessage);

            vm.ApproveAllValidCommand.Execute(null);
            await vm.CommitApprovedCommand.ExecuteAsync(null);

            var walls = session.Elements(BuiltInCategory.OST_Walls);
            Assert.Contains(walls, w => w.LookupParameter("Comments")!.AsString() == "Checked");
            Assert.Contains(walls, w => w.LookupParameter("Mark")!.AsString() == "W-99");
            // 3000 / 304.8 is 3000 mm in feet, Revit's internal length unit; every wall keeping
            // that height shows the blocked row was not applied.
            Assert.All(walls, w => Assert.Equal(3000 / 304.8, w.LookupParameter("Unconnected Height")!.AsDouble(), 6));
            Assert.True(File.Exists(vm.LastJsonAuditPath), vm.StatusMessage);
            Assert.True(File.Exists(vm.LastCsvAuditPath));
        }

        [Fact]
        public async Task ScheduleSourceExportsEveryRowSoAnUneditedImportChangesNothing()
        {
            using var session = new AddInSession(trial: true);
            var vm = await OpenSource(session, "Wall Schedule");
            var loadStateChanges = 0;
            vm.LoadSelectedProfileCommand.CanExecuteChanged += (_, _) => loadStateChanges++;

            await vm.ExportToExcelCommand.ExecuteAsync(null);
            // Loading a profile greys out while the export runs and comes back after it.
            Assert.Equal(2, loadStateChanges);
            await vm.PreviewImportDiffCommand.ExecuteAsync(null);

            Assert.True(vm.ValidChangeCount == 0 && vm.BlockedCount == 0, vm.StatusMessage);
        }
    }
}
