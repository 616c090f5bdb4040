/*
 * Exports a model plot and its colour bar side by side as one image file. ExportPlotWithDialog
 * runs on the UI thread through an options window for DPI and format, a save dialog and an
 * indeterminate progress window, reads the views' rendered sizes, then renders and writes on a
 * worker thread. For TIFF and PNG, each model is rendered to a temporary PNG at the scaled size,
 * and both are joined on one white SkiaSharp bitmap and encoded. For SVG, both models are exported
 * at screen size and their bodies nested in one document, with the colour bar's ids prefixed by
 * the two string helpers. After rendering begins, the temporary files and the progress window are
 * removed whether or not the export succeeds.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using OxyPlot.SkiaSharp;
using OxyPlot.SkiaSharp.Wpf;
using SkiaSharp;

namespace TEMImager.Helper
{
    public static class PngExporter
    {
        /// <summary>
        /// Values follow the order in which the format combo's items are added, though the
        /// selection is mapped to them explicitly below.
        /// </summary>
        private enum ExportFormat
        {
            Tiff = 0,
            Png = 1,
            Svg = 2
        }

        /// <summary>
        /// Opens an export options dialog, then a save dialog, and exports the plot and colorbar
        /// as a single image (TIFF by default; optionally PNG or SVG) without blocking the UI.
        /// </summary>
        /// <param name="owner">Owner window (used for dialogs/positioning).</param>
        /// <param name="modelPlotView">The plot view whose <see cref="PlotView.Model"/> should be exported.</param>
        /// <param name="colorbarPlotView">The colorbar plot view whose <see cref="PlotView.Model"/> should be exported.</param>
        /// <param name="defaultDpiIndex">Default DPI index (0 -> 96 DPI, 1 -> 300 DPI, 2 -> 600 DPI).</param>
        public static async Task ExportPlotWithDialog(
            Window owner,
            PlotView modelPlotView,
            PlotView colorbarPlotView,
            int defaultDpiIndex = 1)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (modelPlotView == null) throw new ArgumentNullException(nameof(modelPlotView));
            if (colorbarPlotView == null) throw new ArgumentNullException(nameof(colorbarPlotView));

            // --- DPI selection dialog ---
            var dpiDialog = new Window
            {
                Title = "Export Settings",
                Width = 360,
                Height = 260,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            var label = new TextBlock
            {
                Text = "Select export resolution (DPI):",
                Margin = new Thickness(0, 0, 0, 10)
            };

            // Clamping keeps an out-of-range default valid: 5 selects the 600 DPI item and -1 the
            // 96 DPI item.
            var comboBox = new ComboBox
            {
                Margin = new Thickness(0, 0, 0, 12),
                SelectedIndex = Math.Clamp(defaultDpiIndex, 0, 2)
            };
            comboBox.Items.Add(new ComboBoxItem { Content = "96 DPI (Screen resolution)" });
            comboBox.Items.Add(new ComboBoxItem { Content = "300 DPI (Print quality)" });
            comboBox.Items.Add(new ComboBoxItem { Content = "600 DPI (High quality)" });

            var formatLabel = new TextBlock
            {
                Text = "Select export format:",
                Margin = new Thickness(0, 8, 0, 10)
            };
            var formatCombo = new ComboBox
            {
                Margin = new Thickness(0, 0, 0, 12),
                SelectedIndex = 0
            };
            formatCombo.Items.Add(new ComboBoxItem { Content = "TIFF (raster, lossless)" });
            formatCombo.Items.Add(new ComboBoxItem { Content = "PNG (raster)" });
            formatCombo.Items.Add(new ComboBoxItem { Content = "SVG (vector)" });

            var buttonsPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var okButton = new Button
            {
                Content = "OK",
                Width = 75,
                Margin = new Thickness(0, 0, 10, 0),
                IsDefault = true
            };

            var cancelButton = new Button
            {
                Content = "Cancel",
                Width = 75,
                IsCancel = true
            };

            buttonsPanel.Children.Add(okButton);
            buttonsPanel.Children.Add(cancelButton);

            panel.Children.Add(label);
            panel.Children.Add(comboBox);
            panel.Children.Add(formatLabel);
            panel.Children.Add(formatCombo);
            panel.Children.Add(buttonsPanel);
            dpiDialog.Content = panel;

            // Captured by both button handlers. It starts false so closing the window from its
            // title bar counts as a cancel, since ShowDialog's own return value is ignored.
            bool? dialogResult = false;

            okButton.Click += (s, args) =>
            {
                dialogResult = true;
                dpiDialog.Close();
            };

            cancelButton.Click += (s, args) =>
            {
                dialogResult = false;
                dpiDialog.Close();
            };

            dpiDialog.ShowDialog();

            if (dialogResult != true) return;

            // The fallback arms cover an unselected combo, giving 300 DPI and TIFF.
            float dpi = comboBox.SelectedIndex switch
            {
                0 => 96f,
                1 => 300f,
                2 => 600f,
                _ => 300f
            };

            var format = formatCombo.SelectedIndex switch
            {
                0 => ExportFormat.Tiff,
                1 => ExportFormat.Png,
                2 => ExportFormat.Svg,
                _ => ExportFormat.Tiff
            };

            // --- SaveFileDialog ---
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Save Plot",
                Filter = format switch
                {
                    ExportFormat.Tiff => "TIFF Image|*.tif;*.tiff",
                    ExportFormat.Png => "PNG Image|*.png",
                    ExportFormat.Svg => "SVG Image|*.svg",
                    _ => "TIFF Image|*.tif;*.tiff"
                },
                DefaultExt = format switch
                {
                    ExportFormat.Tiff => ".tif",
                    ExportFormat.Png => ".png",
                    ExportFormat.Svg => ".svg",
                    _ => ".tif"
                }
            };

            // A cancelled or closed save dialog ends the export before anything is rendered or
            // shown.
            if (saveFileDialog.ShowDialog(owner) != true) return;

            // --- Progress dialog (non-blocking UI) ---
            var plot = modelPlotView.Model;
            var colorbar = colorbarPlotView.Model;

            if (plot == null || colorbar == null)
            {
                MessageBox.Show(owner, "Plot or colorbar model is null.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var progressWin = new Window
            {
                Title = "Exporting…",
                Width = 350, Height = 100,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize
            };
            var progressPanel = new StackPanel { Margin = new Thickness(20) };
            progressPanel.Children.Add(new TextBlock
            {
                Text = "Please wait while the image is exported…",
                Margin = new Thickness(0, 0, 0, 8)
            });
            progressPanel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 16 });
            progressWin.Content = progressPanel;
            // Show rather than ShowDialog lets the method go on; the window is closed in the
            // finally block after the export attempt.
            progressWin.Show();

            // Capture ActualWidth/Height on the UI thread
            int plotWidth = 0, plotHeight = 0;
            int colorbarWidth = 0, colorbarHeight = 0;

            // Max(1, …) turns a zero or fractional size into 1, which the checks below read as a
            // view that has not been laid out.
            await owner.Dispatcher.InvokeAsync(() =>
            {
                plotWidth = Math.Max(1, (int)modelPlotView.ActualWidth);
                plotHeight = Math.Max(1, (int)modelPlotView.ActualHeight);

                colorbarWidth = Math.Max(1, (int)colorbarPlotView.ActualWidth);
                colorbarHeight = Math.Max(1, (int)colorbarPlotView.ActualHeight);
            });

            // Unmeasured views fall back to 1200 by 400 for the plot and, for the colour bar, 120
            // wide at the plot's height.
            if (plotWidth <= 1 || plotHeight <= 1)
            {
                plotWidth = 1200;
                plotHeight = 400;
            }

            if (colorbarWidth <= 1 || colorbarHeight <= 1)
            {
                colorbarWidth = 120;
                colorbarHeight = plotHeight;
            }

            // Sizes are scaled from 96 DPI: at 300 DPI the factor is 3.125, so an 800 by 400 plot
            // renders at 2500 by 1250 and a 100-wide colour bar at 312 (truncated from 312.5). The
            // colour bar takes the plot's scaled height so both images line up.
            float exportScale = dpi / 96f;
            int plotWidthScaled = (int)(plotWidth * exportScale);
            int plotHeightScaled = (int)(plotHeight * exportScale);
            int colorbarWidthScaled = (int)(colorbarWidth * exportScale);
            int colorbarHeightScaled = plotHeightScaled;

            // GUID names keep concurrent exports from sharing temporary files. They are created
            // only for raster formats and removed in the finally block.
            string plotPathTmp = Path.Combine(Path.GetTempPath(), $"plot_{Guid.NewGuid():N}.png");
            string cbPathTmp = Path.Combine(Path.GetTempPath(), $"colorbar_{Guid.NewGuid():N}.png");

            try
            {
                // Rendering, encoding and writing run on a pool thread so the UI and progress bar
                // stay responsive. Any exception thrown inside surfaces at this await.
                await Task.Run(() =>
                {
                    // Render to PNG (temporary files)
                    if (format == ExportFormat.Png || format == ExportFormat.Tiff)
                    {
                        // Fully qualified because inside this class the bare name PngExporter
                        // would refer to the class itself.
                        OxyPlot.SkiaSharp.PngExporter.Export(plot, plotPathTmp, plotWidthScaled, plotHeightScaled, dpi);
                        OxyPlot.SkiaSharp.PngExporter.Export(colorbar, cbPathTmp, colorbarWidthScaled, colorbarHeightScaled, dpi);

                        // Combine with SkiaSharp into a single bitmap (plot + colorbar must stay together)
                        using var plotBmp = SKBitmap.Decode(plotPathTmp);
                        using var cbBmp = SKBitmap.Decode(cbPathTmp);

                        // Decoded sizes take precedence, and the requested sizes are used if
                        // decoding returned null. Widths add and the taller height wins, e.g.
                        // 2500+312 by max(1250, 1250) gives 2812 by 1250.
                        int finalWidth = (plotBmp?.Width ?? plotWidthScaled) + (cbBmp?.Width ?? colorbarWidthScaled);
                        int finalHeight = Math.Max(plotBmp?.Height ?? plotHeightScaled, cbBmp?.Height ?? colorbarHeightScaled);

                        // An opaque bitmap cleared to white gives a white background under any
                        // transparent parts of the two renderings.
                        using var finalBmp = new SKBitmap(finalWidth, finalHeight, isOpaque: true);
                        using var canvas = new SKCanvas(finalBmp);

                        canvas.Clear(SKColors.White);
                        if (plotBmp != null) canvas.DrawBitmap(plotBmp, new SKPoint(0, 0));
                        // The colour bar starts at the plot image's right edge, so the two sit
                        // side by side with no gap.
                        if (cbBmp != null) canvas.DrawBitmap(cbBmp, new SKPoint(plotBmp?.Width ?? plotWidthScaled, 0));

                        using var image = SKImage.FromBitmap(finalBmp);

                        if (format == ExportFormat.Png)
                        {
                            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                            using var output = File.Open(saveFileDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                            data.SaveTo(output);
                        }
                        else
                        {
                            // PeekPixels exposes the image's pixel memory, and row stride times
                            // height bytes are copied to a managed array. BitmapSource reads them
                            // as Bgra32 with that same stride, so the byte layout must match
                            // Skia's pixel format.
                            using var pixels = image.PeekPixels();
                            var info = pixels.Info;

                            int stride = info.RowBytes;
                            var buffer = new byte[stride * info.Height];
                            Marshal.Copy(pixels.GetPixels(), buffer, 0, buffer.Length);

                            // The TIFF records 96 DPI metadata; the chosen DPI only decides the
                            // pixel dimensions.
                            var wpfBitmap = BitmapSource.Create(
                                info.Width,
                                info.Height,
                                96,
                                96,
                                System.Windows.Media.PixelFormats.Bgra32,
                                palette: null,
                                pixels: buffer,
                                stride: stride);
                            wpfBitmap.Freeze();

                            // Zip compression keeps the TIFF lossless while reducing its size.
                            var encoder = new TiffBitmapEncoder
                            {
                                Compression = TiffCompressOption.Zip
                            };
                            encoder.Frames.Add(BitmapFrame.Create(wpfBitmap));

                            using var output = File.Open(saveFileDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                            encoder.Save(output);
                        }
                    }
                    else if (format == ExportFormat.Svg)
                    {
                        // Combine into a single SVG so plot + colorbar stay together, without rasterizing.
                        var plotExporter = new SvgExporter
                        {
                            Width = plotWidth,
                            Height = plotHeight
                        };
                        // SVG uses the unscaled on-screen sizes, so the chosen DPI has no effect
                        // here. Each model is written to memory and read back as UTF-8 text so its
                        // markup can be spliced into one document, and the colour bar is also
                        // given the plot's height.
                        using var plotMs = new MemoryStream();
                        plotExporter.Export(plot, plotMs);
                        string plotSvg = System.Text.Encoding.UTF8.GetString(plotMs.ToArray());

                        var cbExporter = new SvgExporter
                        {
                            Width = colorbarWidth,
                            Height = plotHeight
                        };
                        using var cbMs = new MemoryStream();
                        cbExporter.Export(colorbar, cbMs);
                        string cbSvg = System.Text.Encoding.UTF8.GetString(cbMs.ToArray());

                        int finalWidth = plotWidth + colorbarWidth;
                        int finalHeight = plotHeight;

                        // Avoid ID collisions: both SVGs have their own internal definitions.
                        string plotInner = ExtractSvgInnerContent(plotSvg);
                        // Only the colour bar's ids get the cb_ prefix; the plot's ids stay as
                        // exported.
                        string cbInner = NormalizeSvgIdsWithPrefix(ExtractSvgInnerContent(cbSvg), "cb_");

                        var combined = new System.Text.StringBuilder();
                        combined.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                        // The viewBox matches the width and height, so one unit is one 96 DPI
                        // pixel. The colour bar is shifted right by the plot's width.
                        combined.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{finalWidth}\" height=\"{finalHeight}\" viewBox=\"0 0 {finalWidth} {finalHeight}\">");
                        // Written before both groups so it is painted beneath them as the
                        // background.
                        combined.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"white\" />");
                        combined.AppendLine("<g id=\"plot_group\" transform=\"translate(0,0)\">");
                        combined.AppendLine(plotInner);
                        combined.AppendLine("</g>");
                        // The offset uses the same unscaled plot width that was added into the
                        // total width.
                        combined.AppendLine($"<g id=\"colorbar_group\" transform=\"translate({plotWidth},0)\">");
                        combined.AppendLine(cbInner);
                        combined.AppendLine("</g>");
                        combined.AppendLine("</svg>");

                        // WriteAllText replaces any existing file at the chosen path.
                        File.WriteAllText(saveFileDialog.FileName, combined.ToString(), System.Text.Encoding.UTF8);
                    }
                });

                // The dialogs ran on the UI thread, so the continuation after the await resumes
                // there and the message box can use the owner window.
                if (format == ExportFormat.Png || format == ExportFormat.Tiff)
                {
                    MessageBox.Show(owner, "Saved file to:\n" + saveFileDialog.FileName,
                        "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (format == ExportFormat.Svg)
                {
                    MessageBox.Show(owner, "Saved file to:\n" + saveFileDialog.FileName,
                        "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure from rendering, decoding, encoding or writing is reported here and
                // not rethrown, so the caller's task completes normally.
                MessageBox.Show(owner, "Failed to export image.\n" + ex.Message,
                    "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // cleanup temp files
                try { if (File.Exists(plotPathTmp)) File.Delete(plotPathTmp); } catch { }
                // Delete failures are ignored. The Exists checks also cover the SVG path, which
                // never creates these files.
                try { if (File.Exists(cbPathTmp)) File.Delete(cbPathTmp); } catch { }

                // close progress
                try { progressWin.Close(); } catch { }
            }
        }

        /// <summary>
        /// Drops everything up to and including the first &lt;svg …&gt; start tag, matched without
        /// regard to case, and removes every &lt;/svg&gt;, leaving only the body: '&lt;?xml
        /// …?&gt;&lt;svg width="10"&gt;&lt;g/&gt;&lt;/svg&gt;' becomes '&lt;g/&gt;'. Input with no
        /// &lt;svg is returned unchanged.
        /// </summary>
        internal static string ExtractSvgInnerContent(string svg)
        {
            int svgStart = svg.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
            if (svgStart >= 0)
            {
                int gt = svg.IndexOf('>', svgStart);
                if (gt > svgStart)
                {
                    return svg.Substring(gt + 1).Replace("</svg>", string.Empty, StringComparison.OrdinalIgnoreCase);
                }
            }
            return svg;
        }

        /// <summary>
        /// Rewrites ids and fragment references in three passes with the same prefix so they still
        /// match each other, e.g. with cb_: id="c1" becomes id="cb_c1" and url(#c1) becomes
        /// url(#cb_c1).
        /// </summary>
        internal static string NormalizeSvgIdsWithPrefix(string svg, string prefix)
        {
            // Prefix ids and id references to avoid collisions when combining multiple SVGs.
            // Covers typical OxyPlot usage: id="...", url(#...), xlink:href="#..." / href="#..."
            svg = System.Text.RegularExpressions.Regex.Replace(
                svg,
                "id=\"([^\"]+)\"",
                m => "id=\"" + prefix + m.Groups[1].Value + "\"");

            svg = System.Text.RegularExpressions.Regex.Replace(
                svg,
                "url\\(#([^)]+)\\)",
                m => "url(#" + prefix + m.Groups[1].Value + ")");

            // Only href values starting with # are touched. The first group keeps the attribute
            // name, xlink:href or href, as it was.
            svg = System.Text.RegularExpressions.Regex.Replace(
                svg,
                "(xlink:href|href)=\"#([^\"]+)\"",
                m => $"{m.Groups[1].Value}=\"#{prefix}{m.Groups[2].Value}\"");

            return svg;
        }
    }
}
