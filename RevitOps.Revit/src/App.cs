/*
 * Acts as the Revit external application: OnStartup builds a dependency-injection container from
 * ConfigureServices and an optional module hook, builds the ribbon, hooks guardrails and scheduled
 * exports onto the application, starts licence checks in the background and tries to attach a
 * smoke-test runner and a local pipe bridge. Services reaches that container through the stored
 * instance, so it throws until the provider is built and again after OnShutdown clears it.
 * OnShutdown releases these pieces, gives the seat release up to two seconds and disposes the
 * container.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using RevitOps.Core.Abstractions;
using RevitOps.Revit.Diagnostics;
using RevitOps.Revit.Modules.Deliverables;
using RevitOps.Revit.Modules.ModelHealth;
using RevitOps.Revit.Modules.ParameterSync;
using RevitOps.Revit.Ribbon;
using RevitOps.Revit.Threading;
using RevitOps.Revit.UI.ViewModels;
using RevitOps.Revit.UI.Views;
using RevitOps.Core.Storage;
using RevitOps.Core.Engines;
using RevitOps.Core.Utilities;
using RevitOps.Licensing;
using RevitOps.Core.Models.Licensing;

namespace RevitOps.Revit
{
    public sealed class App : IExternalApplication
    {
        private static readonly string AddInDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
        private ServiceProvider? _serviceProvider;
        /// <summary>
        /// These four are filled during OnStartup and released in OnShutdown with null-conditional
        /// calls, so shutdown still runs when startup stopped before assigning some of them.
        /// </summary>
        private CadGuardrailsManager? _guardrailsManager;
        private ScheduledExportManager? _scheduledExportManager;
        private LiveSmokeTestRunner? _smokeTestRunner;
        private LocalMcpPipeBridge? _mcpBridge;
        private static App? _instance;

        /// <summary>
        /// Module assemblies register their own services here.
        /// </summary>
        public static Action<IServiceCollection>? ModuleServiceConfigurator { get; set; }

        /// <summary>
        /// Throws InvalidOperationException when OnStartup has not run, or failed before building
        /// the provider, and after OnShutdown has cleared it.
        /// </summary>
        public static IServiceProvider Services
        {
            get
            {
                var provider = _instance?._serviceProvider;
                if (provider is null)
                {
                    throw new InvalidOperationException("RevitOps add-in has not finished initializing.");
                }
                return provider;
            }
        }

        /// <summary>
        /// Order matters: the encoding provider and assembly fallback come before anything is
        /// resolved, and modules register after the core services, so a module that registers the
        /// same service type again wins single resolves. Any exception is logged in full, the user
        /// sees only its message, and Revit is told the add-in failed.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            _instance = this;
            try
            {
                // Register the code pages encoding provider
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                // Registered before the container is built so assemblies that fail to load during
                // service construction can still be found in the add-in folder.
                RegisterDependencyIsolationFallback();

                var services = new ServiceCollection();
                ConfigureServices(services, application);

                // Let extension modules register their services
                ModuleServiceConfigurator?.Invoke(services);

                // ModuleServiceConfigurator must be set before this point; registrations added to
                // the collection afterwards do not reach this provider.
                _serviceProvider = services.BuildServiceProvider();

                var addInPath = Assembly.GetExecutingAssembly().Location;
                RibbonBuilder.Build(application, addInPath);

                _guardrailsManager = _serviceProvider.GetRequiredService<CadGuardrailsManager>();
                _guardrailsManager.Register(application);

                // Captured by the initialization handler and the background task below; as a
                // singleton it is the same instance OnShutdown later resolves to release the seat.
                var licenseService = _serviceProvider.GetRequiredService<ILicenseService>();
                
                // Pass the Autodesk LoginUserId to the license service once the application has initialized.
                application.ControlledApplication.ApplicationInitialized += (sender, args) =>
                {
                    // The login id is passed only to the concrete LicenseService; if a module
                    // re-registers ILicenseService with another type, this handler does nothing.
                    if (licenseService is RevitOps.Licensing.LicenseService concreteLicense && sender is Autodesk.Revit.ApplicationServices.Application app)
                    {
                        string? loginUserId = null;
                        try
                        {
                            loginUserId = app.LoginUserId;
                        }
                        catch 
                        {
                            loginUserId = null;
                        }

                        if (!string.IsNullOrWhiteSpace(loginUserId))
                        {
                            // Evaluation runs on the thread pool so the event handler returns at
                            // once; it may overlap with InitializeAsync below, and its failures
                            // are swallowed.
                            Task.Run(async () =>
                            {
                                try
                                {
                                    await concreteLicense.SetAutodeskUserIdAndEvaluateAsync(loginUserId!).ConfigureAwait(false);
                                }
                                catch
                                {
                                    // Non-fatal
                                }
                            });
                        }
                    }
                };

                // Initialize license asynchronously early on to resolve initial status
                var licenseInitialization = Task.Run(async () =>
                {
                    try
                    {
                        // OnStartup returns without waiting for this, so licence status may still
                        // be unresolved when the ribbon first appears.
                        await licenseService.InitializeAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        // Non-fatal
                    }
                });

                _scheduledExportManager = _serviceProvider.GetRequiredService<ScheduledExportManager>();
                // Both types are singletons, so the scheduler gets the same export service
                // instance that any other resolve from this container returns. A scheduled run
                // waits for the licence initialization started above.
                _scheduledExportManager.Attach(application, _serviceProvider.GetRequiredService<IDeliverablesExportService>(), licenseInitialization);

                _smokeTestRunner = LiveSmokeTestRunner.TryAttach(application, _serviceProvider);
                _mcpBridge = LocalMcpPipeBridge.TryStart(application, _serviceProvider);

                WriteDiagnosticLog($"RevitOps OnStartup succeeded on Revit {application.ControlledApplication.VersionNumber} ({Environment.Version}).");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                WriteDiagnosticLog($"RevitOps OnStartup FAILED: {ex}");
                TaskDialog.Show("RevitOps Startup Notice", $"RevitOps encountered an initialization error and did not load:\n{ex.Message}");
                return Result.Failed;
            }
        }

        /// <summary>
        /// Tears down in a fixed order: pipe bridge and smoke runner, then event hooks, then the
        /// licence seat while the container still exists, and the container last since it owns the
        /// licence service. Errors are logged by message only and Revit still gets Succeeded.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                _mcpBridge?.Dispose();
                _mcpBridge = null;
                _smokeTestRunner?.Detach(application);
                _smokeTestRunner = null;
                _guardrailsManager?.Unregister(application);
                _guardrailsManager = null;
                _scheduledExportManager?.Detach();
                _scheduledExportManager = null;

                // GetService rather than GetRequiredService, so a missing registration or a
                // cleared provider skips the seat release instead of throwing.
                var licenseService = _serviceProvider?.GetService<ILicenseService>();
                if (licenseService is not null)
                {
                    // Wait at most 2 seconds to keep exit fast
                    licenseService.ReleaseSeatAsync().Wait(TimeSpan.FromSeconds(2));
                }

                // Disposing the provider disposes IDisposable services it created; instances
                // passed in directly, such as the event dispatcher and the application, are not
                // disposed by it.
                _serviceProvider?.Dispose();
                _serviceProvider = null;

                WriteDiagnosticLog("RevitOps OnShutdown completed cleanly.");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                WriteDiagnosticLog($"RevitOps OnShutdown warning: {ex.Message}");
                return Result.Succeeded;
            }
        }

        /// <summary>
        /// Shared services are singletons while view models and windows are transient; where a
        /// window's constructor takes its view model, resolving the window builds a fresh view
        /// model with it.
        /// </summary>
        private static void ConfigureServices(IServiceCollection services, UIControlledApplication application)
        {
            services.AddSingleton(application);

            // Core singletons — shared by all modules
            services.AddSingleton<IRevitEventDispatcher>(new RevitEventDispatcher());
            services.AddSingleton<IExportPresetStore>(_ => new LocalJsonPresetStore());
            services.AddSingleton<IShellLauncher, ShellLauncher>();

            // Licensing services
            services.AddSingleton<ILicenseService>(_ => new LicenseService());

            // ParameterSync module
            services.AddSingleton<IParameterSyncService, RevitParameterSyncService>();
            services.AddTransient<ParameterSyncViewModel>();
            
            // Deliverables module
            services.AddSingleton<IDeliverablesExportService, RevitDeliverablesExportService>();
            services.AddSingleton<ScheduledExportManager>();
            services.AddTransient<DeliverablesExportViewModel>();

            // Core Engines
            services.AddSingleton<WarningClassifierEngine>();

            // CadGuardrails module
            services.AddSingleton<CadGuardrailsManager>();
            services.AddSingleton<IModelHealthService, RevitModelHealthService>();
            services.AddTransient<ModelHealthViewModel>();
            
            // BatchFamilyParams module
            services.AddTransient<BatchFamilyParamsViewModel>();

            // License View Model/Window
            services.AddTransient<LicenseSettingsViewModel>(sp => 
                new LicenseSettingsViewModel(
                    sp.GetRequiredService<ILicenseService>(),
                    null,
                    null));
            // The licence view model factory supplies the licence service and null for its other
            // two arguments.

            // Windows need WPF; where it cannot be loaded (a host without PresentationFramework)
            // the view models and services above still register.
            try { AddWindows(services); }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException)
            {
                WriteDiagnosticLog($"RevitOps windows not registered: {ex.Message}");
            }
        }

        private static void AddWindows(IServiceCollection services)
        {
            services.AddTransient<ParameterSyncWindow>();
            services.AddTransient<DeliverablesExportWindow>();
            services.AddTransient<ModelHealthWindow>();
            services.AddTransient<BatchFamilyParamsWindow>();
            services.AddTransient<LicenseSettingsWindow>();
        }

        /// <summary>
        /// Handles only assemblies the runtime could not find: the requested full name is cut to
        /// its simple name, so a request for ClosedXML with any version or culture becomes
        /// ClosedXML.dll in AddInDirectory, loaded if present; returning null lets the load fail as
        /// usual.
        /// </summary>
        private static void RegisterDependencyIsolationFallback()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                var name = new AssemblyName(args.Name).Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    return null;
                }

                var candidate = Path.Combine(AddInDirectory, $"{name}.dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };
        }

        /// <summary>
        /// Appends one line per call, prefixed with a UTC round-trip timestamp, to revitops.log in
        /// a RevitOps\Logs folder under local application data, creating the folder if needed; any
        /// exception is swallowed.
        /// </summary>
        public static void WriteDiagnosticLog(string message)
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RevitOps",
                    "Logs");

                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, "revitops.log");
                File.AppendAllText(file, $"[{DateTimeOffset.UtcNow:O}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Never block add-in startup for logging.
            }
        }
    }
}
