/*
 * Shows the parameter synchronization view model in a window, initializing it asynchronously once
 * the window loads and disposing it when the window closes. Each Browse button opens a file
 * dialog, seeded from the folder of the current path when that folder exists, and writes the
 * chosen workbook path back to the view model's export or import property.
 */
using System;
using RevitOps.Revit.UI.ViewModels;

namespace RevitOps.Revit.UI.Views
{
    /// <summary>
    /// Interaction logic for ParameterSyncWindow.xaml
    /// </summary>
    public partial class ParameterSyncWindow
    {
        #region Fields

        private readonly ParameterSyncViewModel _viewModel;

        #endregion Fields

        #region Constructors

        /// <summary>
        ///     Creates a new instance of the <see cref="ParameterSyncWindow" /> and binds the supplied view model.
        /// </summary>
        /// <param name="viewModel">Prepared parameter synchronization view model.</param>
        public ParameterSyncWindow( ParameterSyncViewModel viewModel )
        {
            // Rejects a null view model up front, since every handler dereferences it.
            _viewModel = viewModel ?? throw new ArgumentNullException( nameof( viewModel ) );
            Themes.ThemeManager.ApplyToWindow( this );
            InitializeComponent();
            DataContext = _viewModel;

            // Closed fires once per window, so the view model is disposed once.
            Loaded += OnWindowLoaded;
            Closed += OnWindowClosed;
        }

        #endregion Constructors

        #region Methods

        private async void OnWindowLoaded( object sender, System.Windows.RoutedEventArgs e )
        {
            await _viewModel.InitializeAsync();
        }

        private void OnWindowClosed( object sender, EventArgs e )
        {
            _viewModel.Dispose();
        }

        private void OnBrowseExportPathClick( object sender, System.Windows.RoutedEventArgs e )
        {
            // For "C:\Exports\params.xlsx" this gives "C:\Exports" and pre-fills "params.xlsx"; a
            // bare file name gives an empty directory, which the check below skips.
            var directory = System.IO.Path.GetDirectoryName( _viewModel.ExportXlsxPath );

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Select Excel Export Destination",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = System.IO.Path.GetFileName( _viewModel.ExportXlsxPath )
            };

            if ( !string.IsNullOrWhiteSpace( directory ) && System.IO.Directory.Exists( directory ) )
            {
                dialog.InitialDirectory = directory;
            }

            // ShowDialog returns a nullable bool, so comparing to true treats cancel and null
            // alike and leaves the path unchanged.
            if ( dialog.ShowDialog( this ) == true )
            {
                _viewModel.ExportXlsxPath = dialog.FileName;
            }
        }

        private void OnBrowseImportPathClick( object sender, System.Windows.RoutedEventArgs e )
        {
            var directory = System.IO.Path.GetDirectoryName( _viewModel.ImportXlsxPath );

            // Unlike the export dialog, no file name is pre-filled, and CheckFileExists limits the
            // choice to an existing workbook.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Modified Excel Workbook",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                CheckFileExists = true
            };

            if ( !string.IsNullOrWhiteSpace( directory ) && System.IO.Directory.Exists( directory ) )
            {
                dialog.InitialDirectory = directory;
            }

            if ( dialog.ShowDialog( this ) == true )
            {
                _viewModel.ImportXlsxPath = dialog.FileName;
            }
        }

        #endregion Methods
    }
}
