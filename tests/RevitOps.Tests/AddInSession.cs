using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Nice3point.Revit.Toolkit;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Models.Licensing;
using RevitOps.Licensing;
using RevitOps.Revit;
using RevitOps.Revit.UI.ViewModels;
using RevitOps.StandInHost;
using RevitOps.StandInLicenseServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitOps.Tests
{
    /// <summary>
    /// Starts the add-in as the host does: the licence-server stand-in behind the licence settings,
    /// App.OnStartup on the API thread with the App's own licence service, the demo document opened
    /// straight after, and a trial started from the licence settings when asked. The user's local
    /// data and roaming settings folders are fresh ones, or the ones given to share with an earlier
    /// session.
    /// </summary>
    internal sealed class AddInSession : IDisposable
    {
        private readonly App _app = new App();
        private readonly UIControlledApplication _controlled;

        public AddInSession(bool trial, string? dataDirectory = null, string? loginUserId = null)
        {
            DataDirectory = dataDirectory ?? LicensingTests.TempDirectory();
            // On .NET outside Windows these two variables decide where LocalApplicationData and
            // ApplicationData resolve, so the add-in's logs, licence data and settings land under
            // DataDirectory.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDirectory);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(DataDirectory, "config"));
            Environment.SetEnvironmentVariable("REVITOPS_LICENSE_URL", Server.BaseUrl);
            Environment.SetEnvironmentVariable("REVITOPS_ENTITLEMENT_URL", Server.EntitlementUrl);
            var session = new UIApplication(new Application { LoginUserId = loginUserId });
            RevitContext.Session = session;
            _controlled = new UIControlledApplication(session, new AddInId(Guid.NewGuid()));
            // A failed startup throws from the constructor, so the test fails before it gets a
            // document.
            Assert.Equal(Result.Succeeded, RevitContext.RunOnApiThread(_ => _app.OnStartup(_controlled)));
            Document = RevitContext.RunOnApiThread(ui =>
            {
                ui.Application.RaiseApplicationInitialized();
                var doc = ui.Application.AddDocument(DemoModel.Create());
                ui.ActiveUIDocument = new UIDocument(doc);
                return doc;
            });
            // The cast throws InvalidCastException if the container registers some other
            // ILicenseService implementation.
            License = (LicenseService)Get<ILicenseService>();
            if (trial)
            {
                var settings = Get<LicenseSettingsViewModel>();
                settings.StartTrialCommand.ExecuteAsync(null).GetAwaiter().GetResult();
                Assert.True(settings.Mode == LicenseMode.Trial30Day, settings.StatusMessage);
            }
        }

        public LicenseServerStandIn Server { get; } = new LicenseServerStandIn();

        public LicenseService License { get; }

        public Document Document { get; }

        public string DataDirectory { get; }

        public string OutputDirectory { get; } = LicensingTests.TempDirectory();

        public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

        /// <summary>
        /// Category alone would also match types, since DemoModel gives its wall type the walls
        /// category. For OST_Walls this gives the three walls without "Generic - 200mm", and
        /// elements with no category are dropped.
        /// </summary>
        public Element[] Elements(BuiltInCategory category) =>
            Document.AllElements.Where(e => e.Category?.BuiltInCategory == category && e is not ElementType).ToArray();

        public void Dispose()
        {
            RevitContext.RunOnApiThread(_ => _app.OnShutdown(_controlled));
            Server.Dispose();
            foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "REVITOPS_LICENSE_URL", "REVITOPS_ENTITLEMENT_URL" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }
    }
}
