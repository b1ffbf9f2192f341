/*
 * Code-behind for the model health window: it binds the injected view model, starts an audit on
 * first load when no snapshot exists, asks the view model to isolate a warning when its grid row
 * is double-clicked, and exports a snapshot to a folder the user picks.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using RevitOps.Revit.UI.Themes;
using RevitOps.Revit.UI.ViewModels;

namespace RevitOps.Revit.UI.Views
{
    public partial class ModelHealthWindow : Window
    {
        public ModelHealthWindow(ModelHealthViewModel viewModel)
        {
            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            ThemeManager.ApplyToWindow(this);
            InitializeComponent();
            DataContext = ViewModel;

            // Run an audit as soon as the window opens if no snapshot is loaded yet.
            Loaded += OnWindowLoaded;
        }

        public ModelHealthViewModel ViewModel { get; }

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first means the audit check runs at most once per window, even if
            // Loaded fires again.
            Loaded -= OnWindowLoaded;
            if (!ViewModel.HasSnapshot)
            {
                await ViewModel.RefreshAuditAsync();
            }
        }

        private async void OnWarningsGridDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Uses the grid's current selection, so only a selected WarningRowItem is acted on;
            // other selections are ignored.
            if (WarningsGrid.SelectedItem is WarningRowItem item)
            {
                await ViewModel.IsolateSelectedWarningAsync(item);
            }
        }

        private async void OnExportSnapshotClick(object sender, RoutedEventArgs e)
        {
            var outputDirectory = PickOutputFolder();
            // A cancelled dialog gives null and nothing is exported.
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                return;
            }

            await ViewModel.ExportSnapshotAsync(outputDirectory);
        }

        /// <summary>
        /// Creates RevitOps\HealthSnapshots under the user's documents folder before opening the
        /// dialog, even if the user then cancels, and returns the directory part of the placeholder
        /// path.
        /// </summary>
        private static string? PickOutputFolder()
        {
            var defaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RevitOps", "HealthSnapshots");
            Directory.CreateDirectory(defaultDirectory);

            var dialog = new OpenFileDialog
            {
                Title = "Select Output Folder for Model Health Snapshot",
                InitialDirectory = defaultDirectory,
                CheckFileExists = false,
                CheckPathExists = true,
                ValidateNames = false,
                FileName = "Select Folder"
            };

            var result = dialog.ShowDialog();
            return result == true ? Path.GetDirectoryName(dialog.FileName) : null;
        }
    }
}
