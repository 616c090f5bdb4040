/*
 * Links the plot panes to the map and to the plotting service. Selected plot points are turned
 * into map markers by reading each point's Tag, finding its coordinates in the project's raw or
 * station stacks, and dropping duplicates. Moving along a plot moves the live GPS marker to the
 * nearest station or raw record. Each pane's context menu finds its PlotView through the menu's
 * PlacementTarget, changes that view's entry in _paneSettings, and then calls RefreshPane to
 * replot and restore selection rectangles. The flags _syncingShowDisabledUi and plotdatafwr are
 * shared state: the first stops the two "show disabled" controls from re-entering each other, and
 * the second sends redraws to the inversion plot instead of the voltage panes.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Legends;
using System;
using System.Windows;
using OxyPlot.SkiaSharp.Wpf;
using TEMImager.Services;
using System.Windows.Controls;
using TEMImager.Views;
using Mapsui;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Linq;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Documents;
using Geometry;
using System.Data;
using System.Security.Cryptography;
using Ookii.Dialogs.Wpf;

namespace TEMImager
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Selected GPS Marker Helpers

        /// <summary>
        /// Removes the selected-point markers when a map exists; any exception is written to the
        /// console and not passed to the caller.
        /// </summary>
        private void ClearSelectedDataPointMarkers()
        {
            try
            {
                if (Map_window != null)
                {
                    MapHelper.ClearSelectedDataPointMarkers(Map_window);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ClearSelectedDataPointMarkers error: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds the selected-point markers from selectedDataPoints. It resolves each point's
        /// coordinates from the raw or station stack, skips points with no finite position, merges
        /// points at the same rounded position, and then plots the result or clears the markers.
        /// </summary>
        private void UpdateSelectedDataPointMarkers()
        {
            try
            {
                if (Map_window == null)
                {
                    return;
                }

                // With no project service or an empty selection, the markers are cleared so old
                // markers are not left on the map.
                if (_temProjectService == null || selectedDataPoints == null || selectedDataPoints.Count == 0)
                {
                    MapHelper.ClearSelectedDataPointMarkers(Map_window);
                    return;
                }

                // Both lookups are built on first use and only once per call, so a selection of
                // station points only never builds the raw dictionary. If two records share an id,
                // ToDictionary throws and the outer catch logs it, leaving the markers as they
                // were.
                Dictionary<long, StationStackData>? stationLookup = null;
                Dictionary<long, RawStackData>? rawLookup = null;
                var gpsCoordinates = new List<GpsCoordinate>();
                var seenCoordinates = new HashSet<(long Latitude, long Longitude)>();

                foreach (var point in selectedDataPoints)
                {
                    // Points whose Tag is not NewDataPointProperties carry no ids to resolve and
                    // are skipped.
                    if (point.Tag is not NewDataPointProperties props)
                    {
                        continue;
                    }

                    double? latitude = null;
                    double? longitude = null;

                    if (props.IsRawData)
                    {
                        if (_temProjectService.RawStackData != null && _temProjectService.RawStackData.Count > 0)
                        {
                            rawLookup ??= _temProjectService.RawStackData.ToDictionary(r => r.RawDataId);

                            if (rawLookup.TryGetValue(props.RawDataIndex, out var raw))
                            {
                                // Primary GPS is preferred and aux GPS is the fallback, chosen
                                // separately for latitude and longitude. If only one primary value
                                // is null, the two values can come from different receivers.
                                latitude = raw.Latitude ?? raw.AuxGpsLatitude;
                                longitude = raw.Longitude ?? raw.AuxGpsLongitude;
                            }
                            else if (props.Timestamp.HasValue)
                            {
                                // If the raw id is not found, this falls back to a linear search
                                // for the first record with the same line number and exact
                                // timestamp.
                                var matchingRaw = _temProjectService.RawStackData
                                    .FirstOrDefault(r => r.LineNumber == props.LineNumber && r.Timestamp == props.Timestamp.Value);

                                if (matchingRaw != null)
                                {
                                    // Both values are still null at this point, so ??= assigns
                                    // them from the matched record.
                                    latitude ??= matchingRaw.Latitude ?? matchingRaw.AuxGpsLatitude;
                                    longitude ??= matchingRaw.Longitude ?? matchingRaw.AuxGpsLongitude;
                                }
                            }
                        }
                    }
                    else if (_temProjectService.StationStackData != null && _temProjectService.StationStackData.Count > 0)
                    {
                        // Station records are keyed by AveragedDataId and matched against the
                        // point's StationDataIndex.
                        stationLookup ??= _temProjectService.StationStackData.ToDictionary(s => s.AveragedDataId);

                        if (stationLookup.TryGetValue(props.StationDataIndex, out var station))
                        {
                            latitude = station.Latitude ?? station.AuxGpsLatitude;
                            longitude = station.Longitude ?? station.AuxGpsLongitude;
                        }
                    }

                    // Points with no latitude or longitude from either GPS source get no marker.
                    if (!latitude.HasValue || !longitude.HasValue)
                    {
                        continue;
                    }

                    var lat = latitude.Value;
                    var lon = longitude.Value;

                    // NaN or infinite coordinates are skipped so they never reach the map.
                    if (!double.IsFinite(lat) || !double.IsFinite(lon))
                    {
                        continue;
                    }

                    // Rounds to six decimal places for duplicate detection. For example,
                    // 45.1234567 × 1,000,000 = 45123456.7, which rounds to 45123457. Two points
                    // that round to the same pair produce one marker, and the first one keeps its
                    // LineNumber. Math.Round uses round-half-to-even by default.
                    var coordKey = ((long)Math.Round(lat * 1_000_000), (long)Math.Round(lon * 1_000_000));

                    if (!seenCoordinates.Add(coordKey))
                    {
                        continue;
                    }

                    gpsCoordinates.Add(new GpsCoordinate
                    {
                        Latitude = lat,
                        Longitude = lon,
                        LineNumber = props.LineNumber
                    });
                }

                // If every point was skipped or merged, the list is empty and the markers are
                // cleared instead of plotting nothing.
                if (gpsCoordinates.Count > 0)
                {
                    MapHelper.PlotSelectedDataPointMarkers(Map_window, gpsCoordinates);
                }
                else
                {
                    MapHelper.ClearSelectedDataPointMarkers(Map_window);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"UpdateSelectedDataPointMarkers error: {ex.Message}");
            }
        }

        #endregion

        /// <summary>
        /// Moves the live GPS marker on the map to the data point nearest to the given x value of a plot.
        /// </summary>
        private void UpdateLiveGPSOnMap(PlotView sourcePlot, double x)
        {
            // No update is made while importing or loading, or when no line or project service is
            // available.
            if (importingORLoadinginProgress) return;
            if (selectedLine == null || _temProjectService == null) return;

            // The fallback setting is local only; it is not stored in _paneSettings.
            if (!_paneSettings.TryGetValue(sourcePlot, out var setting))
            {
                // Default to station data and respect active raw-data x-axis mode if no explicit setting exists.
                setting = new PaneSettings
                {
                    UseStationData = UserSettings.Instance?.DataDisplayMode != DataDisplayMode.Raw,
                    UseDateTimeXAxis = UserSettings.Instance?.UseRawDataDateTimeXAxis ?? false
                };
            }

            if (setting.UseDateTimeXAxis)
            {
                // In time mode, x is read as an OLE Automation date and marked as UTC without any
                // conversion.
                var utc2 = DateTime.SpecifyKind(DateTime.FromOADate(x), DateTimeKind.Utc);

                // Linear nearest-time scan. Because the comparison is strict, a tie keeps the
                // earlier station.
                var stationList = _temProjectService.GetStationStackData(selectedLine.LineNumber).ToList();
                int closestStationIdx = -1;
                long smallestStationTicksDiff = long.MaxValue;
                for (int i = 0; i < stationList.Count; i++)
                {
                    long diff = Math.Abs(stationList[i].Timestamp.Ticks - utc2.Ticks);
                    if (diff < smallestStationTicksDiff)
                    {
                        smallestStationTicksDiff = diff;
                        closestStationIdx = i;
                    }
                }

                // The nearest raw record comes from the service with a 300 ms tolerance; a null
                // result is handled below.
                var closestRaw = _temProjectService.GetNearestRawByUtcTime(selectedLine.LineNumber, utc2, TimeSpan.FromMilliseconds(300));

                bool useStationPoint = false;
                // The station is used if there is no raw match, or if it is at least as close as
                // the raw record; a tie goes to the station. For example, a station 0.5 s away
                // loses to a raw record 0.2 s away. With no stations, the raw record is used when
                // it is not null.
                if (closestStationIdx >= 0)
                {
                    if (closestRaw == null)
                    {
                        useStationPoint = true;
                    }
                    else
                    {
                        long smallestRawTicksDiff = Math.Abs(closestRaw.Timestamp.Ticks - utc2.Ticks);
                        useStationPoint = smallestStationTicksDiff <= smallestRawTicksDiff;
                    }
                }

                if (useStationPoint)
                {
                    var station = stationList[closestStationIdx];
                    // Only the primary GPS fields are read here, not the aux GPS used for selected
                    // markers; with no primary position, the live marker stays where it is.
                    if (station.Latitude.HasValue && station.Longitude.HasValue)
                    {
                        SetLiveGpsPosition(station.Latitude.Value, station.Longitude.Value);
                    }
                }
                else if (closestRaw != null)
                {
                    if (closestRaw.Latitude.HasValue && closestRaw.Longitude.HasValue)
                    {
                        SetLiveGpsPosition(closestRaw.Latitude.Value, closestRaw.Longitude.Value);
                    }
                }
            }
            else
            {
                // fallback: by profile distance
                var stations = _temProjectService.GetStationStackData(selectedLine.LineNumber).ToList();
                // In distance mode, both lists are scanned by ProfileDistance against x.
                var rawList = _temProjectService.GetRawStackData(selectedLine.LineNumber).ToList();

                int closestStationIdx = -1;
                double smallestStationDiff = double.MaxValue;
                for (int i = 0; i < stations.Count; i++)
                {
                    var diff = Math.Abs(stations[i].ProfileDistance - x);
                    if (diff < smallestStationDiff)
                    {
                        smallestStationDiff = diff;
                        closestStationIdx = i;
                    }
                }

                int closestRawIdx = -1;
                double smallestRawDiff = double.MaxValue;
                for (int i = 0; i < rawList.Count; i++)
                {
                    var diff = Math.Abs(rawList[i].ProfileDistance - x);
                    if (diff < smallestRawDiff)
                    {
                        smallestRawDiff = diff;
                        closestRawIdx = i;
                    }
                }

                // A tie goes to the station. When the raw list is empty, smallestRawDiff stays
                // double.MaxValue, so any station wins. When both lists are empty, the marker does
                // not move.
                if (closestStationIdx >= 0 && smallestStationDiff <= smallestRawDiff)
                {
                    var station = stations[closestStationIdx];
                    if (station.Latitude.HasValue && station.Longitude.HasValue)
                    {
                        SetLiveGpsPosition(station.Latitude.Value, station.Longitude.Value);
                    }
                }
                else if (closestRawIdx >= 0)
                {
                    var raw = rawList[closestRawIdx];
                    if (raw.Latitude.HasValue && raw.Longitude.HasValue)
                    {
                        SetLiveGpsPosition(raw.Latitude.Value, raw.Longitude.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the 1D model window after checking the project, the instrument type and the
        /// services. The window's sounding selection is mirrored onto the map while it is open.
        /// </summary>
        private void Open1D_Model_Click(object sender, RoutedEventArgs e)
        {
            if (project == null || _temProjectService == null)
            {
                System.Windows.MessageBox.Show("Project not loaded or project service unavailable.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // If the Rx/Tx specs or the instrument type are missing, the type becomes an empty
            // string, which passes the instrument check below.
            string instrumentType = _temProjectService.GetRxTxSpecs()?.RxTxSpecs?.InstrumentType ?? string.Empty;

            if (instrumentType.Contains("TTEM", StringComparison.OrdinalIgnoreCase) ||
                instrumentType.Contains("TEM2GO", StringComparison.OrdinalIgnoreCase) ||
                instrumentType.Contains("TEM2Go", StringComparison.OrdinalIgnoreCase))
            {
                System.Windows.MessageBox.Show("This functionality is not available for the selected instrument type.",
                    "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            if (_temDataPlotService == null)
            {
                System.Windows.MessageBox.Show("Required services are not available.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            var model1DWindow = new Model1D(_temProjectService, _temDataPlotService);
            // Each change of selected soundings in the model window redraws the sounding markers
            // on the main map.
            model1DWindow.SelectedSoundingsChanged += selectedStations =>
            {
                MapHelper.PlotSelectedSoundingMarkers(Map_window, selectedStations);
            };

            // Sounding markers belong to the model window, so they are removed when it closes.
            model1DWindow.Closed += (_, __) =>
            {
                // Clear map markers when window is closed
                MapHelper.ClearSelectedSoundingMarkers(Map_window);
            };

            // Show is non-modal, so the main window stays usable and the selection event can fire
            // while the user keeps working.
            model1DWindow.Show();
        }

        /// <summary>
        /// Opens a preview of the models picked on the model plot. Repeated picks of the same model
        /// are merged, with the last pick kept per key. Groups follow the order in which each key
        /// first appeared.
        /// </summary>
        private void ShowModel1DContext_Click(object sender, RoutedEventArgs e)
        {
            if (_temProjectService == null)
            {
                System.Windows.MessageBox.Show("Project service is not available.", "Show 1D Model", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            if (_modelPlotContextSelections.Count == 0)
            {
                System.Windows.MessageBox.Show("Select at least one model on the plot (Ctrl+Right-click) before opening the preview.", "Show 1D Model", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var selections = _modelPlotContextSelections
                .GroupBy(sel => BuildModelSelectionKey(sel.Model))
                .Select(g => g.Last())
                .Select(sel => (sel.Model, sel.Station))
                .ToList();

            if (selections.Count == 0)
            {
                System.Windows.MessageBox.Show("Unable to determine selected models for preview.", "Show 1D Model", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The preview is owned by the main window, so it stays in front of it and is closed
            // with it.
            var previewWindow = new Model1DPreviewWindow(selections)
            {
                Owner = this
            };

            previewWindow.Show();
            // Picks are cleared after the preview opens, so the next preview starts from a new
            // selection.
            _modelPlotContextSelections.Clear();

        }

        /// <summary>
        /// Checking or unchecking the LM, HM and Rho boxes all lead to the same refresh, which
        /// reads every box's current state.
        /// </summary>
        private void LM_CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            RefreshSoundingPlotChannelVisibility();
        }

        private void LM_CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            RefreshSoundingPlotChannelVisibility();
        }

        private void HM_CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            RefreshSoundingPlotChannelVisibility();
        }

        private void HM_CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            RefreshSoundingPlotChannelVisibility();
        }

        private void Rho_CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            RefreshSoundingPlotChannelVisibility();
        }

        private void Rho_CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            RefreshSoundingPlotChannelVisibility();
        }

        private void ShowDisabled_CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // This guard is set while ApplyShowDisabledSetting writes IsChecked on both controls;
            // without it, that write would call this handler again.
            if (_syncingShowDisabledUi)
            {
                return;
            }

            // An indeterminate checkbox (null IsChecked) counts as showing disabled data.
            var showDisabled = sender is System.Windows.Controls.CheckBox checkBox
                ? checkBox.IsChecked ?? true
                : ShowDisabled_CheckBox?.IsChecked ?? true;

            ApplyShowDisabledSetting(showDisabled);
        }

        private void ShowDisabledMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingShowDisabledUi)
            {
                return;
            }

            // A MenuItem's IsChecked is a plain bool; true is used only when the sender is not a
            // MenuItem and the named item is missing.
            var showDisabled = sender is System.Windows.Controls.MenuItem menuItem
                ? menuItem.IsChecked
                : (ShowDisabledMenuItem?.IsChecked ?? true);

            ApplyShowDisabledSetting(showDisabled);
        }

        /// <summary>
        /// Sets both controls to the same value inside the guard, and resets the guard in finally
        /// so an exception cannot leave it stuck. Then it passes the value to the plot service and
        /// redraws: the inversion plot in inversion mode, or otherwise the current plots, with the
        /// selection or with null when nothing is selected.
        /// </summary>
        private void ApplyShowDisabledSetting(bool showDisabled)
        {
            _syncingShowDisabledUi = true;
            try
            {
                if (ShowDisabled_CheckBox != null)
                {
                    ShowDisabled_CheckBox.IsChecked = showDisabled;
                }

                if (ShowDisabledMenuItem != null)
                {
                    ShowDisabledMenuItem.IsChecked = showDisabled;
                }
            }
            finally
            {
                _syncingShowDisabledUi = false;
            }

            // The service flag is set before replotting so the redraw below uses the new value.
            if (_temDataPlotService != null)
            {
                _temDataPlotService.ShowDisabledData = showDisabled;
            }

            try
            {
                if (plotdatafwr)
                {
                    ReplotCurrentInversionData();
                }
                else
                {
                    RefreshCurrentPlots(selectedDataPoints != null && selectedDataPoints.Count > 0 ? selectedDataPoints : null);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error applying Show Disabled setting: " + ex.Message);
            }
        }
        /// <summary>
        /// Redraws the inversion data on DataPlot, and does nothing outside inversion mode or when
        /// the service, model or plot is missing.
        /// </summary>
        private void ReplotCurrentInversionData()
        {
            if (!plotdatafwr)
            {
                return;
            }
            if (_temDataPlotService == null)
            {
                return;
            }
            if (_currentInversionModel == null)
            {
                return;
            }
            var plot = FindName("DataPlot") as PlotView;
            if (plot == null)
            {
                return;
            }

            // LM and HM default to shown when the checkbox is missing or indeterminate, but Rho
            // defaults to hidden.
            bool showLM = (FindName("LM_CheckBox") as System.Windows.Controls.CheckBox)?.IsChecked ?? true;
            bool showHM = (FindName("HM_CheckBox") as System.Windows.Controls.CheckBox)?.IsChecked ?? true;
            bool showRho = (FindName("Rho_CheckBox") as System.Windows.Controls.CheckBox)?.IsChecked == true;

            _temDataPlotService.PlotInversionData(plot, _currentInversionModel, showRho, showLM, showHM);
            // Any exception from the redraw is ignored.
            try { plot.InvalidatePlot(true); } catch { }
        }

        /// <summary>
        /// Applies LM/HM sounding-plot visibility from the checkboxes and redraws. Safe before UI is fully loaded.
        /// </summary>
        private void RefreshSoundingPlotChannelVisibility()
        {
            // In this method, a missing or indeterminate checkbox counts as unchecked, unlike in
            // ReplotCurrentInversionData.
            try
            {
                var lmCheckBox = FindName("LM_CheckBox") as System.Windows.Controls.CheckBox;
                var hmCheckBox = FindName("HM_CheckBox") as System.Windows.Controls.CheckBox;
                var rhoCheckBox = FindName("Rho_CheckBox") as System.Windows.Controls.CheckBox;
                bool showLM = lmCheckBox?.IsChecked == true;
                bool showHM = hmCheckBox?.IsChecked == true;
                bool showRho = rhoCheckBox?.IsChecked == true;

                // Inversion mode takes precedence over both decay plotting paths.
                if (plotdatafwr)
                {
                    ReplotCurrentInversionData();
                    return;
                }

                if (_useNewPlottingSystem)
                {
                    if (selectedLine != null)
                    {
                        // The current selection is plotted first; otherwise the last plotted
                        // sounding points are used, and with neither, the plot is left as it is.
                        if (selectedDataPoints.Count > 0)
                        {
                            PlotDecaysForSelectedPoints(selectedDataPoints);
                        }
                        else if (_lastSoundingPoints.Count > 0)
                        {
                            PlotDecaysForSelectedPoints(_lastSoundingPoints);
                        }
                    }
                }
                else
                {
                    // The older path only hides or shows existing series found by the names "LM"
                    // and "HM", without replotting.
                    ToggleSeriesVisibility("LM", showLM);
                    ToggleSeriesVisibility("HM", showHM);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error refreshing sounding plot channel visibility: " + ex.Message);
            }
        }

        #region Data Bounds for Entire Survey

        /// <summary>
        /// Computes bounds for the whole survey by passing the project service to the shared
        /// processing routine.
        /// </summary>
        public DataBounds CalculateDataBounds()
        {
            return TEMImage_Beta.Processing.Processing.CalculateDataBounds(_temProjectService);
        }

        #endregion

        #region Pane Context Menu (per-plot) Handlers and Helpers

        /// <summary>
        /// Walks up the logical tree from the clicked item to its ContextMenu, so items in nested
        /// submenus also work. It returns the menu's PlacementTarget when that is a PlotView, and
        /// null otherwise.
        /// </summary>
        private PlotView? GetInvokingPlotViewFromMenu(object sender)
        {
            if (sender is not System.Windows.Controls.MenuItem menuItem)
            {
                return null;
            }

            DependencyObject? parent = menuItem;

            while (parent != null && parent is not System.Windows.Controls.ContextMenu)
            {
                parent = LogicalTreeHelper.GetParent(parent);
            }

            return (parent as System.Windows.Controls.ContextMenu)?.PlacementTarget as PlotView;
        }

        /// <summary>
        /// Reads the line from the dropdown's selected item text; with no selection or non-numeric
        /// text, it returns false and lineNumber is 0.
        /// </summary>
        private bool TryGetCurrentLineNumber(out int lineNumber)
        {
            lineNumber = 0;
 

            var selectedLineText = (LineDropdown as ComboBox)?.SelectedItem;
            if (selectedLineText == null)
            {
                return false;
            }

            return int.TryParse(selectedLineText.ToString(), out lineNumber);
        }

        private static string BuildModelSelectionKey(InversionModel model)
        {
            if (model.InversionID != 0)
            {
                return $"id:{model.InversionID}";
            }

            return $"line:{model.LineNumber}|avg:{model.AverageDataID}|inv:{model.InversionName ?? string.Empty}";
        }

        /// <summary>
        /// Replots one pane from its stored settings and the dropdown's line, and returns quietly
        /// if the service, the settings or the line are missing. The manual y-axis and the
        /// selection rectangles are applied after the data, so they land on the model the view
        /// holds after plotting.
        /// </summary>
        private void RefreshPane(PlotView plotView)
        {
            try
            {
                if (_temDataPlotService == null)
                {
                    return;
                }

                if (!_paneSettings.TryGetValue(plotView, out var setting))
                {
                    return;
                }

                if (!TryGetCurrentLineNumber(out int lineNumber))
                {
                    return;
                }

                _temDataPlotService.PlotVoltageDataForPane(lineNumber, setting.Channel, plotView, setting.UseStationData, setting.UseDateTimeXAxis);
                ApplyManualYAxisIfConfigured(plotView);
                ReapplyPersistentSelectionIfAny(plotView);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error refreshing pane: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores selection rectangles on a pane. The cache lastSelectionRectangles is keyed by
        /// PlotModel, while the stored bounds are keyed by the view. When the view holds a new
        /// model after a replot, the cache misses and the rectangles are rebuilt from the bounds.
        /// </summary>
        private void ReapplyPersistentSelectionIfAny(PlotView plotView)
        {
            try
            {
                if (plotView?.Model == null) return;

                // Prefer cached rectangle list if present
                if (lastSelectionRectangles.TryGetValue(plotView.Model, out var rects) && rects != null)
                {
                    // Avoid duplicates: add each cached rectangle only if it is missing
                    foreach (var r in rects)
                    {
                        // Contains compares annotation references, so a rectangle already on this
                        // model is not added twice.
                        if (!plotView.Model.Annotations.Contains(r))
                        {
                            // A failure to add one rectangle is ignored so the rest are still
                            // added.
                            try { plotView.Model.Annotations.Add(r); } catch { }
                        }
                    }
                    // updateData: false only redraws; the series data is not reloaded.
                    plotView.InvalidatePlot(updateData: false);
                    return;
                }

                // Otherwise, reconstruct from bounds if present
                if (_selectionBoundsByView.TryGetValue(plotView, out var boundsList) && boundsList != null && boundsList.Count > 0)
                {
                    var reconstructed = new List<RectangleAnnotation>();
                    Axis? yAxis = plotView.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);

                    foreach (var b in boundsList)
                    {
                        double minY = b.minY;
                        double maxY = b.maxY;
                        // Infinite y bounds mean a full-height selection, and are replaced with
                        // the current axis range at the time of this call. If there is no left
                        // axis, the infinite bounds are kept.
                        if (double.IsNegativeInfinity(minY) && double.IsPositiveInfinity(maxY) && yAxis != null)
                        {
                            minY = yAxis.ActualMinimum;
                            maxY = yAxis.ActualMaximum;
                        }

                        var rect = new RectangleAnnotation
                        {
                            MinimumX = b.minX,
                            MaximumX = b.maxX,
                            MinimumY = minY,
                            MaximumY = maxY,
                            Fill = OxyPlot.OxyColor.FromAColor(60, OxyPlot.OxyColors.Gray),
                            Stroke = OxyPlot.OxyColors.Gray,
                            StrokeThickness = 1.0,
                            Layer = AnnotationLayer.BelowSeries
                        };
                        try { plotView.Model.Annotations.Add(rect); } catch { }
                        reconstructed.Add(rect);
                    }

                    // The rebuilt rectangles are cached under the current model, so the next call
                    // uses the fast path.
                    if (reconstructed.Count > 0)
                    {
                        lastSelectionRectangles[plotView.Model] = reconstructed;
                        plotView.InvalidatePlot(updateData: false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets the invoking pane's channel to the clicked item's Header text; headers that are not
        /// strings, or are blank, are ignored.
        /// </summary>
        private void Pane_Channel_Click(object sender, RoutedEventArgs e)
        {
            var view = GetInvokingPlotViewFromMenu(sender);
            if (view == null)
            {
                return;
            }

            if (!_paneSettings.TryGetValue(view, out var setting))
            {
                return;
            }

            if (sender is System.Windows.Controls.MenuItem mi && mi.Header is string channel && !string.IsNullOrWhiteSpace(channel))
            {
                setting.Channel = channel;
                RefreshPane(view);

                // If we're in AUX mode, also refresh AUX plot
                if (_isAuxMode)
                {
                    // The AUX plot is redrawn too, because in AUX mode it depends on the pane
                    // settings.
                    RenderAuxPlot();
                }
            }
        }

        /// <summary>
        /// Switches only the invoking pane to averaged station data.
        /// </summary>
        private void Pane_DataAveraged_Click(object sender, RoutedEventArgs e)
        {
            var view = GetInvokingPlotViewFromMenu(sender);
            if (view == null)
            {
                return;
            }

            if (!_paneSettings.TryGetValue(view, out var setting))
            {
                return;
            }

            setting.UseStationData = true;
            RefreshPane(view);

            // If we're in AUX mode, also refresh AUX plot
            if (_isAuxMode)
            {
                RenderAuxPlot();
            }
        }

        /// <summary>
        /// Switches only the invoking pane to raw data.
        /// </summary>
        private void Pane_DataRaw_Click(object sender, RoutedEventArgs e)
        {
            var view = GetInvokingPlotViewFromMenu(sender);
            if (view == null)
            {
                return;
            }

            if (!_paneSettings.TryGetValue(view, out var setting))
            {
                return;
            }

            setting.UseStationData = false;
            RefreshPane(view);

            // If we're in AUX mode, also refresh AUX plot
            if (_isAuxMode)
            {
                RenderAuxPlot();
            }
        }

        /// <summary>
        /// Unlike the channel and source items, this changes both the LM and HM panes, whichever
        /// pane opened the menu. A pane with no settings is skipped by RefreshPane.
        /// </summary>
        private void Pane_DataRawDistance_Click(object sender, RoutedEventArgs e)
        {
            if (_paneSettings.TryGetValue(LM_Plotview, out var lmSetting))
            {
                lmSetting.UseDateTimeXAxis = false;
            }

            if (_paneSettings.TryGetValue(HM_Plotview, out var hmSetting))
            {
                hmSetting.UseDateTimeXAxis = false;
            }

            RefreshPane(LM_Plotview);
            RefreshPane(HM_Plotview);

            // If we're in AUX mode, also refresh AUX plot
            if (_isAuxMode)
            {
                RenderAuxPlot();
            }
        }

        /// <summary>
        /// Switches both the LM and HM panes to a date-time x-axis; UpdateLiveGPSOnMap then reads
        /// their x values as OLE dates.
        /// </summary>
        private void Pane_DataRawDateTime_Click(object sender, RoutedEventArgs e)
        {
            if (_paneSettings.TryGetValue(LM_Plotview, out var lmSetting))
            {
                lmSetting.UseDateTimeXAxis = true;
            }

            if (_paneSettings.TryGetValue(HM_Plotview, out var hmSetting))
            {
                hmSetting.UseDateTimeXAxis = true;
            }

            RefreshPane(LM_Plotview);
            RefreshPane(HM_Plotview);

            // If we're in AUX mode, also refresh AUX plot
            if (_isAuxMode)
            {
                RenderAuxPlot();
            }
        }

        /// <summary>
        /// Opens Advanced Processing as a modal dialog, then redraws the selected line and the
        /// plots so processing changes are shown. Errors are shown to the user in a message box.
        /// </summary>
        private void OpenAdvancedProcessing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_temProjectService == null || !_temProjectService.IsDataLoaded)
                {
                    System.Windows.MessageBox.Show("Project not loaded.", "Advanced Processing", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }
                var win = new TEMImager.Views.AdvancedProcessingWindow(_temProjectService)
                {
                    Owner = this
                };
                // ShowDialog blocks until the dialog closes, so the redraw below runs after
                // processing has finished.
                win.ShowDialog();
                // After dialog closes, re-render the line data and plots to reflect changes
                if (selectedLine != null)
                {
                    plotline_data(selectedLine);
                    RefreshCurrentPlots();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error opening Advanced Processing: {ex.Message}", "Advanced Processing", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
