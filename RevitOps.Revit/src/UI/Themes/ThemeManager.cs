/*
 * Holds the add-in's Light/Dark theme for all windows. ApplyToWindow gives a window the current
 * theme's brushes (as window resources and its own background and foreground) and keeps it so a
 * later SetTheme or ToggleTheme repaints it; ThemeChanged tells view models of each switch.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace RevitOps.Revit.UI.Themes
{
    public enum AppTheme
    {
        Light,
        Dark
    }

    public static class ThemeManager
    {
        // Held as object so that switching themes needs WPF only when a window is open.
        private static readonly List<object> ThemedWindows = new List<object>();

        public static AppTheme CurrentTheme { get; private set; } = AppTheme.Light;

        public static event EventHandler<AppTheme>? ThemeChanged;

        public static void SetTheme(AppTheme theme)
        {
            CurrentTheme = theme;
            if (ThemedWindows.Count > 0)
            {
                RepaintWindows();
            }
            ThemeChanged?.Invoke(null, theme);
        }

        public static void ToggleTheme() => SetTheme(CurrentTheme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);

        public static void ApplyToWindow(Window window)
        {
            if (!ThemedWindows.Contains(window))
            {
                ThemedWindows.Add(window);
                window.Closed += (_, _) => ThemedWindows.Remove(window);
            }
            Paint(window);
        }

        private static void RepaintWindows()
        {
            foreach (Window window in ThemedWindows.ToArray())
            {
                Paint(window);
            }
        }

        private static void Paint(Window window)
        {
            bool dark = CurrentTheme == AppTheme.Dark;
            var background = new SolidColorBrush(dark ? Color.FromRgb(0x1F, 0x1D, 0x1A) : Color.FromRgb(0xFA, 0xFA, 0xF9));
            var foreground = new SolidColorBrush(dark ? Color.FromRgb(0xFA, 0xFA, 0xF9) : Color.FromRgb(0x0F, 0x0E, 0x0D));
            window.Resources["WindowBackgroundBrush"] = background;
            window.Resources["WindowForegroundBrush"] = foreground;
            window.Background = background;
            window.Foreground = foreground;
        }
    }
}
