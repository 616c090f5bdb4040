/*
 * Exports OxyPlot plot models to TIFF, PNG or SVG files, with a vertical colour-scale column added
 * to the right of the plot. The public entry points use Avalonia dialogs to ask for format,
 * resolution and a target path or folder, then call ExportAsync for each plot. ExportAsync
 * captures the model's colours, bottom-axis settings and axis ranges, applies export values,
 * renders on a worker thread, and restores the captured values in a finally block. Pixel sizes are
 * plot sizes scaled from 96 dpi. The colour-scale bar, column width and font size come from the
 * plot height and DPI, so raster and SVG output share one layout.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using EventArgs = System.EventArgs;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.SkiaSharp;
using SkiaSharp;
using Microsoft.Extensions.Logging;
using TEMImage.Lang;
using TEMImage.Shared.Utilities.SavePlot.ViewModels;
using TEMImage.Shared.Utilities.SavePlot.Views;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.Types;
using TEMImage.Shared.Localization;
using MessageDialog = TEMImage.Shared.UI.MessageDialogs.MessageDialog;

namespace TEMImage.Shared.Utilities.SavePlot
{
    using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
    using Math = System.Math;
    using SvgExporter = OxyPlot.SkiaSharp.SvgExporter;

    public static class SavePlot
    {
        /// <summary>
        /// The four resolutions offered in the dialogs. ExportAsync replaces any other DPI with
        /// DefaultDpi. ScreenDpi is also the base unit: output pixels are plot units multiplied by
        /// dpi / ScreenDpi, so 1200 at 300 dpi gives 3750 pixels.
        /// </summary>
        private const int DefaultDpi = 300;
        private const int ScreenDpi = 96;
        private const int MediumDpi = 150;
        private const int HighQualityDpi = 600;
        /// <summary>
        /// Used when a model reports no usable size. FallbackPlotHeight is also the reference
        /// height for totalScale in the colour-scale sizing.
        /// </summary>
        private const int FallbackPlotWidth = 1200;
        private const int FallbackPlotHeight = 400;

        /// <summary>
        /// Shows the section-selection view and turns its combo-box indices into a
        /// SavePlotBatchOptions. It returns null when there are no sections, when there is no owner
        /// window, or when the dialog is not confirmed.
        /// </summary>
        public static async Task<SavePlotBatchOptions?> PromptForPlotSectionSelectionAsync(
            IReadOnlyList<PlotSection> lines,
            bool useDepth = false,
            bool isXAxisTimeMode = false,
            PlotSection? initiallySelectedSection = null)
        {
            // Nothing is shown for an empty list, because the view would have no lines to offer.
            if (lines.Count == 0 || ResolveOwner() is not { } owner) return null;

            var viewModel = new SavePlotLineSelectionViewModel(
                lines,
                Text("SavePlot_ExportModelSectionTitle"),
                Text("SavePlot_SelectLinesCountFormat"),
                Resources.BulkProc_SelectAll,
                Resources.BulkProc_SelectNone,
                Text("SavePlot_ResolutionLabel"),
                [
                    Text("SavePlot_ResolutionScreen"),
                    Text("SavePlot_ResolutionMedium"),
                    Text("SavePlot_ResolutionPrint"),
                    Text("SavePlot_ResolutionHigh")],
                Text("SavePlot_FormatLabel"),
                [Text("SavePlot_FormatTiff"), Text("SavePlot_FormatPng"), Text("SavePlot_FormatSvg")],
                Text("SavePlot_VerticalExaggerationLabel"),
                Text("SavePlot_AxisLimitsLabel"),
                Text("SavePlot_XAxisLabel"),
                Text("SavePlot_YAxisLabel"),
                Text("SavePlot_MinimumLabel"),
                Text("SavePlot_MaximumLabel"),
                useDepth,
                isXAxisTimeMode,
                Text("SavePlot_YAxisModeLabel"),
                [Resources.ContextMenu_Elevation, Resources.ContextMenu_Depth],
                Text("SavePlot_XAxisTimeUnavailable"),
                initiallySelectedSection);
            var view = new SavePlotLineSelectionView { DataContext = viewModel };
            if (!await view.ShowDialog<bool>(owner)) return null;
            // The index order must match the resolution labels passed above: 0 screen, 1 medium, 2
            // print, 3 high. Any other index falls back to 96 dpi.
            var dpi = viewModel.ResolutionIndex switch
            {
                1 => MediumDpi,
                2 => DefaultDpi,
                3 => HighQualityDpi,
                _ => ScreenDpi
            };
            // Index 0 and any unexpected index give TIFF, matching the label order TIFF, PNG, SVG.
            var format = viewModel.FormatIndex switch
            {
                1 => SavePlotFormat.Png,
                2 => SavePlotFormat.Svg,
                _ => SavePlotFormat.Tiff
            };
            // The factor later multiplies the export height. For example, index 2 turns a 400-unit
            // plot into a 2000-unit one while the width stays the same.
            var verticalExaggeration = viewModel.VerticalExaggerationIndex switch
            {
                1 => 2d,
                2 => 5d,
                _ => 1d
            };
            return new SavePlotBatchOptions(
                viewModel.SelectedLines,
                format,
                dpi,
                verticalExaggeration,
                viewModel.GetAxisLimits(),
                viewModel.UseDepth);
        }

        /// <summary>
        /// Like the other dialog entry points, this returns silently when no desktop owner window
        /// can be found.
        /// </summary>
        public static async Task ShowNoExportSectionsWarningAsync()
        {
            if (ResolveOwner() is not { } owner) return;
            await MessageDialog.Show(owner, Text("SavePlot_WarningTitle"), Text("SavePlot_NoLinesAvailable"), [new(TEMImage.Shared.UI.MessageDialogs.DialogButtonEnum.Ok)]);
        }

        public static async Task ShowNoModelsWarningAsync()
        {
            if (ResolveOwner() is not { } owner) return;
            await MessageDialog.Show(owner, Text("SavePlot_WarningTitle"), Text("SavePlot_NoModelsForInversion"), [new(TEMImage.Shared.UI.MessageDialogs.DialogButtonEnum.Ok)]);
        }

        /// <summary>
        /// Exports one or more plots. It uses a save-file picker when there is exactly one plot.
        /// With several plots it uses a folder picker and a new unique subfolder. A failure partway
        /// stops the loop, logs how many files were written and shows an error dialog instead of
        /// throwing.
        /// </summary>
        public static async Task ExportBatchWithDialogAsync(
            IReadOnlyList<(string Name, PlotModel Model, SavePlotXAxisOptions? XAxisOptions)> plots,
            IColorScaleViewModel colorScale,
            ILogger logger,
            SavePlotXAxisOptions? xAxisOptions = null,
            string? suggestedFolderName = null,
            Action<int, int>? progressChanged = null,
            int? requestedPlotCount = null,
            int plotWidth = FallbackPlotWidth,
            int plotHeight = FallbackPlotHeight,
            SavePlotBatchOptions? batchOptions = null)
        {
            // An empty list, a missing colour scale or no owner window ends the call before any
            // dialog appears.
            if (plots.Count == 0 || colorScale is null || ResolveOwner() is not { } owner) return;

            // Pre-chosen batch options skip the settings dialog. Only their format and DPI go into
            // SavePlotOptions; exaggeration and limits are read from batchOptions directly below.
            var options = batchOptions is null
                ? await GetOptionsAsync(owner)
                : new SavePlotOptions(batchOptions.Format, batchOptions.Dpi);
            if (options is null) return;
            var extension = options.Value.Format switch
            {
                SavePlotFormat.Tiff => "tif",
                SavePlotFormat.Png => "png",
                SavePlotFormat.Svg => "svg",
                _ => throw new ArgumentOutOfRangeException()
            };
            string? folder = null;
            string? parentFolder = null;
            string? singleFilePath = null;
            // A single plot is written straight to the picked path, so suggestedFolderName is
            // ignored in that case.
            if (plots.Count == 1)
            {
                singleFilePath = await PickFileAsync(owner, options.Value.Format, plots[0].Name);
                if (singleFilePath is null) return;
            }
            else
            {
                var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = Text("SavePlot_SelectFolder"),
                    AllowMultiple = false
                });
                if (folders.Count == 0) return;
                // Storage items without a local file-system path end the export, because the files
                // are written with System.IO.
                parentFolder = folders[0].TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(parentFolder)) return;
            }

            var exported = 0;
            try
            {
                // The subfolder is created inside the try, so a directory error is reported
                // through the same error dialog as a failed plot.
                if (plots.Count > 1) folder = CreateUniqueSubfolder(parentFolder!, suggestedFolderName);
                for (var i = 0; i < plots.Count; i++)
                {
                    var (name, model, itemXAxisOptions) = plots[i];
                    // Per-item x-axis options take precedence over the shared ones. The height is
                    // scaled by the vertical exaggeration and rounded, for example 400 × 2 = 800.
                    // Without batch options the factor is 1.
                    await ExportAsync(
                        singleFilePath ?? Path.Combine(folder!, FileNameSanitizer.Sanitize(name, "ModelPlot", replaceWhitespace: false) + "." + extension),
                        model,
                        colorScale,
                        options.Value.Format,
                        options.Value.Dpi,
                        itemXAxisOptions ?? xAxisOptions,
                        plotWidth,
                        (int)Math.Round(plotHeight * (batchOptions?.VerticalExaggeration ?? 1d)),
                        batchOptions?.AxisLimits);
                    exported++;
                    // Progress is reported against requestedPlotCount when it is given, so a
                    // caller that dropped some plots before this call still sees the original
                    // total.
                    progressChanged?.Invoke(exported, requestedPlotCount ?? plots.Count);
                }
                logger.LogInformation("Exported {Count} model plots to {FolderOrFile}", exported, folder ?? singleFilePath);
                // Plots requested but not passed in count as skipped. For example, 10 requested
                // and 7 exported gives 3, and the total never goes below zero.
                var skipped = Math.Max(0, (requestedPlotCount ?? plots.Count) - exported);
                var message = skipped == 0
                    ? string.Format(Text("SavePlot_BatchExported"), exported, folder ?? singleFilePath)
                    : string.Format(Text("SavePlot_BatchExportedWithSkipped"), exported, skipped, folder ?? singleFilePath);
                await MessageDialog.Show(owner, Resources.Dialog_SuccessTitle, message, [new(TEMImage.Shared.UI.MessageDialogs.DialogButtonEnum.Ok)]);
            }
            catch (Exception exception)
            {
                // The count logged here is the number of files completed before the exception.
                logger.LogError(exception, "Batch plot export stopped after {Count} files in {FolderOrFile}", exported, folder ?? singleFilePath);
                await MessageDialog.Show(owner, Text("Dialog_ErrorTitle"), Text("SavePlot_ExportFailed"), [new(TEMImage.Shared.UI.MessageDialogs.DialogButtonEnum.Ok)]);
            }
        }

        /// <summary>
        /// Sanitizes the suggested name, falling back to "ModelPlots", then appends _2, _3 and so
        /// on until no directory of that name exists. If "ModelPlots" and "ModelPlots_2" already
        /// exist, it creates "ModelPlots_3".
        /// </summary>
        private static string CreateUniqueSubfolder(string parentFolder, string? suggestedName)
        {
            var baseName = FileNameSanitizer.Sanitize(suggestedName, "ModelPlots", replaceWhitespace: false);
            var path = Path.Combine(parentFolder, baseName);
            for (var index = 2; Directory.Exists(path); index++)
                path = Path.Combine(parentFolder, $"{baseName}_{index}");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Exports one plot after the settings dialog and save picker. Cancelling either dialog
        /// returns without writing anything, and export errors are logged and shown rather than
        /// thrown.
        /// </summary>
        public static async Task ExportWithDialogAsync(PlotModel plotModel, IColorScaleViewModel colorScale, ILogger logger, string? suggestedFileName = null, SavePlotXAxisOptions? xAxisOptions = null)
        {
            if (plotModel is null || colorScale is null || ResolveOwner() is not { } owner) return;

            var options = await GetOptionsAsync(owner);
            if (options is null) return;

            var filePath = await PickFileAsync(owner, options.Value.Format, suggestedFileName);
            if (filePath is null) return;

            try
            {
                await ExportAsync(filePath, plotModel, colorScale, options.Value.Format, options.Value.Dpi, xAxisOptions);
                logger.LogInformation("Exported plot image to {FilePath} as {Format} at {Dpi} dpi", filePath, options.Value.Format, options.Value.Dpi);
                await MessageDialog.Show(owner, Resources.Dialog_SuccessTitle, string.Format(Text("SavePlot_ExportedTo"), filePath), [new(TEMImage.Shared.UI.MessageDialogs.DialogButtonEnum.Ok)]);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Plot image export to {FilePath} failed", filePath);
                await MessageDialog.Show(owner, Text("Dialog_ErrorTitle"), Text("SavePlot_ExportFailed"), [new(TEMImage.Shared.UI.MessageDialogs.DialogButtonEnum.Ok)]);
            }
        }

        /// <summary>
        /// Renders one plot model to filePath. The model is temporarily restyled for export:
        /// light-theme text and grid colours, white backgrounds, optional x-axis title and
        /// formatter, and optional axis limits. The finally block puts back the captured values
        /// even when writing fails.
        /// </summary>
        public static async Task ExportAsync(string filePath, PlotModel plotModel, IColorScaleViewModel colorScale, SavePlotFormat format, int dpi = DefaultDpi, SavePlotXAxisOptions? xAxisOptions = null, int? targetPlotWidth = null, int? targetPlotHeight = null, SavePlotAxisLimits? axisLimits = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
            ArgumentNullException.ThrowIfNull(plotModel);
            ArgumentNullException.ThrowIfNull(colorScale);

            // The colour scale is copied into arrays here, before rendering moves to a worker
            // thread, so the worker reads only the snapshot.
            var snapshot = ColorScaleSnapshot.Create(colorScale);
            // For example, 200 dpi is not one of the four choices and becomes 300.
            var normalizedDpi = dpi is ScreenDpi or MediumDpi or DefaultDpi or HighQualityDpi ? dpi : DefaultDpi;
            // Explicit target sizes win over the model's own size. NaN, zero or 1-and-below values
            // fall back to 1200 × 400.
            var plotWidth = ToExportDimension(targetPlotWidth ?? plotModel.Width, FallbackPlotWidth);
            var plotHeight = ToExportDimension(targetPlotHeight ?? plotModel.Height, FallbackPlotHeight);
            var oldBackground = plotModel.Background;
            var oldPlotAreaBackground = plotModel.PlotAreaBackground;
            // Colours are captured before any of them are changed, so Restore returns the model's
            // current look and not the export styling.
            var plotStyleState = PlotStyleExportState.Capture(plotModel);
            XAxisExportState? xAxisState = null;
            AxisLimitsExportState? axisLimitsState = null;
            try
            {
                // The x-axis and limit states are only non-null when something was changed, and
                // only those are restored in the finally block.
                plotStyleState.Apply();
                xAxisState = XAxisExportState.Apply(plotModel, xAxisOptions);
                axisLimitsState = AxisLimitsExportState.Apply(plotModel, axisLimits);
                plotModel.Background = OxyColors.White;
                plotModel.PlotAreaBackground = OxyColors.White;
                // The model is rendered on a worker thread while it still carries the export
                // settings; the finally block restores it only after the write has completed.
                await Task.Run(() => WriteFile(filePath, plotModel, snapshot, format, normalizedDpi, plotWidth, plotHeight));
            }
            finally
            {
                // Restoration runs roughly in the reverse order of the changes, with the style
                // colours reset last.
                plotModel.Background = oldBackground;
                plotModel.PlotAreaBackground = oldPlotAreaBackground;
                xAxisState?.Restore(plotModel);
                axisLimitsState?.Restore();
                plotStyleState.Restore();
            }
        }

        /// <summary>
        /// The format and DPI chosen in the settings dialog.
        /// </summary>
        private readonly record struct SavePlotOptions(SavePlotFormat Format, int Dpi);

        /// <summary>
        /// Choices returned from the section-selection dialog. VerticalExaggeration is a height
        /// multiplier, and UseDepth reports the Y-axis mode selected there.
        /// </summary>
        public sealed record SavePlotBatchOptions(
            IReadOnlyList<PlotSection> Sections,
            SavePlotFormat Format,
            int Dpi,
            double VerticalExaggeration,
            SavePlotAxisLimits AxisLimits,
            bool UseDepth);

        /// <summary>
        /// Colours used for exported plots, read from the application's light theme whatever theme
        /// is currently active.
        /// </summary>
        private readonly record struct PlotExportColors(OxyColor Text, OxyColor Grid, OxyColor DataFit, OxyColor Doi)
        {
            public static PlotExportColors FromLightTheme() => new(
                GetLightThemeColor("Material.onSurface", OxyColors.Black),
                GetLightThemeColor("Material.outlineVariant", OxyColor.FromRgb(229, 231, 235)),
                GetLightThemeColor("Plot.Model.DataFit", OxyColors.Black),
                GetLightThemeColor("Plot.Model.Doi", OxyColor.FromRgb(176, 0, 109)));

            /// <summary>
            /// Looks up the resource for the light theme variant. It accepts an Avalonia Color, a
            /// solid brush or an OxyColor, and returns the fallback for a missing key or any other
            /// resource type.
            /// </summary>
            private static OxyColor GetLightThemeColor(string resourceKey, OxyColor fallback)
            {
                if (Application.Current?.TryGetResource(resourceKey, ThemeVariant.Light, out var resource) != true)
                    return fallback;

                return resource switch
                {
                    Color color => OxyColor.FromArgb(color.A, color.R, color.G, color.B),
                    ISolidColorBrush brush => OxyColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B),
                    OxyColor color => color,
                    _ => fallback
                };
            }
        }

        /// <summary>
        /// Holds the plot, axis and tagged-annotation colours captured before export, together with
        /// the light-theme colours to apply. Apply and Restore must be called on the same captured
        /// instance.
        /// </summary>
        private readonly record struct PlotStyleExportState(
            PlotModel PlotModel,
            OxyColor TextColor,
            OxyColor PlotAreaBorderColor,
            IReadOnlyList<AxisExportColors> Axes,
            IReadOnlyList<AnnotationExportColors> Annotations,
            PlotExportColors ExportColors)
        {
            /// <summary>
            /// The axis text colour is read and written through the PlotElement base type, both
            /// here and in Apply and Restore.
            /// </summary>
            public static PlotStyleExportState Capture(PlotModel plotModel)
            {
                var axes = plotModel.Axes.Select(axis => new AxisExportColors(
                    axis,
                    ((PlotElement)axis).TextColor,
                    axis.TitleColor,
                    axis.TicklineColor,
                    axis.AxislineColor,
                    axis.MajorGridlineColor,
                    axis.MinorGridlineColor)).ToArray();

                // Only annotations that AnnotationExportColors recognises by tag are kept. All
                // other annotations keep their colours during export.
                var annotations = plotModel.Annotations
                    .Select(AnnotationExportColors.Capture)
                    .Where(annotation => annotation.HasValue)
                    .Select(annotation => annotation!.Value)
                    .ToArray();

                return new PlotStyleExportState(
                    plotModel,
                    plotModel.TextColor,
                    plotModel.PlotAreaBorderColor,
                    axes,
                    annotations,
                    PlotExportColors.FromLightTheme());
            }

            /// <summary>
            /// Text, titles, tick lines and the plot border get the text colour. Axis lines and
            /// both gridline sets get the grid colour.
            /// </summary>
            public void Apply()
            {
                PlotModel.TextColor = ExportColors.Text;
                PlotModel.PlotAreaBorderColor = ExportColors.Text;
                foreach (var axis in Axes)
                {
                    ((PlotElement)axis.Axis).TextColor = ExportColors.Text;
                    axis.Axis.TitleColor = ExportColors.Text;
                    axis.Axis.TicklineColor = ExportColors.Text;
                    axis.Axis.AxislineColor = ExportColors.Grid;
                    axis.Axis.MajorGridlineColor = ExportColors.Grid;
                    axis.Axis.MinorGridlineColor = ExportColors.Grid;
                }

                foreach (var annotation in Annotations)
                    annotation.Apply(ExportColors);
            }

            public void Restore()
            {
                PlotModel.TextColor = TextColor;
                PlotModel.PlotAreaBorderColor = PlotAreaBorderColor;
                foreach (var axis in Axes)
                    axis.Restore();
                foreach (var annotation in Annotations)
                    annotation.Restore();
            }
        }

        /// <summary>
        /// Original colours of one axis, written back by Restore.
        /// </summary>
        private readonly record struct AxisExportColors(
            Axis Axis,
            OxyColor TextColor,
            OxyColor TitleColor,
            OxyColor TicklineColor,
            OxyColor AxislineColor,
            OxyColor MajorGridlineColor,
            OxyColor MinorGridlineColor)
        {
            public void Restore()
            {
                ((PlotElement)Axis).TextColor = TextColor;
                Axis.TitleColor = TitleColor;
                Axis.TicklineColor = TicklineColor;
                Axis.AxislineColor = AxislineColor;
                Axis.MajorGridlineColor = MajorGridlineColor;
                Axis.MinorGridlineColor = MinorGridlineColor;
            }
        }

        /// <summary>
        /// Original colours of one tagged annotation. FirstColor and SecondColor mean fill and
        /// stroke for points and polygons. For polylines, FirstColor is the line colour and
        /// SecondColor is an unused transparent placeholder.
        /// </summary>
        private readonly record struct AnnotationExportColors(Annotation Annotation, OxyColor FirstColor, OxyColor SecondColor)
        {
            /// <summary>
            /// Tags are compared with Equals, so only annotations whose Tag equals one of these
            /// exact strings are restyled, and all others get null.
            /// </summary>
            public static AnnotationExportColors? Capture(Annotation annotation) => annotation switch
            {
                PointAnnotation point when Equals(point.Tag, "DataFitAnnotation")
                    => new AnnotationExportColors(point, point.Fill, point.Stroke),
                PolylineAnnotation polyline when Equals(polyline.Tag, "DataFitAnnotation") || Equals(polyline.Tag, "DOIAnnotation")
                    => new AnnotationExportColors(polyline, polyline.Color, OxyColors.Transparent),
                PolygonAnnotation polygon when Equals(polygon.Tag, "DOIMaskAnnotation")
                    => new AnnotationExportColors(polygon, polygon.Fill, polygon.Stroke),
                _ => null
            };

            public void Apply(PlotExportColors colors)
            {
                switch (Annotation)
                {
                    case PointAnnotation point:
                        point.Fill = colors.DataFit;
                        point.Stroke = colors.DataFit;
                        break;
                    case PolylineAnnotation polyline:
                        // Data-fit polylines take the data-fit colour; the other accepted tag gets
                        // the DOI colour.
                        polyline.Color = Equals(polyline.Tag, "DataFitAnnotation") ? colors.DataFit : colors.Doi;
                        break;
                    case PolygonAnnotation polygon:
                        // The mask becomes white but keeps its original alpha. For example, a fill
                        // with alpha 128 becomes half-transparent white. The polygon stroke is
                        // left unchanged here but is still restored.
                        polygon.Fill = OxyColor.FromAColor(FirstColor.A, OxyColors.White);
                        break;
                }
            }

            public void Restore()
            {
                switch (Annotation)
                {
                    case PointAnnotation point:
                        point.Fill = FirstColor;
                        point.Stroke = SecondColor;
                        break;
                    case PolylineAnnotation polyline:
                        polyline.Color = FirstColor;
                        break;
                    case PolygonAnnotation polygon:
                        polygon.Fill = FirstColor;
                        polygon.Stroke = SecondColor;
                        break;
                }
            }
        }

        /// <summary>
        /// Original bottom-axis title, label formatter, tick style and sizes, and the plot margins,
        /// captured before the export x-axis options replace them.
        /// </summary>
        private sealed record XAxisExportState(
            Axis Axis,
            string Title,
            Func<double, string>? LabelFormatter,
            TickStyle TickStyle,
            double MajorTickSize,
            double MinorTickSize,
            OxyThickness PlotMargins)
        {
            /// <summary>
            /// Returns null, and so changes nothing, when no options are given or the model has no
            /// bottom-positioned axis. Only the first bottom axis is changed.
            /// </summary>
            public static XAxisExportState? Apply(PlotModel plotModel, SavePlotXAxisOptions? options)
            {
                if (options is null) return null;
                var axis = plotModel.Axes.FirstOrDefault(axis => axis.Position == AxisPosition.Bottom);
                if (axis is null) return null;
                var state = new XAxisExportState(
                    axis,
                    axis.Title,
                    axis.LabelFormatter,
                    axis.TickStyle,
                    axis.MajorTickSize,
                    axis.MinorTickSize,
                    plotModel.PlotMargins);
                axis.Title = options.Title;
                axis.LabelFormatter = options.LabelFormatter;
                axis.TickStyle = TickStyle.Outside;
                axis.MajorTickSize = 7;
                axis.MinorTickSize = 4;
                // NaN margins make OxyPlot calculate the margins automatically, so they can grow
                // to fit the new title and outside ticks.
                plotModel.PlotMargins = new OxyThickness(double.NaN);
                return state;
            }

            public void Restore(PlotModel plotModel)
            {
                Axis.Title = Title;
                Axis.LabelFormatter = LabelFormatter;
                Axis.TickStyle = TickStyle;
                Axis.MajorTickSize = MajorTickSize;
                Axis.MinorTickSize = MinorTickSize;
                plotModel.PlotMargins = PlotMargins;
            }
        }

        /// <summary>
        /// Minimum, Maximum and the visible ActualMinimum/ActualMaximum of each axis whose range
        /// was changed for export.
        /// </summary>
        private sealed record AxisLimitsExportState(IReadOnlyList<(Axis Axis, double Minimum, double Maximum, double ActualMinimum, double ActualMaximum)> Axes)
        {
            public static AxisLimitsExportState? Apply(PlotModel plotModel, SavePlotAxisLimits? limits)
            {
                if (limits is null) return null;
                var axes = new List<(Axis Axis, double Minimum, double Maximum, double ActualMinimum, double ActualMaximum)>();
                // Applies limits to the first axis at the given position. It skips the axis when
                // both limits are missing or when the maximum is not above the minimum; for
                // example, 5 and 5 leave the axis untouched.
                void ApplyTo(AxisPosition position, double? minimum, double? maximum)
                {
                    if (minimum is null && maximum is null) return;
                    if (minimum is { } lowerBound && maximum is { } upperBound && upperBound <= lowerBound) return;
                    var axis = plotModel.Axes.FirstOrDefault(candidate => candidate.Position == position);
                    if (axis is null) return;
                    axes.Add((axis, axis.Minimum, axis.Maximum, axis.ActualMinimum, axis.ActualMaximum));
                    // With both limits the axis is zoomed to that range. With only one, the zoom
                    // is reset so the missing side is calculated again, and just the given bound
                    // is fixed.
                    if (minimum is { } lower && maximum is { } upper) axis.Zoom(lower, upper);
                    else
                    {
                        axis.Reset();
                        if (minimum is { } lower2) axis.Minimum = lower2;
                        if (maximum is { } upper2) axis.Maximum = upper2;
                    }
                }

                ApplyTo(AxisPosition.Bottom, limits.XMinimum, limits.XMaximum);
                ApplyTo(AxisPosition.Left, limits.YMinimum, limits.YMaximum);
                // Returning null when nothing changed means ExportAsync has nothing to restore.
                return axes.Count == 0 ? null : new AxisLimitsExportState(axes);
            }

            /// <summary>
            /// Puts back Minimum and Maximum, then zooms back to the previously visible range. If
            /// that range was not finite and increasing, for example before the first render, the
            /// zoom is reset instead.
            /// </summary>
            public void Restore()
            {
                foreach (var (axis, minimum, maximum, actualMinimum, actualMaximum) in Axes)
                {
                    axis.Minimum = minimum;
                    axis.Maximum = maximum;
                    if (double.IsFinite(actualMinimum) && double.IsFinite(actualMaximum) && actualMaximum > actualMinimum)
                        axis.Zoom(actualMinimum, actualMaximum);
                    else axis.Reset();
                }
            }
        }

        /// <summary>
        /// Vertical position of the colour-scale bar in output pixels, aligned with the plot area.
        /// </summary>
        private readonly record struct ColorScaleLayout(int BarTop, int BarHeight)
        {
            /// <summary>
            /// Plot-area coordinates are multiplied by scale to get pixels. A plot area that is not
            /// finite or is 1 unit or less makes the bar span the full height. Otherwise the top is
            /// clamped to [0, plotHeight−1] and the bottom to [top+1, plotHeight], so the height is
            /// at least 1. For example, top 20 and bottom 380 at scale 1 give a bar at 20 with
            /// height 360.
            /// </summary>
            public static ColorScaleLayout Create(OxyRect plotArea, int plotHeight, double scale = 1)
            {
                if (!double.IsFinite(plotArea.Top) || !double.IsFinite(plotArea.Height) || plotArea.Height <= 1)
                    return new ColorScaleLayout(0, plotHeight);

                var barTop = Math.Clamp((int)Math.Round(plotArea.Top * scale), 0, plotHeight - 1);
                var barBottom = Math.Clamp((int)Math.Round(plotArea.Bottom * scale), barTop + 1, plotHeight);
                return new ColorScaleLayout(barTop, barBottom - barTop);
            }
        }

        /// <summary>
        /// Combines the bar position with the font size derived from the bar height, so the raster
        /// and SVG paths compute the same values.
        /// </summary>
        private readonly record struct ColorScaleDrawingLayout(int BarTop, int BarHeight, int FontSize)
        {
            public static ColorScaleDrawingLayout Create(
                ColorScaleLayout layout,
                double totalScale,
                double dpiScale)
            {
                var fontSize = GetColorScaleFontSize(layout.BarHeight, totalScale, dpiScale);
                return new ColorScaleDrawingLayout(layout.BarTop, layout.BarHeight, fontSize);
            }
        }

        /// <summary>
        /// Horizontal layout of the colour-scale column: total width, bar left edge and width, and
        /// the x position of the rotated title.
        /// </summary>
        private readonly record struct ColorScaleColumn(int Width, int BarLeft, int BarWidth, int TitleX)
        {
            public static ColorScaleColumn Create(
                int plotHeight,
                string title,
                IReadOnlyList<ColorScaleTick> ticks,
                int fontSize,
                double dpiScale,
                double totalScale)
            {
                // Example at 300 dpi with a 1250-pixel height (dpiScale and totalScale both
                // 3.125): the base width is 375. The bar left is max(14, 15) × 3.125 ≈ 47, and the
                // bar width is max(18, 24) × 3.125 = 75.
                var columnWidth = GetColorScaleWidth(plotHeight, dpiScale, totalScale);
                var barLeft = (int)Math.Round(Math.Max(14, columnWidth / dpiScale / 8) * dpiScale);
                var barWidth = (int)Math.Round(Math.Max(18, columnWidth / dpiScale / 5) * dpiScale);
                using var font = new SKFont(SKTypeface.Default, fontSize);
                // The widest labelled tick is measured with the same font size used for drawing.
                // Without labels the width is 0.
                var tickLabelWidth = ticks
                    .Where(tick => !string.IsNullOrWhiteSpace(tick.Label))
                    .Select(tick => font.MeasureText(tick.Label))
                    .DefaultIfEmpty(0)
                    .Max();
                // The title goes right of the bar, the 11-unit tick gap, the widest label and a
                // 14-unit margin, each scaled by DPI.
                var titleX = barLeft +
                    barWidth +
                    (int)Math.Round(11 * dpiScale) +
                    (int)Math.Ceiling(tickLabelWidth) +
                    (int)Math.Round(14 * dpiScale);
                var requiredWidth = titleX + fontSize + (int)Math.Round(8 * dpiScale);
                // The column widens beyond the base width when long tick labels or a large font
                // would otherwise push the title past its edge.
                return new ColorScaleColumn(Math.Max(columnWidth, requiredWidth), barLeft, barWidth, titleX);
            }
        }

        /// <summary>
        /// Immutable copy of the colour scale used by the render thread: palette colours, tick
        /// positions and labels, and the title.
        /// </summary>
        private sealed record ColorScaleSnapshot(IReadOnlyList<OxyColor> Palette, IReadOnlyList<ColorScaleTick> Ticks, string Title)
        {
            public static ColorScaleSnapshot Create(IColorScaleViewModel colorScale)
            {
                // An empty palette is replaced by a single gray, so GetColor always has an entry
                // to index. A blank title is replaced by the axis title for the display unit.
                var palette = colorScale.CurrentPalette.Colors.Count > 0 ? colorScale.CurrentPalette.Colors.ToArray() : [OxyColors.Gray];
                var title = string.IsNullOrWhiteSpace(colorScale.Title) ? ModelUnitLabels.AxisTitle(colorScale.DisplayUnit) : colorScale.Title;
                return new ColorScaleSnapshot(palette, colorScale.ColorScaleTicks.ToArray(), title);
            }

            /// <summary>
            /// Maps a position in 0..1, clamped, to the nearest palette entry. For example, with 5
            /// colours, 0.6 × 4 = 2.4 rounds to index 2.
            /// </summary>
            public OxyColor GetColor(double position)
            {
                var index = (int)Math.Round(Math.Clamp(position, 0, 1) * (Palette.Count - 1));
                return Palette[index];
            }
        }

        /// <summary>
        /// Builds a small resolution and format dialog in code. It returns null unless the Export
        /// (Ok) button was chosen.
        /// </summary>
        private static async Task<SavePlotOptions?> GetOptionsAsync(Window owner)
        {
            var resolution = new ComboBox
            {
                Classes = { "outlined-transparent" },
                ItemsSource = new[]
                {
                    Text("SavePlot_ResolutionScreen"),
                    Text("SavePlot_ResolutionMedium"),
                    Text("SavePlot_ResolutionPrint"),
                    Text("SavePlot_ResolutionHigh")
                },
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var format = new ComboBox
            {
                Classes = { "outlined-transparent" },
                ItemsSource = new[] { Text("SavePlot_FormatTiff"), Text("SavePlot_FormatPng"), Text("SavePlot_FormatSvg") },
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var panel = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                MinWidth = 280,
                RowSpacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = Text("SavePlot_ResolutionLabel"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    resolution.WithGridRow(1),
                    new TextBlock
                    {
                        Text = Text("SavePlot_FormatLabel"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }.WithGridRow(2),
                    format.WithGridRow(3)
                }
            };

            var result = await MessageDialog.CreateCustom(
                Text("SavePlot_SettingsTitle"),
                panel,
                new[]
                {
                    new TEMImage.Shared.UI.MessageDialogs.ViewModels.MessageDialogButtonViewModel(TEMImage.Shared.UI.MessageDialogs.DialogButtonEnum.Cancel),
                    new TEMImage.Shared.UI.MessageDialogs.ViewModels.MessageDialogButtonViewModel(Text("SavePlot_Export"), TEMImage.Shared.UI.MessageDialogs.DialogButtonEnum.Ok)
                }).ShowForResult(owner);

            if (result != TEMImage.Shared.UI.MessageDialogs.DialogButtonEnum.Ok) return null;

            // This mapping differs from the section dialog's in its fallback: index 2 and an
            // unselected −1 both give 300 dpi.
            var dpi = resolution.SelectedIndex switch
            {
                0 => ScreenDpi,
                1 => MediumDpi,
                3 => HighQualityDpi,
                _ => DefaultDpi
            };
            // Index 0 and −1 both give TIFF.
            var selectedFormat = format.SelectedIndex switch
            {
                1 => SavePlotFormat.Png,
                2 => SavePlotFormat.Svg,
                _ => SavePlotFormat.Tiff
            };
            return new SavePlotOptions(selectedFormat, dpi);
        }

        /// <summary>
        /// Shows a save picker for the chosen format and returns a local file path, or null when
        /// the user cancels.
        /// </summary>
        private static async Task<string?> PickFileAsync(Window owner, SavePlotFormat format, string? suggestedFileName)
        {
            var extension = format switch
            {
                SavePlotFormat.Tiff => "tif",
                SavePlotFormat.Png => "png",
                SavePlotFormat.Svg => "svg",
                _ => throw new ArgumentOutOfRangeException(nameof(format))
            };

            // The file-type label resource key is built from the enum name, such as
            // SavePlot_FileType_Png. TIFF accepts both .tif and .tiff.
            var fileType = new FilePickerFileType(Text($"SavePlot_FileType_{format}"))
            {
                Patterns = format is SavePlotFormat.Tiff ? ["*.tif", "*.tiff"] : [$"*.{extension}"]
            };
            var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Text("ContextMenu_SavePlot"),
                DefaultExtension = extension,
                SuggestedFileName = FileNameSanitizer.Sanitize(suggestedFileName, Text("SavePlot_DefaultFileName"), replaceWhitespace: false),
                ShowOverwritePrompt = true,
                FileTypeChoices = [fileType]
            });
            // Falls back to the URI's local path when the storage item has no local path; both
            // are already decoded.
            return file?.TryGetLocalPath() ?? file?.Path.LocalPath;
        }

        /// <summary>
        /// Converts the plot size to output pixels, then writes either SVG text or a rendered
        /// raster. An existing file is overwritten.
        /// </summary>
        private static void WriteFile(string filePath, PlotModel plotModel, ColorScaleSnapshot colorScale, SavePlotFormat format, int dpi, int plotWidth, int plotHeight)
        {
            // For example, 1200 × 400 at 150 dpi gives 1875 × 625 pixels.
            var width = (int)Math.Round(plotWidth * dpi / (double)ScreenDpi);
            var height = (int)Math.Round(plotHeight * dpi / (double)ScreenDpi);
            if (format == SavePlotFormat.Svg)
            {
                File.WriteAllText(filePath, BuildSvg(plotModel, colorScale, width, height, dpi), Encoding.UTF8);
                return;
            }

            // RenderRaster returns a new bitmap that this method owns and disposes after encoding.
            using var bitmap = RenderRaster(plotModel, colorScale, width, height, dpi);
            switch (format)
            {
                case SavePlotFormat.Tiff:
                    WriteTiff(filePath, bitmap, dpi);
                    break;
                case SavePlotFormat.Png:
                    using (var image = SKImage.FromBitmap(bitmap))
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    using (var stream = File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        data.SaveTo(stream);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(format));
            }
        }

        /// <summary>
        /// Renders the plot with OxyPlot's PNG exporter, decodes it, and composites it onto a wider
        /// white opaque canvas with the colour scale drawn in the extra column on the right.
        /// </summary>
        private static SKBitmap RenderRaster(PlotModel plotModel, ColorScaleSnapshot colorScale, int plotWidth, int plotHeight, int dpi)
        {
            using var plotStream = new MemoryStream();
            PngExporter.Export(plotModel, plotStream, plotWidth, plotHeight, dpi);
            plotStream.Position = 0;
            using var plot = SKBitmap.Decode(plotStream) ?? throw new InvalidOperationException("Plot rendering produced no image.");
            // PlotArea is in plot units after the export render, so it is scaled by dpi/96 to
            // match the bitmap's pixels.
            var layout = ColorScaleLayout.Create(plotModel.PlotArea, plotHeight, dpi / (double)ScreenDpi);
            var dpiScale = dpi / (double)ScreenDpi;
            // totalScale compares the pixel height with the 400-unit reference height, so column
            // and font sizes grow with both DPI and exaggeration.
            var totalScale = plotHeight / (double)FallbackPlotHeight;
            var drawingLayout = ColorScaleDrawingLayout.Create(layout, totalScale, dpiScale);
            var column = ColorScaleColumn.Create(plotHeight, colorScale.Title, colorScale.Ticks, drawingLayout.FontSize, dpiScale, totalScale);
            // Bgra8888 is required by WriteTiff, which reads each pixel's bytes in blue, green,
            // red, alpha order.
            var result = new SKBitmap(new SKImageInfo(plotWidth + column.Width, plotHeight, SKColorType.Bgra8888, SKAlphaType.Opaque));
            using var canvas = new SKCanvas(result);
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(plot, 0, 0);
            DrawColorScale(canvas, colorScale, plotWidth, column, layout, totalScale, dpiScale);
            return result;
        }

        /// <summary>
        /// Builds one SVG document: OxyPlot's SVG output without its outer svg element, then a
        /// group shifted right by plotWidth holding the gradient bar, rotated title and ticks.
        /// </summary>
        private static string BuildSvg(PlotModel plotModel, ColorScaleSnapshot colorScale, int plotWidth, int plotHeight, int dpi)
        {
            string plotSvg;
            using (var stream = new MemoryStream())
            {
                new SvgExporter { Width = plotWidth, Height = plotHeight }.Export(plotModel, stream);
                plotSvg = Encoding.UTF8.GetString(stream.ToArray());
            }

            // No scale is passed here, so the plot-area coordinates from the SVG export are used
            // as pixel coordinates unchanged.
            var layout = ColorScaleLayout.Create(plotModel.PlotArea, plotHeight);
            var dpiScale = dpi / (double)ScreenDpi;
            var totalScale = plotHeight / (double)FallbackPlotHeight;
            var drawingLayout = ColorScaleDrawingLayout.Create(layout, totalScale, dpiScale);
            var fontSize = drawingLayout.FontSize;
            var column = ColorScaleColumn.Create(plotHeight, colorScale.Title, colorScale.Ticks, fontSize, dpiScale, totalScale);
            var columnWidth = column.Width;
            var barLeft = column.BarLeft;
            var barWidth = column.BarWidth;
            var barTop = drawingLayout.BarTop;
            var barHeight = drawingLayout.BarHeight;
            var tickLeft = barLeft + barWidth;
            var svg = new StringBuilder();
            svg.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // The document is widened by the column width, matching the raster output size.
            svg.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{plotWidth + columnWidth}\" height=\"{plotHeight}\" viewBox=\"0 0 {plotWidth + columnWidth} {plotHeight}\">");
            svg.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"white\"/>");
            // The inner content is embedded as-is, so its own element ids and styles share the
            // document with the colour-scale group.
            svg.AppendLine($"<g transform=\"translate(0,0)\">{InnerSvg(plotSvg)}</g>");
            svg.AppendLine($"<g transform=\"translate({plotWidth},0)\">");
            // The gradient runs from bottom (y1=1) to top (y2=0), so the first palette colour is
            // at the bottom, as in the raster bar.
            svg.AppendLine("<defs><linearGradient id=\"saveplot_palette\" x1=\"0\" y1=\"1\" x2=\"0\" y2=\"0\">");
            for (var index = 0; index < colorScale.Palette.Count; index++)
            {
                // Stops are spread evenly. Three colours give 0%, 50% and 100%, and a single
                // colour sits at 0.
                var offset = colorScale.Palette.Count == 1 ? 0 : 100d * index / (colorScale.Palette.Count - 1);
                svg.AppendLine($"<stop offset=\"{offset.ToString(CultureInfo.InvariantCulture)}%\" stop-color=\"{ToHex(colorScale.Palette[index])}\"/>");
            }
            svg.AppendLine("</linearGradient></defs>");
            // Numbers use the invariant culture so decimal separators are always dots. The title
            // is XML-escaped and rotated −90° around its centre at half the plot height.
            svg.AppendLine($"<text x=\"{column.TitleX}\" y=\"{(plotHeight / 2d).ToString("0.###", CultureInfo.InvariantCulture)}\" text-anchor=\"middle\" dominant-baseline=\"central\" transform=\"rotate(-90 {column.TitleX} {(plotHeight / 2d).ToString(CultureInfo.InvariantCulture)})\" font-family=\"Arial\" font-size=\"{fontSize}\" fill=\"#000000\">{Escape(colorScale.Title)}</text>");
            svg.AppendLine($"<rect x=\"{barLeft}\" y=\"{barTop}\" width=\"{barWidth}\" height=\"{barHeight}\" fill=\"url(#saveplot_palette)\"/>");
            AppendSvgTicks(svg, colorScale.Ticks, tickLeft, barTop, barHeight, fontSize, dpiScale, plotHeight);
            svg.AppendLine("</g></svg>");
            return svg.ToString();
        }

        /// <summary>
        /// Draws the colour-scale column onto the composited canvas, with x positions offset by
        /// left (the plot width).
        /// </summary>
        private static void DrawColorScale(SKCanvas canvas, ColorScaleSnapshot colorScale, int left, ColorScaleColumn column, ColorScaleLayout layout, double totalScale, double dpiScale)
        {
            var barLeft = left + column.BarLeft;
            var barWidth = column.BarWidth;
            var drawingLayout = ColorScaleDrawingLayout.Create(layout, totalScale, dpiScale);
            var barTop = drawingLayout.BarTop;
            var barHeight = drawingLayout.BarHeight;
            var fontSize = drawingLayout.FontSize;
            using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var font = new SKFont(SKTypeface.Default, fontSize);
            var titleX = left + column.TitleX;
            // The title is centred on the whole canvas height, not on the bar.
            var centerY = canvas.LocalClipBounds.MidY;
            var titleWidth = font.MeasureText(colorScale.Title);
            canvas.Save();
            canvas.RotateDegrees(-90f, titleX, centerY);
            canvas.DrawText(colorScale.Title, titleX - titleWidth / 2, centerY + font.Size * 0.35f, SKTextAlign.Left, font, textPaint);
            canvas.Restore();
            using var palettePaint = new SKPaint { IsAntialias = false };
            // The bar is painted one pixel row at a time. Row 0 gets position 1 (last palette
            // colour) and the bottom row gets 0. A 1-pixel bar avoids division by zero through
            // Math.Max.
            for (var y = 0; y < barHeight; y++)
            {
                var position = 1 - (double)y / Math.Max(1, barHeight - 1);
                palettePaint.Color = ToSkColor(colorScale.GetColor(position));
                canvas.DrawRect(barLeft, barTop + y, barWidth, 1, palettePaint);
            }

            using var tickPaint = new SKPaint { Color = SKColors.Black, StrokeWidth = (float)(1.5 * dpiScale), IsAntialias = true };
            using var tickFont = new SKFont(SKTypeface.Default, fontSize);
            foreach (var tick in colorScale.Ticks)
            {
                // Tick positions use the same top-is-1 mapping as the bar rows, clamped to 0..1.
                var y = (float)(barTop + (1 - Math.Clamp(tick.Position, 0, 1)) * Math.Max(0, barHeight - 1));
                var hasLabel = !string.IsNullOrWhiteSpace(tick.Label);
                var tickLength = (hasLabel ? 10 : 5) * dpiScale;
                canvas.DrawLine(barLeft + barWidth, y, barLeft + barWidth + (float)tickLength, y, tickPaint);
                if (!hasLabel) continue;
                // The baseline is kept between one font height from the top and 0.2 font heights
                // above the bottom, so edge labels stay inside the canvas. At font size 44 on a
                // 1250-pixel canvas, that range is 44 to 1241.2.
                var labelY = Math.Clamp(y + tickFont.Size * 0.35f, tickFont.Size, canvas.LocalClipBounds.Height - tickFont.Size * 0.2f);
                canvas.DrawText(tick.Label, barLeft + barWidth + (float)(11 * dpiScale), labelY, SKTextAlign.Left, tickFont, tickPaint);
            }
        }

        /// <summary>
        /// Writes SVG lines and labels for the ticks using the same y mapping as the raster path.
        /// Stroke width is dpiScale and labels start 13 units right of the bar.
        /// </summary>
        private static void AppendSvgTicks(StringBuilder svg, IReadOnlyList<ColorScaleTick> ticks, int tickLeft, int barTop, int barHeight, int fontSize, double dpiScale, int canvasHeight)
        {
            foreach (var tick in ticks)
            {
                var y = barTop + (1 - Math.Clamp(tick.Position, 0, 1)) * Math.Max(0, barHeight - 1);
                var hasLabel = !string.IsNullOrWhiteSpace(tick.Label);
                var tickLength = (hasLabel ? 10 : 5) * dpiScale;
                var ys = y.ToString("0.###", CultureInfo.InvariantCulture);
                svg.AppendLine($"<line x1=\"{tickLeft}\" y1=\"{ys}\" x2=\"{(tickLeft + tickLength).ToString("0.###", CultureInfo.InvariantCulture)}\" y2=\"{ys}\" stroke=\"#000000\" stroke-width=\"{dpiScale.ToString("0.###", CultureInfo.InvariantCulture)}\"/>");
                if (!hasLabel) continue;
                var labelX = tickLeft + 13 * dpiScale;
                var labelY = Math.Clamp(y + fontSize * 0.35, fontSize, canvasHeight - fontSize * 0.2);
                svg.AppendLine($"<text x=\"{labelX.ToString("0.###", CultureInfo.InvariantCulture)}\" y=\"{labelY.ToString("0.###", CultureInfo.InvariantCulture)}\" font-family=\"Arial\" font-size=\"{fontSize}\" fill=\"#000000\">{Escape(tick.Label)}</text>");
            }
        }

        /// <summary>
        /// Writes an uncompressed little-endian TIFF by hand. The layout is an 8-byte header, then
        /// one IFD of 13 entries at offset 8 (2 + 13 × 12 + 4 = 162 bytes). Three 16-bit values
        /// follow at 170, then two dpi/1 rationals at 176 and 184, and RGB pixel data starting at
        /// 192.
        /// </summary>
        private static void WriteTiff(string filePath, SKBitmap bitmap, int dpi)
        {
            // The checked multiply throws on overflow before the file is opened, so an oversized
            // bitmap leaves no partial file.
            var rgbByteCount = checked((uint)(bitmap.Width * bitmap.Height * 3));
            using var stream = File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: false);
            // Both byte-order bytes and the 42 marker form the standard TIFF header, and the uint
            // that follows is the IFD offset.
            writer.Write((byte)0x49);
            writer.Write((byte)0x49);
            writer.Write((ushort)42);
            writer.Write(8u);
            // Entry count. Entries must stay in ascending tag order, and adding or removing one
            // changes the 162-byte IFD size that every offset below depends on.
            writer.Write((ushort)13);
            WriteIfdEntry(writer, 256, 4, 1, (uint)bitmap.Width);
            WriteIfdEntry(writer, 257, 4, 1, (uint)bitmap.Height);
            // Three 16-bit values do not fit in the 4-byte value field, so this entry holds the
            // offset 170 where they are written after the IFD.
            WriteIfdEntry(writer, 258, 3, 3, 8 + 162);
            WriteIfdEntry(writer, 259, 3, 1, 1);
            WriteIfdEntry(writer, 262, 3, 1, 2);
            // Offset of the pixel data, after the 6 bytes of 16-bit values and the two 8-byte
            // rationals.
            WriteIfdEntry(writer, 273, 4, 1, 8 + 162 + 22);
            WriteIfdEntry(writer, 277, 3, 1, 3);
            WriteIfdEntry(writer, 278, 4, 1, (uint)bitmap.Height);
            WriteIfdEntry(writer, 279, 4, 1, rgbByteCount);
            // Rationals are 8 bytes, so these entries point to 176 and 184, where dpi/1 is
            // written.
            WriteIfdEntry(writer, 282, 5, 1, 8 + 162 + 6);
            WriteIfdEntry(writer, 283, 5, 1, 8 + 162 + 14);
            WriteIfdEntry(writer, 284, 3, 1, 1);
            WriteIfdEntry(writer, 296, 3, 1, 2);
            // Zero next-IFD offset: the file holds one image.
            writer.Write(0u);
            writer.Write((ushort)8);
            writer.Write((ushort)8);
            writer.Write((ushort)8);
            // Numerator and denominator of each resolution rational, in the order the two rational
            // entries point to.
            writer.Write((uint)dpi);
            writer.Write(1u);
            writer.Write((uint)dpi);
            writer.Write(1u);
            // The source row stride can be larger than width × 4, so whole RowBytes rows are
            // copied and only the pixel bytes are used.
            var row = new byte[bitmap.RowBytes];
            var rgbRow = new byte[bitmap.Width * 3];
            var pixels = bitmap.GetPixels();
            for (var y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(pixels, y * bitmap.RowBytes), row, 0, row.Length);
                for (var x = 0; x < bitmap.Width; x++)
                {
                    // Converts BGRA to RGB and drops alpha, which the opaque bitmap never uses.
                    var source = x * 4;
                    var target = x * 3;
                    rgbRow[target] = row[source + 2];
                    rgbRow[target + 1] = row[source + 1];
                    rgbRow[target + 2] = row[source];
                }
                writer.Write(rgbRow);
            }
        }

        /// <summary>
        /// Writes one 12-byte IFD entry: tag, type, count, then a 4-byte value or offset.
        /// </summary>
        private static void WriteIfdEntry(BinaryWriter writer, ushort tag, ushort type, uint count, uint value)
        {
            writer.Write(tag);
            writer.Write(type);
            writer.Write(count);
            writer.Write(value);
        }

        /// <summary>
        /// Values that are NaN, infinite or 1 and below give the fallback. Others are rounded, for
        /// example 799.6 gives 800.
        /// </summary>
        private static int ToExportDimension(double value, int fallback)
        {
            if (!double.IsFinite(value) || value <= 1) return fallback;
            return Math.Max(1, (int)Math.Round(value));
        }

        /// <summary>
        /// The base width is one fifth of the height at reference scale, kept between 120 and 180,
        /// then multiplied by dpiScale. With 1250 pixels and scales of 3.125: 400 / 5 = 80, clamped
        /// to 120, giving 375.
        /// </summary>
        private static int GetColorScaleWidth(int plotHeight, double dpiScale, double totalScale)
        {
            var screenWidth = Math.Clamp(Math.Max(1, (int)Math.Round(plotHeight / totalScale)) / 5, 120, 180);
            return Math.Max(1, (int)Math.Round(screenWidth * dpiScale));
        }

        /// <summary>
        /// The base size is the bar height at reference scale divided by 38, kept between 14 and
        /// 18, then multiplied by dpiScale. A 1126-pixel bar at scales of 3.125 gives 360 / 38 = 9,
        /// clamped to 14, giving 44.
        /// </summary>
        private static int GetColorScaleFontSize(int barHeight, double totalScale, double dpiScale)
        {
            var screenFontSize = Math.Clamp(Math.Max(1, (int)Math.Round(barHeight / totalScale)) / 38, 14, 18);
            return Math.Max(1, (int)Math.Round(screenFontSize * dpiScale));
        }

        /// <summary>
        /// Returns the text between the first svg start tag's closing '&gt;' and the last closing
        /// svg tag. For example, "&lt;svg a&gt;&lt;g/&gt;&lt;/svg&gt;" gives "&lt;g/&gt;". Without
        /// a start tag or closing tag, the whole input is returned.
        /// </summary>
        private static string InnerSvg(string svg)
        {
            var start = svg.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
            if (start < 0) return svg;
            var contentStart = svg.IndexOf('>', start) + 1;
            var contentEnd = svg.LastIndexOf("</svg>", StringComparison.OrdinalIgnoreCase);
            return contentStart > 0 && contentEnd >= contentStart ? svg[contentStart..contentEnd] : svg;
        }

        /// <summary>
        /// Prefers the active window so dialogs open over the window the user is working in, and
        /// falls back to the main window. Outside a classic desktop lifetime it returns null.
        /// </summary>
        private static Window? ResolveOwner()
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime) return null;
            return lifetime.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime.MainWindow;
        }

        /// <summary>
        /// A missing resource returns the key itself, so dialogs show the key instead of failing.
        /// </summary>
        private static string Text(string key)
        {
            return Resources.ResourceManager.GetString(key, Resources.Culture) ?? key;
        }
        /// <summary>
        /// Escapes XML special characters so titles and labels cannot break the SVG markup.
        /// </summary>
        private static string Escape(string text) => SecurityElement.Escape(text) ?? string.Empty;
        private static SKColor ToSkColor(OxyColor color) => new(color.R, color.G, color.B, color.A);
        /// <summary>
        /// Alpha is not written, so SVG gradient stops carry only RGB.
        /// </summary>
        private static string ToHex(OxyColor color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}
