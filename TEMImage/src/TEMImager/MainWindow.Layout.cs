/*
 * Handles two main-window actions for the selected survey line. The online DEM handler checks that
 * a project, a line and elevation mode are present, then either redraws from the per-line cache or
 * fetches DEM samples for every survey line, stores them in _onlineDemSamplesByLine and
 * _onlineDemLineList, and redraws the aux plot or the model plot. The plot update highlights the
 * line on the map first, then replots the LM and HM panes from their stored pane settings. The
 * fetch changes the shared BusyMessage, IsUiEnabled and _isOnlineDemFetchInProgress state, and its
 * finally block restores all three.
 */
using Mapsui;
using Mapsui.Layers;
using BruTile;
using BruTile.Predefined;
using BruTile.Web;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Mapsui.Nts;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using MaxRev.Gdal.Core;
using Microsoft.Win32;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using OxyPlot.Wpf;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using Color = System.Drawing.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using Ookii.Dialogs.Wpf;
using TEMImager.Services;
using Button = System.Windows.Controls.Button;
using FolderBrowserDialog = Ookii.Dialogs.Wpf.VistaFolderBrowserDialog;
using Inversion1DTabControl = TEMImager.UI.Inversion1DTabControl;
using InversionProgressWindow = TEMImager.MainWindow.InversionProgressWindow;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Site = TEMImager.Services.Site;
using SurveyLine = TEMImager.Services.SurveyLine;
using TabItem = System.Windows.Controls.TabItem;
using TemFixLogParser = TEMImager.TemFixLogParser;
using LoopParameters = LoopProperties.LoopParameters;
using Fonts = System.Windows.Media.Fonts;
using Inversions = TEMImager.Services.Inversions;
using Point = System.Windows.Point;
using CoordinateConversion = TEMImager.Services.CoordinateConversion;

