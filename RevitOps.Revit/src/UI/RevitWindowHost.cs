/*
 * Tracks one modeless window per window type in a static map: ShowModeless restores and activates
 * a loaded window of the requested type, otherwise builds one with the factory, applies the theme,
 * makes Revit's main window its owner and shows it. Closing removes the entry, so the next call
 * builds a new window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using RevitOps.Revit.UI.Themes;

namespace RevitOps.Revit.UI
{
    public static class RevitWindowHost
    {
        private static readonly Dictionary<Type, Window> OpenWindows = new Dictionary<Type, Window>();

        public static TWindow ShowModeless<TWindow>(
            UIApplication uiApp,
            Func<TWindow> factory)
            where TWindow : Window
        {
            // A stored window that is not loaded is replaced, not reused.
            if (OpenWindows.TryGetValue(typeof(TWindow), out var existing) && existing.IsLoaded)
            {
                if (existing.WindowState == WindowState.Minimized)
                {
                    existing.WindowState = WindowState.Normal;
                }
                existing.Activate();
                return (TWindow)existing;
            }

            var window = factory();
            ThemeManager.ApplyToWindow(window);

            var interopHelper = new WindowInteropHelper(window)
            {
                Owner = uiApp.MainWindowHandle
            };

            window.Closed += (_, _) =>
            {
                OpenWindows.Remove(typeof(TWindow));
            };

            OpenWindows[typeof(TWindow)] = window;
            window.Show();
            return window;
        }
    }
}
