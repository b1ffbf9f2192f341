using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Nice3point.Revit.Toolkit;
using RevitOps.Core.Abstractions;
using RevitOps.Licensing;
using RevitOps.Revit;
using RevitOps.StandInHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitOps.Tests
{
    /// <summary>
    /// Starts the add-in as the host does: App.OnStartup on the API thread, the demo document open,
    /// and a licence service on a fresh store (with a trial started when asked).
    /// </summary>
    internal sealed class AddInSession : IDisposable
    {
        private readonly App _app = new App();
        private readonly UIControlledApplication _controlled;

        public AddInSession(bool trial)
        {
            var session = new UIApplication(new Application());
            RevitContext.Session = session;
            License = LicensingTests.NewService(LicensingTests.TempDirectory());
            App.ModuleServiceConfigurator = services => services.AddSingleton<ILicenseService>(License);
            _controlled = new UIControlledApplication(session, new AddInId(Guid.NewGuid()));
            Assert.Equal(Result.Succeeded, RevitContext.RunOnApiThread(_ => _app.OnStartup(_controlled)));
            Document = RevitContext.RunOnApiThread(ui =>
            {
                ui.Application.RaiseApplicationInitialized();
                var doc = ui.Application.AddDocument(DemoModel.Create());
                ui.ActiveUIDocument = new UIDocument(doc);
                return doc;
            });
            if (trial)
            {
                License.StartTrialAsync().GetAwaiter().GetResult();
            }
        }

        public LicenseService License { get; }

        public Document Document { get; }

        public string OutputDirectory { get; } = LicensingTests.TempDirectory();

        public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

        public Element[] Elements(BuiltInCategory category) =>
            Document.AllElements.Where(e => e.Category?.BuiltInCategory == category && e is not ElementType).ToArray();

        public void Dispose()
        {
            RevitContext.RunOnApiThread(_ => _app.OnShutdown(_controlled));
            App.ModuleServiceConfigurator = null;
        }
    }
}
