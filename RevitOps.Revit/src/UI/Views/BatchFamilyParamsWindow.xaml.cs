/*
 * Code-behind for the batch family parameter window: it binds the injected view model and lets two
 * buttons fill it with paths chosen in file dialogs. Folder selection reuses OpenFileDialog with a
 * placeholder file name and keeps only the directory of the returned path.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using RevitOps.Revit.UI.Themes;
using RevitOps.Revit.UI.ViewModels;

namespace RevitOps.Revit.UI.Views
{
    public partial class BatchFamilyParamsWindow : Window
    {
        /// <summary>
        /// A null view model throws before any theming or XAML loading happens.
        /// </summary>
        public BatchFamilyParamsWindow(BatchFamilyParamsViewModel viewModel)
        {
            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            ThemeManager.ApplyToWindow(this);
            InitializeComponent();
            DataContext = ViewModel;
        }

        public BatchFamilyParamsViewModel ViewModel { get; }

        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Folder Containing Revit Family (.rfa) Files",
                CheckFileExists = false,
                CheckPathExists = true,
                ValidateNames = false,
                FileName = "Select Folder"
            };

            // The dialog opens in the stored folder only if that folder still exists.
            if (!string.IsNullOrWhiteSpace(ViewModel.FolderPath) && Directory.Exists(ViewModel.FolderPath))
            {
                dialog.InitialDirectory = ViewModel.FolderPath;
            }

            var result = dialog.ShowDialog();
            if (result == true)
            {
                // Accepting the placeholder inside D:\Families returns D:\Families\Select Folder,
                // which reduces to D:\Families; an empty directory leaves FolderPath unchanged.
                var chosenDir = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrWhiteSpace(chosenDir))
                {
                    ViewModel.FolderPath = chosenDir;
                }
            }
        }

        private void OnBrowseSharedParamFileClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Revit Shared Parameter (.txt) File",
                Filter = "Revit Shared Parameter Files (*.txt)|*.txt|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            // Starts in the previous file's folder only when that folder still exists.
            if (!string.IsNullOrWhiteSpace(ViewModel.SharedParameterFilePath))
            {
                var dir = Path.GetDirectoryName(ViewModel.SharedParameterFilePath);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    dialog.InitialDirectory = dir;
                }
            }

            var result = dialog.ShowDialog();
            if (result == true)
            {
                // The chosen path goes to LoadSharedParameterFileMetadata instead of being set on
                // SharedParameterFilePath here.
                ViewModel.LoadSharedParameterFileMetadata(dialog.FileName);
            }
        }
    }
}
