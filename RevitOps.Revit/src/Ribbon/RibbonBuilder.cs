/*
 * Creates the add-in's ribbon tab and fills it with four panels holding five push buttons. Each
 * button is bound by class name to a command type in the assembly at assemblyPath. Build calls
 * AddPushButton once per button, and AddPushButton draws a 32-pixel and a 16-pixel icon through
 * CreateBadgeIcon from the button's surface colour, accent colour and short monogram. The icons
 * are drawn in code with WPF, so no image files are loaded.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitOps.Revit.Ribbon
{
    /// <summary>
    /// Builds the RevitOps ribbon tab with its five module push buttons.
    /// Ribbon icons are rendered at runtime as badge bitmaps.
    /// </summary>
    public static class RibbonBuilder
    {
        /// <summary>
        /// Tab creation and every panel creation use this name, so changing it moves all the
        /// buttons to a different tab.
        /// </summary>
        public const string TabName = "MinoNor";

        public static void Build(UIControlledApplication application, string assemblyPath)
        {
            // Revit throws its ArgumentException when a tab with this name already exists.
            // Catching it lets the panels be added to that existing tab.
            try { application.CreateRibbonTab(TabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { /* exists */ }

            var sync = application.CreateRibbonPanel(TabName, "Data Sync");
            // The class name string is not checked here. It must match the full name of a command
            // type in the assembly at assemblyPath.
            AddPushButton(sync, "RevitOps_ExcelSync", "Excel\nSync", assemblyPath,
                "RevitOps.Revit.Commands.ParameterSyncCommand",
                "Auditable bidirectional Excel parameter sync with pre-commit diff validation and atomic Revit Undo.",
                "#0F0E0D", "#FAFAF9", "XL");

            var deliverables = application.CreateRibbonPanel(TabName, "Deliverables");
            AddPushButton(deliverables, "RevitOps_BatchExport", "Batch\nExport", assemblyPath,
                "RevitOps.Revit.Commands.BatchDeliverablesCommand",
                "Batch export Sheet Sets to PDF, DWG, and IFC with ISO 19650 naming and automatic paper sizing.",
                "#0F0E0D", "#CCCAC6", "ISO");

            var qa = application.CreateRibbonPanel(TabName, "Model QA");
            AddPushButton(qa, "RevitOps_ModelHealth", "Warning\nTriage", assemblyPath,
                "RevitOps.Revit.Commands.ModelHealthCommand",
                "Triage model warnings against firm rulesets, isolate in 3D QA SectionBox, export snapshots, and configure Guardrails Lite.",
                "#1F1D1A", "#FAFAF9", "QA");
            // A second button on the same panel; Model QA is the only panel holding two.
            AddPushButton(qa, "RevitOps_BatchFamily", "Family\nParams", assemblyPath,
                "RevitOps.Revit.Commands.BatchFamilyParamsCommand",
                "Batch-replace broken or legacy parameters across folders of .rfa families with standardized Shared Parameters.",
                "#1F1D1A", "#ADABA5", "RFA");

            var settings = application.CreateRibbonPanel(TabName, "Settings");
            AddPushButton(settings, "RevitOps_License", "License &\nTheme", assemblyPath,
                "RevitOps.Revit.Commands.LicenseSettingsCommand",
                "Manage named/floating seat license, 14-day offline grace status, and Light/Dark UI theme.",
                "#33312C", "#FAFAF9", "KEY");
        }

        /// <summary>
        /// Adds a native RibbonItem (PushButton) with large and small badge icons
        /// showing a plain-text monogram.
        /// </summary>
        private static void AddPushButton(RibbonPanel panel, string name, string text, string assemblyPath, string className, string tooltip,
            string surfaceHex, string accentRuleHex, string glyph)
        {
            // The \n in text splits the label over two lines. Each button's name must be unique.
            var button = new PushButtonData(name, text, assemblyPath, className)
            {
                ToolTip = tooltip
            };
            // Where WPF cannot be loaded (a host without PresentationCore) the button keeps its text label.
            try { SetBadgeIcons(button, surfaceHex, accentRuleHex, glyph); }
            catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is TypeLoadException) { }

            panel.AddItem(button);
        }

        private static void SetBadgeIcons(PushButtonData button, string surfaceHex, string accentRuleHex, string glyph)
        {
            button.LargeImage = CreateBadgeIcon(surfaceHex, accentRuleHex, glyph, 32);
            button.Image = CreateBadgeIcon(surfaceHex, accentRuleHex, glyph, 16);
        }

        /// <summary>
        /// Renders a flat badge icon: a rounded tile on the given surface colour with a fine
        /// border, an accent rule on large icons, and a centered monogram glyph in Segoe UI.
        /// The returned bitmap is frozen.
        /// </summary>
        private static System.Windows.Media.Imaging.RenderTargetBitmap CreateBadgeIcon(
            string surfaceHex, string accentRuleHex, string glyph, int size)
        {
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // ConvertFromString parses the hex strings passed in from Build. Each brush and
                // pen is frozen before use.
                var surface = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(surfaceHex));
                surface.Freeze();
                var border = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#524F49"));
                border.Freeze();
                // The large icon gets a thicker outline, 1.25 units against 0.8 on the small one.
                var borderPen = new System.Windows.Media.Pen(border, size >= 32 ? 1.25 : 0.8);
                borderPen.Freeze();
                var paper = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FAFAF9"));
                paper.Freeze();
                var gold = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(accentRuleHex));
                gold.Freeze();

                // The tile is inset one unit on each side to leave room for the border stroke. At
                // size 32 the frame runs from 1,1 to 31,31 with corner radius 4.
                var frame = new System.Windows.Rect(1, 1, size - 2, size - 2);
                double radius = size >= 32 ? 4.0 : 2.0;
                dc.DrawRoundedRectangle(surface, borderPen, frame, radius, radius);

                // Accent rule near the bottom edge
                if (size >= 32)
                {
                    // At size 32 the rule runs from x 5 to x 27 at y 27 and is 1.4 units tall.
                    dc.DrawRectangle(gold, null, new System.Windows.Rect(5, size - 5, size - 10, 1.4));
                }

                // On large icons, three-letter glyphs such as ISO, RFA and KEY get 9.5 and
                // two-letter ones such as XL and QA get 11.5. Small icons use 6.0 whatever the
                // length.
                double fontSize = size >= 32 ? (glyph.Length > 2 ? 9.5 : 11.5) : 6.0;
                var typeface = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal);
                var text = new System.Windows.Media.FormattedText(glyph, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, typeface, fontSize, paper, 1.0);
                // Centres the measured text and lifts it one unit on large icons. For text 16 wide
                // on a size-32 icon, the x origin is (32 - 16) / 2 = 8.
                var origin = new System.Windows.Point((size - text.Width) / 2.0, (size - text.Height) / 2.0 - (size >= 32 ? 1 : 0));
                dc.DrawText(text, origin);
            }

            // At 96 DPI one drawing unit is one pixel, which matches the pixelsPerDip of 1.0 given
            // to FormattedText.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap immutable and usable from threads other than the one that
            // rendered it.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
