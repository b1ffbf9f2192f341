/*
 * Drives the batch family parameter job on files on disk. WriteFamilies puts two plain-text .rfa
 * files in a families folder under the session output. Prepare adds a shared parameter file with
 * one Furniture group and maps the legacy "Asset Code" to the shared "COBie Asset Code" through
 * the view model. Each test then calls RunBatchAsync. WriteFamilies is internal so the pipe bridge
 * test in DiagnosticsTests can reuse the same two families.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RevitOps.Revit.UI.ViewModels;
using Xunit;

namespace RevitOps.Tests
{
    public class BatchFamilyParamsTests
    {
        /// <summary>Writes two families, each with a text "Asset Code" and a length "Width", and returns their folder.</summary>
        internal static string WriteFamilies(AddInSession session)
        {
            var folder = Directory.CreateDirectory(Path.Combine(session.OutputDirectory, "families")).FullName;
            foreach (var name in new[] { "Chair", "Desk" })
            {
                // Each line reads name|type|GUID|spec with the GUID slot left empty; the first
                // test expects the run to rename the line and fill in the shared parameter's GUID.
                File.WriteAllLines(Path.Combine(folder, name + ".rfa"), new[] { "Asset Code|type||autodesk.spec:spec.string-2.0.0", "Width|type||autodesk.spec.aec:length-2.0.0" });
            }
            return folder;
        }

        private static BatchFamilyParamsViewModel Prepare(AddInSession session)
        {
            var folder = WriteFamilies(session);

            var sharedFile = Path.Combine(session.OutputDirectory, "shared.txt");
            File.WriteAllLines(sharedFile, new[]
            {
                "*GROUP\tID\tNAME",
                "GROUP\t1\tFurniture",
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE",
                "PARAM\t3f2504e0-4f89-11d3-9a0c-0305e82c3301\tCOBie Asset Code\tTEXT\t\t1\t1",
            });

            var vm = session.Get<BatchFamilyParamsViewModel>();
            vm.FolderPath = folder;
            vm.SharedParameterFilePath = sharedFile;
            vm.SharedParameterGroupName = "Furniture";
            vm.NewLegacyParamName = "Asset Code";
            vm.NewSharedParamName = "COBie Asset Code";
            vm.AddMappingCommand.Execute(null);
            return vm;
        }

        [Fact]
        public async Task ReplacesTheParameterInEachFamilyAndKeepsBackups()
        {
            using var session = new AddInSession(trial: true);
            var vm = Prepare(session);

            await vm.RunBatchAsync();

            // Backups sit in the same folder with a .bak.rfa suffix, so they are filtered out
            // before the rewritten families are checked. The last assert expects exactly two
            // backups, one per family.
            foreach (var family in Directory.GetFiles(vm.FolderPath, "*.rfa").Where(f => !f.EndsWith(".bak.rfa")))
            {
                Assert.Contains("COBie Asset Code|type|3f2504e0-4f89-11d3-9a0c-0305e82c3301|autodesk.spec:spec.string-2.0.0", File.ReadAllLines(family));
            }
            Assert.True(Directory.GetFiles(vm.FolderPath, "*.bak.rfa").Length == 2, vm.StatusMessage);
        }

        [Fact]
        public async Task MissingSharedParameterFileIsReported()
        {
            using var session = new AddInSession(trial: true);
            var vm = Prepare(session);
            // Deleting the file after Prepare leaves every other setting in place, so the failure
            // under test is the missing shared parameter file alone.
            File.Delete(vm.SharedParameterFilePath);

            await vm.RunBatchAsync();

            Assert.Contains("Shared Parameter", vm.StatusMessage);
            Assert.Equal(0, vm.ProcessedCount);
        }
    }
}
