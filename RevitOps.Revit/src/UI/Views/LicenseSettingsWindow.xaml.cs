/*
 * Hosts licence settings: it themes itself, binds the given view model and, when closed, disposes
 * that view model if it implements IDisposable; App registers the view model as transient, so each
 * resolved window owns its own instance.
 */
using System;
using System.Windows;
using RevitOps.Revit.UI.Themes;
using RevitOps.Revit.UI.ViewModels;

namespace RevitOps.Revit.UI.Views
{
    public partial class LicenseSettingsWindow : Window
    {
        public LicenseSettingsWindow(LicenseSettingsViewModel viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            ThemeManager.ApplyToWindow(this);
            InitializeComponent();
            DataContext = viewModel;

            // Dispose the view model when the window closes
            this.Closed += (_, _) =>
            {
                if (DataContext is IDisposable disposableVm)
                {
                    disposableVm.Dispose();
                }
            };
        }
    }
}
