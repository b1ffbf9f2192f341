/*
 * Tests licence gating through LicenseService backed by a DpapiLeaseStore in a fresh temp folder,
 * talking either to an in-process licence server or to a default server URL. The tests cover a
 * refused activation, and a trial that starts once and persists into a second service on the same
 * store. They also cover a damaged trial record and an app store check at session start. The last
 * test checks the gates each view model keeps closed without a trial.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RevitOps.Core.Models.Licensing;
using RevitOps.Licensing;
using RevitOps.Revit.UI.ViewModels;
using RevitOps.StandInLicenseServer;
using Xunit;

namespace RevitOps.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Only the server URL varies between tests. The lease store lives in the given folder, so
        /// two services built on the same folder share trial and lease records.
        /// </summary>
        internal static LicenseService NewService(string storeDirectory, string serverUrl = "http://localhost:9/") =>
            new LicenseService(new LicenseClientConfig(serverUrl, null), store: new DpapiLeaseStore(storeDirectory));

        internal static string TempDirectory() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "revitops-tests", Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public async Task ActivationIsRefusedByTheServerAndGatesStayClosed()
        {
            using var server = new LicenseServerStandIn();
            using var service = NewService(TempDirectory(), server.BaseUrl);
            var settings = new LicenseSettingsViewModel(service) { LicenseKeyInput = "ANY-KEY-1234" };

            await settings.ActivateSeatCommand.ExecuteAsync(null);

            // One activation attempt sends exactly one request, and the refusal leaves the service
            // in read-only audit mode.
            Assert.Equal(1, server.RequestCount);
            Assert.Equal(LicenseMode.ReadOnlyAuditMode, settings.Mode);
            Assert.Contains("refuses", settings.StatusMessage);
            Assert.False(service.IsFeatureEnabled(ProductFeature.ParameterSyncCommit));
            // Read-only mode still allows the model health audit while the commit gate stays
            // closed.
            Assert.True(service.IsFeatureEnabled(ProductFeature.ModelHealthAudit));
        }

        [Fact]
        public async Task TrialUnlocksGatedFeaturesOnceAndSurvivesRestart()
        {
            var store = TempDirectory();
            using var service = NewService(store);
            await service.InitializeAsync();
            var settings = new LicenseSettingsViewModel(service);
            Assert.False(service.IsFeatureEnabled(ProductFeature.BatchDeliverables));
            Assert.True(settings.StartTrialCommand.CanExecute(null));

            await settings.StartTrialCommand.ExecuteAsync(null);
            Assert.True(settings.Mode == LicenseMode.Trial30Day, settings.StatusMessage);
            // A combined flag value is checked here; the trial is expected to enable all three
            // gated features together.
            Assert.True(service.IsFeatureEnabled(ProductFeature.ParameterSyncCommit | ProductFeature.BatchDeliverables | ProductFeature.BatchFamilyProcessor));
            Assert.False(settings.StartTrialCommand.CanExecute(null));

            using var restarted = NewService(store);
            var again = await restarted.InitializeAsync();
            Assert.Equal(LicenseMode.Trial30Day, again.Mode);
            // A second start on the restored trial returns the existing lease's expiry instead of
            // a fresh 30 days.
            var secondStart = await restarted.StartTrialAsync(30);
            Assert.Equal(service.CurrentStatus.LeaseExpiresAtUtc, secondStart.LeaseExpiresAtUtc);
        }

        [Fact]
        public async Task CorruptedTrialRecordBlocksANewTrial()
        {
            var store = TempDirectory();
            // The record is written as plain text rather than through the store's protection. The
            // test expects the service to refuse a new trial and flag a clock rollback.
            File.WriteAllText(Path.Combine(store, "trial.dat"), "not a protected record");
            using var service = NewService(store);

            var status = await service.InitializeAsync();
            Assert.Equal(LicenseMode.ReadOnlyAuditMode, status.Mode);
            Assert.False(service.CanStartTrial);
            var attempt = await service.StartTrialAsync();
            Assert.True(attempt.ClockRollbackDetected);
            Assert.False(service.IsFeatureEnabled(ProductFeature.ParameterSyncCommit));
        }

        [Fact]
        public async Task AppStoreCheckAsksTheStandInStaysReadOnlyAndStillLetsATrialStart()
        {
            Environment.SetEnvironmentVariable("REVITOPS_AUTODESK_APP_ID", "revitops-test-app");
            try
            {
                using var session = new AddInSession(trial: false, loginUserId: "standin-user");
                // The test polls for up to ten seconds until the session's first server request is
                // seen.
                for (int i = 0; i < 100 && session.Server.RequestCount == 0; i++)
                {
                    await Task.Delay(100);
                }

                Assert.True(session.Server.RequestCount > 0);
                Assert.Equal(LicenseMode.ReadOnlyAuditMode, session.License.CurrentStatus.Mode);
                var settings = session.Get<LicenseSettingsViewModel>();
                // Staying read-only after that check does not stop a trial from starting.
                await settings.StartTrialCommand.ExecuteAsync(null);
                Assert.Equal(LicenseMode.Trial30Day, settings.Mode);
            }
            finally
            {
                Environment.SetEnvironmentVariable("REVITOPS_AUTODESK_APP_ID", null);
            }
        }

        [Fact]
        public async Task GatedJobsAreRefusedWithoutATrial()
        {
            using var session = new AddInSession(trial: false);

            var sync = session.Get<ParameterSyncViewModel>();
            Assert.True(sync.IsReadOnlyAuditMode);
            Assert.False(sync.CommitApprovedCommand.CanExecute(null));

            var deliverables = session.Get<DeliverablesExportViewModel>();
            await deliverables.InitializeAsync();
            deliverables.SelectAllSheetsCommand.Execute(null);
            // Even with every sheet selected, the export command stays disabled without a trial.
            Assert.False(deliverables.RunBatchExportCommand.CanExecute(null));

            var families = session.Get<BatchFamilyParamsViewModel>();
            // The family batch is run directly, and the refusal is read from its status message.
            await families.RunBatchAsync();
            Assert.Contains("locked", families.StatusMessage);
        }
    }
}
