/*
 * Stand-in host (not Revit): does what Revit does with an add-in, on this stand-in API. It reads
 * the .addin manifest, loads the assembly and creates the IExternalApplication, calls OnStartup
 * on the API thread, prints the ribbon, opens a document (the demo project, or the file given with
 * --open), runs each ribbon command named with --run, with --stay waits, as Revit stays open until
 * its user closes it, for a line or the end of its standard input, then calls OnShutdown and prints
 * the add-in's log lines written during the run. Unless REVITOPS_LICENSE_URL and REVITOPS_ENTITLEMENT_URL
 * are set, it starts the licence-server stand-in on this machine and points them at it.
 *
 *   RevitHost.exe [manifest.addin] [--open file] [--run CommandClassName]... [--idle n] [--stay]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit;

namespace RevitOps.StandInHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            string manifest = args.FirstOrDefault(a => a.EndsWith(".addin", StringComparison.OrdinalIgnoreCase)) ?? Path.Combine(exeDir, "RevitOps.addin");
            string? openPath = Option(args, "--open").FirstOrDefault();
            var commands = Option(args, "--run").ToList();
            int idleTicks = int.TryParse(Option(args, "--idle").FirstOrDefault(), out var n) ? n : 1;

            var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitOps", "Logs", "revitops.log");
            long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;

            bool setLicenseUrl = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("REVITOPS_LICENSE_URL"));
            bool setEntitlementUrl = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("REVITOPS_ENTITLEMENT_URL"));
            using var licenseServer = setLicenseUrl || setEntitlementUrl ? new StandInLicenseServer.LicenseServerStandIn() : null;
            if (setLicenseUrl)
            {
                Environment.SetEnvironmentVariable("REVITOPS_LICENSE_URL", licenseServer!.BaseUrl);
            }
            if (setEntitlementUrl)
            {
                Environment.SetEnvironmentVariable("REVITOPS_ENTITLEMENT_URL", licenseServer!.EntitlementUrl);
            }

            var session = new UIApplication(new Application { LoginUserId = Environment.GetEnvironmentVariable("REVITOPS_STANDIN_LOGIN") });
            RevitContext.Session = session;

            var addIn = XDocument.Load(manifest).Root!.Elements("AddIn").First(e => (string?)e.Attribute("Type") == "Application");
            var assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest))!, (string)addIn.Element("Assembly")!);
            var app = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance((string)addIn.Element("FullClassName")!)!;
            var controlled = new UIControlledApplication(session, new AddInId(Guid.Parse((string)addIn.Element("AddInId")!)));
            Console.WriteLine($"Loaded {addIn.Element("FullClassName")!.Value} from {assemblyPath}");

            var started = RevitContext.RunOnApiThread(_ => app.OnStartup(controlled));
            Console.WriteLine($"OnStartup: {started}");
            foreach (var panel in controlled.Panels)
            {
                Console.WriteLine($"Ribbon [{panel.Tab}] {panel.Name}: " + string.Join(", ", panel.Items.Select(b => $"{b.Text.Replace('\n', ' ')} ({b.ClassName})")));
            }

            RevitContext.RunOnApiThread(ui =>
            {
                ui.Application.RaiseApplicationInitialized();
                var doc = openPath is null ? ui.Application.AddDocument(DemoModel.Create()) : ui.Application.OpenDocumentFile(openPath);
                ui.ActiveUIDocument = new UIDocument(doc);
                Console.WriteLine($"Opened document '{doc.Title}' with {doc.AllElements.Count()} elements.");
                for (int i = 0; i < idleTicks; i++) ui.RaiseIdling();
                return 0;
            });

            var buttons = controlled.Panels.SelectMany(p => p.Items).ToList();
            foreach (var name in commands)
            {
                var button = buttons.FirstOrDefault(b => b.ClassName == name || b.ClassName.EndsWith("." + name) || b.Name == name);
                if (button is null)
                {
                    Console.WriteLine($"Command {name}: no such ribbon button");
                    continue;
                }
                var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName)!;
                string message = string.Empty;
                var result = RevitContext.RunOnApiThread(ui => command.Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
                Console.WriteLine($"Command {button.ClassName}: {result}{(message.Length > 0 ? " - " + message : string.Empty)}");
            }

            if (args.Contains("--stay")) Console.ReadLine();

            foreach (var dialog in TaskDialog.Shown) Console.WriteLine($"Dialog: {dialog}");
            var stopped = RevitContext.RunOnApiThread(_ => app.OnShutdown(controlled));
            Console.WriteLine($"OnShutdown: {stopped}");

            if (File.Exists(logFile))
            {
                using var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                stream.Seek(logStart, SeekOrigin.Begin);
                Console.WriteLine("--- revitops.log ---");
                Console.Write(new StreamReader(stream).ReadToEnd());
            }
            return started == Result.Succeeded && stopped == Result.Succeeded ? 0 : 1;
        }

        private static IEnumerable<string> Option(string[] args, string name)
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == name) yield return args[i + 1];
            }
        }
    }
}
