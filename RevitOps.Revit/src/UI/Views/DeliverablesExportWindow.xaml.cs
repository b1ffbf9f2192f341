/*
 * Code-behind for the deliverables export window: it binds the injected view model, runs its
 * InitializeAsync on the first Loaded event, and routes theme toggling, output folder selection
 * and preset import and export through dialogs owned by this window. Each dialog handler only
 * collects a path and hands it to the view model.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using RevitOps.Revit.UI.Themes;
using RevitOps.Revit.UI.ViewModels;

namespace RevitOps.Revit.UI.Views
{
    public partial class DeliverablesExportWindow : Window
    {
        private readonly DeliverablesExportViewModel _viewModel;
        /// <summary>
        /// Set before the await, so a second Loaded event, even one arriving while initialization
        /// is still running, never starts it again.
        /// </summary>
        private bool _initialized;

        public DeliverablesExportWindow(DeliverablesExportViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            ThemeManager.ApplyToWindow(this);
            InitializeComponent();
            DataContext = _viewModel;

            Loaded += OnWindowLoaded;
        }

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            await _viewModel.InitializeAsync();
        }

        private void OnToggleThemeClick(object sender, RoutedEventArgs e)
        {
            // The theme switch goes straight to ThemeManager, not through the view model.
            ThemeManager.ToggleTheme();
        }

        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Deliverables Output Folder",
                ValidateNames = false,
                CheckFileExists = false,
                CheckPathExists = true,
                FileName = "Select Folder"
            };

            // Starts in the current output folder only if it exists.
            if (!string.IsNullOrWhiteSpace(_viewModel.OutputDirectory) && Directory.Exists(_viewModel.OutputDirectory))
            {
                dialog.InitialDirectory = _viewModel.OutputDirectory;
            }

            var result = dialog.ShowDialog(this);
            if (result == true)
            {
                // The folder is the directory part of the placeholder file path the dialog
                // returns; an empty result keeps OutputDirectory as it was.
                var chosenDir = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrWhiteSpace(chosenDir))
                {
                    _viewModel.OutputDirectory = chosenDir;
                }
            }
        }

        private async void OnImportPresetClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import Deliverables Preset JSON",
                Filter = "JSON Preset Files (*.json)|*.json|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            // Cancelling the dialog leaves the view model untouched.
            if (dialog.ShowDialog(this) == true)
            {
                await _viewModel.ImportPresetFromFileAsync(dialog.FileName);
            }
        }

        private async void OnExportPresetClick(object sender, RoutedEventArgs e)
        {
            // The suggested name is the preset name plus .json, so a preset named Issue Set
            // proposes Issue Set.json.
            var dialog = new SaveFileDialog
            {
                Title = "Export Deliverables Preset JSON",
                Filter = "JSON Preset Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json",
                FileName = _viewModel.PresetName + ".json"
            };

            if (dialog.ShowDialog(this) == true)
            {
                await _viewModel.ExportPresetToFileAsync(dialog.FileName);
            }
        }
    }
}