namespace TEMImager
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs as an async event handler, so failures inside the try block are caught below and
        /// shown in a message box instead of escaping to the dispatcher.
        /// </summary>
        private async void FetchOnlineDem_Click(object sender, RoutedEventArgs e)
        {
            if (_temProjectService == null)
            {
                MessageBox.Show("Load a project before requesting online DEM data.", "Online DEM", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The line captured here is the one redrawn after a fresh fetch, even if the selection
            // changes while the request is awaited.
            if (!TryGetCurrentLineNumber(out var currentLine))
            {
                MessageBox.Show("Select a line before requesting online DEM data.", "Online DEM", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Blocks a second click while a fetch is awaiting; the flag is set before the await
            // and cleared only in the finally block.
            if (_isOnlineDemFetchInProgress)
            {
                MessageBox.Show("An online DEM request is already running. Please wait for it to finish.", "Online DEM", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Saved so the finally block restores the busy text and enabled state exactly as they
            // were, rather than assuming defaults.
            var previousBusyMessage = BusyMessage;
            var previousUiEnabled = IsUiEnabled;

            try
            {
                // Every distinct line number in the project is requested in ascending order, not
                // just the selected line; e.g. survey lines numbered 3, 1, 3 give the list 1, 3.
                var linesToFetch = _temProjectService.SurveyLines.Select(sl => sl.LineNumber).Distinct().OrderBy(x => x).ToList();
                if (linesToFetch.Count == 0)
                {
                    MessageBox.Show("No lines available to fetch online DEM data.", "Online DEM", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // When the control named "Depth" is checked outside aux mode the request is
                // refused; in aux mode this check is skipped.
                var elevationMode = FindName("Depth") as RadioButton;
                if (elevationMode?.IsChecked == true && !_isAuxMode)
                {
                    MessageBox.Show("Switch to Elevation mode before fetching online DEM.", "Online DEM", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The cache only counts as complete when every line has a non-empty sample list;
                // if even one line is missing or empty, all lines are fetched again.
                var hasCachedData = linesToFetch.All(ln => _onlineDemSamplesByLine.TryGetValue(ln, out var existing) && existing != null && existing.Count > 0);
                if (hasCachedData)
                {
                    // With a complete cache nothing is fetched: the DEM display is switched on and
                    // the existing samples are redrawn.
                    _showOnlineDem = true;

                    if (_isAuxMode)
                    {
                        RenderAuxPlot();
                    }
                    else if (TryGetCurrentLineNumber(out var currentLineForRefresh) &&
                             FindName("modelplot") is OxyPlot.SkiaSharp.Wpf.PlotView modelPlotView)
                    {
                        // Removing before appending keeps a single DEM series on the model plot
                        // however often the handler runs.
                        RemoveOnlineDemSeries(modelPlotView);
                        AppendOnlineDemSeries(modelPlotView, currentLineForRefresh);
                    }

                    RefreshModelPlotContextMenuState();
                    return;
                }

                // Set before the await so the guard above and the context menu both see the
                // request as running.
                _isOnlineDemFetchInProgress = true;
                RefreshModelPlotContextMenuState();

                BusyMessage = "Fetching online DEM... please wait";
                IsUiEnabled = false;

                // Returns the samples per line plus the lines skipped for lack of GPS and the
                // lines that failed; only successful lines enter the cache, so the next click
                // fetches again while any line is missing.
                var (onlineDemByLine, skippedLines, failedLines) = await FetchOnlineDemForLinesAsync(linesToFetch);
                foreach (var kvp in onlineDemByLine)
                {
                    _onlineDemSamplesByLine[kvp.Key] = kvp.Value;
                    // Each line number is added to _onlineDemLineList at most once, even when a
                    // line is fetched again.
                    if (!_onlineDemLineList.Contains(kvp.Key))
                    {
                        _onlineDemLineList.Add(kvp.Key);
                    }
                }

                _showOnlineDem = true;

                string summaryMessage = $"Fetched online DEM for {onlineDemByLine.Count} line(s).";
                if (skippedLines.Count > 0)
                {
                    // At most five line numbers are listed per category; e.g. seven skipped lines
                    // show the first five followed by "...".
                    summaryMessage += "\nSkipped (no GPS): " + string.Join(", ", skippedLines.Take(5)) + (skippedLines.Count > 5 ? "..." : string.Empty);
                }
                if (failedLines.Count > 0)
                {
                    summaryMessage += "\nFailed: " + string.Join(", ", failedLines.Take(5)) + (failedLines.Count > 5 ? "..." : string.Empty);
                }
                // The icon is a warning when any line failed, otherwise information; skipped lines
                // alone do not raise it.
                MessageBox.Show(summaryMessage, "Online DEM", MessageBoxButton.OK, failedLines.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

                if (_isAuxMode)
                {
                    RenderAuxPlot();
                }
                else if (FindName("modelplot") is OxyPlot.SkiaSharp.Wpf.PlotView modelPlotView)
                {
                    RemoveOnlineDemSeries(modelPlotView);
                    // Uses the line captured before the await, whereas the cached path looks up
                    // the current line again.
                    AppendOnlineDemSeries(modelPlotView, currentLine);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to fetch online DEM: {ex.Message}", "Online DEM", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit, including the early returns inside the try and any
                // exception, so the UI is re-enabled and the in-progress flag cleared.
                BusyMessage = previousBusyMessage;
                IsUiEnabled = previousUiEnabled;
                _isOnlineDemFetchInProgress = false;
                RefreshModelPlotContextMenuState();
            }
        }

        /// <summary>
        /// The body contains no await, so both the map step and the pane replot run on the caller's
        /// thread before the method returns.
        /// </summary>
        private async void UpdatePlotAsync(SurveyLine line)
        {
            // plotdatafwr is reset to false on every call, before the map or the panes are
            // touched.
            this.plotdatafwr = false;
            
            // Always update map highlighting immediately on UI thread first

            if (_temProjectService != null)
            {
                try
                {
                    if (FindName("Map_window") is MapControl mapCtrl)
                    {
                        // zoomlevelset is passed by reference, so the helper can change this
                        // window's field directly.
                        MapHelper.HighlightCurrentLineMarkers(mapCtrl, line, ref zoomlevelset, _temProjectService, isAutoCentreEnabled);
                    }
                }
                catch (Exception)
                {
                    // An error while highlighting the map is swallowed and also ends the method
                    // before any pane is replotted.
                    return;
                }
            }
            
            
            // Use only the new plotting system
                try
                {
                Console.WriteLine($"Using new plotting system for line {line.LineNumber}");
                    
                    // Without the plot service the panes are left as they are and only the map is
                    // updated.
                    if (_temDataPlotService != null)
                    {
                        // Find the plot views and update them using the new system
                        var lmPlotView = FindName("LM_Plotview") as OxyPlot.SkiaSharp.Wpf.PlotView;
                        var hmPlotView = FindName("HM_Plotview") as OxyPlot.SkiaSharp.Wpf.PlotView;

                    // Plot LM pane with its settings
                    if (lmPlotView != null && _paneSettings.TryGetValue(lmPlotView, out var lmSettings))
                    {
                        // A pane is replotted only if it was found and has an entry in
                        // _paneSettings; its channel, station-data choice and time-axis choice
                        // come from that entry.
                        _temDataPlotService.PlotVoltageDataForPane(line.LineNumber, lmSettings.Channel, lmPlotView, lmSettings.UseStationData, lmSettings.UseDateTimeXAxis);
                        // The manual Y axis and the persistent selection are applied after
                        // plotting, so they act on the pane as just redrawn.
                        ApplyManualYAxisIfConfigured(lmPlotView);
                        ReapplyPersistentSelectionIfAny(lmPlotView);
                    }

                    // Plot HM pane with its settings
                    if (hmPlotView != null && _paneSettings.TryGetValue(hmPlotView, out var hmSettings))
                    {
                        // Same sequence as the LM pane, driven by the HM pane's own settings.
                        _temDataPlotService.PlotVoltageDataForPane(line.LineNumber, hmSettings.Channel, hmPlotView, hmSettings.UseStationData, hmSettings.UseDateTimeXAxis);
                        ApplyManualYAxisIfConfigured(hmPlotView);
                        ReapplyPersistentSelectionIfAny(hmPlotView);
                    }
                }
                }
                catch (Exception ex)
                {
                // Plot errors are only written to the console; the user sees no message.
                Console.WriteLine($"Error in new plotting system: {ex.Message}");
                    Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
        }

    }
}
