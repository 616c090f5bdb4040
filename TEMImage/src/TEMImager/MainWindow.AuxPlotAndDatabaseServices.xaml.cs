/*
 * Manages the auxiliary-channel plot, an optional "Online DEM" overlay series, the recent-database
 * submenu, the hooks to database and project service events, and the decade-snapped axis limits
 * kept in user settings. When aux mode is on, a channel checkbox change calls RenderAuxPlot. That
 * method reads each checkbox's colour and checked state and asks the plot service to rebuild the
 * model. It then re-applies a saved Y-axis override and appends the DEM series last, so the
 * overlay sits on the freshly built model. The state shared across calls lives in fields: the
 * aux-mode and DEM toggles, per-line DEM samples, per-line and global Y overrides, the
 * recent-database manager and the forced database path. Caldatabound writes its results into
 * UserSettings.Instance rather than returning them.
 */
using Mapsui.UI.Wpf;
using Microsoft.Win32;
using OxyPlot.SkiaSharp.Wpf;
using SkiaSharp;
using System;
using LicenseSystem.NetAPI;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TEMImager.Services;
using TEMImager.Models;
using System.Windows.Input;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using TEMImager.Plot;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using static TEMImager.MainWindow;
using System.Runtime.Versioning;


namespace TEMImager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Looks only at direct MenuItem children, so separators and nested submenu items are never
        /// matched. An unknown name is ignored silently. Hidden items are collapsed, so they take
        /// no space, and also disabled, so they can't be invoked while hidden.
        /// </summary>
        private static void UpdateModelPlotMenuItemVisibility(ContextMenu menu, string menuItemName, bool isVisible)
        {
            var item = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == menuItemName);
            if (item == null) return;

            item.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            item.IsEnabled = isVisible;
        }

        /// <summary>
        /// Parses the tag's string form as an int. For example, a tag of "40" gives 40 and true. A
        /// null tag, or text such as "40%", returns false with the out value at 0.
        /// </summary>
        private static bool TryGetDoiOpacityPercent(object? tag, out int opacityPercent)
        {
            opacityPercent = 0;
            if (tag == null) return false;
            return int.TryParse(tag.ToString(), out opacityPercent);
        }

        /// <summary>
        /// The Name check wins whenever the item has a name. In that case the header is never
        /// looked at, so a named item with a matching header but a different name returns false.
        /// </summary>
        private static bool IsModelPlotMenuItemAllowedInAux(MenuItem? item)
        {
            if (item == null)
                return false;

            if (!string.IsNullOrEmpty(item.Name))
            {
                return item.Name == "ModelPlotSettingsMenuItem"
                    || item.Name == "ResetModelAxisMenuItem"
                    || item.Name == "ShowOnlineDemMenuItem"
                    || item.Name == "RemoveOnlineDemMenuItem";
            }

            // Unnamed items fall back to a case-insensitive header match. A header that isn't a
            // string gives false.
            if (item.Header is string header)
            {
                return header.Equals("Model Plot settings", StringComparison.OrdinalIgnoreCase)
                    || header.Equals("Reset axis settings", StringComparison.OrdinalIgnoreCase)
                    || header.Equals("Show online DEM", StringComparison.OrdinalIgnoreCase)
                    || header.Equals("Remove online DEM", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Outside aux mode a checkbox change does nothing here; the plot is redrawn only while aux
        /// mode is active.
        /// </summary>
        private void AuxChannelCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isAuxMode)
            {
                RenderAuxPlot();
            }
        }

        /// <summary>
        /// Rebuilds the aux plot for the current line, then layers the saved Y range and the DEM
        /// overlay on the new model. The order matters because the rebuild replaces the axes and
        /// series that the later steps change.
        /// </summary>
        private void RenderAuxPlot()
        {
            try
            {
                // With no current line, nothing is drawn and the existing plot is left as it is.
                if (!TryGetCurrentLineNumber(out int lineNumber))
                {
                    return;
                }

                // The plot view is found by its XAML name. If it is missing or has a different
                // type, the method stops before any work.
                var plotView = this.FindName("modelplot") as OxyPlot.SkiaSharp.Wpf.PlotView;
                if (plotView == null)
                {
                    return;
                }

                // Get the checkbox foreground colors and pass to plotting service
                var checkboxColors = new TEMDataPlotService.AuxSeriesColors();
                
                // If a checkbox can't be found, its colour keeps whatever default AuxSeriesColors
                // starts with.
                if (this.FindName("LMCurrentCheckBox") is CheckBox lmCurrentCheckBox)
                    checkboxColors.LMCurrentColor = ConvertBrushToOxyColor(lmCurrentCheckBox.Foreground);
                if (this.FindName("HMCurrentCheckBox") is CheckBox hmCurrentCheckBox)
                    checkboxColors.HMCurrentColor = ConvertBrushToOxyColor(hmCurrentCheckBox.Foreground);
                if (this.FindName("VoltageInCheckBox") is CheckBox voltageInCheckBox)
                    checkboxColors.VoltageInColor = ConvertBrushToOxyColor(voltageInCheckBox.Foreground);
                if (this.FindName("VoltageOutCheckBox") is CheckBox voltageOutCheckBox)
                    checkboxColors.VoltageOutColor = ConvertBrushToOxyColor(voltageOutCheckBox.Foreground);
                if (this.FindName("GPSSpeedCheckBox") is CheckBox gpsSpeedCheckBox)
                    checkboxColors.GPSSpeedColor = ConvertBrushToOxyColor(gpsSpeedCheckBox.Foreground);
                if (this.FindName("TxRxDistanceCheckBox") is CheckBox txRxDistanceCheckBox)
                    checkboxColors.TxRxDistanceColor = ConvertBrushToOxyColor(txRxDistanceCheckBox.Foreground);
                if (this.FindName("GPSElevationCheckBox") is CheckBox gpsElevationCheckBox)
                    checkboxColors.GPSElevationColor = ConvertBrushToOxyColor(gpsElevationCheckBox.Foreground);
                
                // A checkbox that is missing or indeterminate (IsChecked null) counts as
                // unchecked. If the plot service is null this call is skipped, but the override
                // and DEM steps below still act on whatever model the view already holds.
                _temDataPlotService?.PlotAuxForLine(
                    lineNumber,
                    plotView,
                    (this.FindName("LMCurrentCheckBox") as CheckBox)?.IsChecked ?? false,
                    (this.FindName("HMCurrentCheckBox") as CheckBox)?.IsChecked ?? false,
                    (this.FindName("VoltageInCheckBox") as CheckBox)?.IsChecked ?? false,
                    (this.FindName("VoltageOutCheckBox") as CheckBox)?.IsChecked ?? false,
                    (this.FindName("GPSSpeedCheckBox") as CheckBox)?.IsChecked ?? false,
                    (this.FindName("TxRxDistanceCheckBox") as CheckBox)?.IsChecked ?? false,
                    (this.FindName("GPSElevationCheckBox") as CheckBox)?.IsChecked ?? false,
                    checkboxColors);

                // Re-apply the saved aux-mode Y-axis override after any PlotModel rebuild
                // (line change, channel toggle, plot reopen). Per-line override wins over
                // the session-global one; this keeps the user's last Y adjustment across
                // lines so they don't have to redo it for every line.
                (double Min, double Max)? effectiveOverride = null;
                // An override saved for this line takes priority; the session-wide override is
                // used only when this line has none.
                if (_auxYAxisOverrides.TryGetValue(lineNumber, out var perLineOverride))
                {
                    effectiveOverride = perLineOverride;
                }
                else if (_globalAuxYAxisOverride.HasValue)
                {
                    effectiveOverride = _globalAuxYAxisOverride;
                }

                if (effectiveOverride.HasValue)
                {
                    var (ymin, ymax) = effectiveOverride.Value;
                    // Rejects NaN, infinite, equal or inverted limits. For example, (5, 5) is
                    // ignored and the axis keeps the range the plot service chose.
                    if (double.IsFinite(ymin) && double.IsFinite(ymax) && ymax > ymin)
                    {
                        // Only the first left-positioned axis is changed; any other Y axes keep
                        // their own limits.
                        var yAxis = plotView.Model?.Axes?.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);
                        if (yAxis != null)
                        {
                            yAxis.Minimum = ymin;
                            yAxis.Maximum = ymax;
                            // Passing false redraws without re-reading series data, which is
                            // enough because only the axis limits changed.
                            plotView.InvalidatePlot(false);
                        }
                    }
                }

                AppendOnlineDemSeries(plotView, lineNumber);
            }
            catch (Exception ex)
            {
                // Failures are only logged to the console, so the plot can be left half-updated
                // with no message to the user.
                Console.WriteLine($"Error in RenderAuxPlot: {ex.Message}");
            }
        }

        /// <summary>
        /// Draws the DEM profile for the line as a red line with circle markers. Nothing happens
        /// when the toggle is off or the line has no samples.
        /// </summary>
        private void AppendOnlineDemSeries(OxyPlot.SkiaSharp.Wpf.PlotView plotView, int lineNumber)
        {
            if (plotView?.Model == null) return;
            if (!_showOnlineDem) return; // toggle is off → don't draw

            if (!_onlineDemSamplesByLine.TryGetValue(lineNumber, out var onlineSamples) || onlineSamples.Count == 0)
            {
                return;
            }

            // Any earlier DEM series is removed first, so repeated renders don't stack copies. If
            // no sample turns out valid, the old series is gone and no new one is added.
            RemoveOnlineDemSeries(plotView);

            var bottomAxis = plotView.Model.Axes?.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom);
            // The X value follows the bottom axis type: timestamps when it is a DateTimeAxis,
            // profile distance otherwise.
            var useDateTimeAxis = bottomAxis is OxyPlot.Axes.DateTimeAxis;

            var onlineSeries = new OxyPlot.Series.LineSeries
            {
                Title = "Online DEM",
                Color = OxyPlot.OxyColors.Red,
                StrokeThickness = 2.5,
                LineStyle = OxyPlot.LineStyle.Solid,
                MarkerType = OxyPlot.MarkerType.Circle,
                MarkerSize = 3.5,
                MarkerStroke = OxyPlot.OxyColors.Red,
                MarkerFill = OxyPlot.OxyColors.White
            };

            foreach (var sample in onlineSamples)
            {
                // SpecifyKind changes only the Kind flag and leaves the ticks alone, so a
                // timestamp that isn't UTC is plotted at its clock value as though it were UTC.
                var xValue = useDateTimeAxis
                    ? OxyPlot.Axes.DateTimeAxis.ToDouble(sample.TimestampUtc.Kind == DateTimeKind.Utc ? sample.TimestampUtc : DateTime.SpecifyKind(sample.TimestampUtc, DateTimeKind.Utc))
                    : sample.ProfileDistance;

                // Samples whose X or elevation is NaN or infinite are dropped one by one, so a
                // single bad sample doesn't discard the whole profile.
                if (double.IsFinite(xValue) && double.IsFinite(sample.Elevation))
                {
                    onlineSeries.Points.Add(new OxyPlot.DataPoint(xValue, sample.Elevation));
                }
            }

            // An empty series is never added, so the legend won't show an "Online DEM" entry with
            // no data.
            if (onlineSeries.Points.Count <= 0) return;

            plotView.Model.Series.Add(onlineSeries);
            plotView.InvalidatePlot(false);
        }

        /// <summary>
        /// Matches LineSeries by title without regard to case, so any line series titled "online
        /// dem" is removed too. ToList collects the matches first, so the Series collection isn't
        /// changed while it is being enumerated.
        /// </summary>
        private void RemoveOnlineDemSeries(OxyPlot.SkiaSharp.Wpf.PlotView plotView)
        {
            if (plotView?.Model == null) return;

            var toRemove = plotView.Model.Series
                .OfType<OxyPlot.Series.LineSeries>()
                .Where(ls => string.Equals(ls.Title, "Online DEM", StringComparison.OrdinalIgnoreCase))
                .Cast<OxyPlot.Series.Series>()
                .ToList();

            foreach (var series in toRemove)
            {
                plotView.Model.Series.Remove(series);
            }

            // Passing true makes the plot refresh its data after the removal. This is done only
            // when something was actually removed.
            if (toRemove.Count > 0)
            {
                plotView.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Only solid brushes carry a single colour; gradients, images and a null brush all fall
        /// back to black. Alpha is copied, so a translucent foreground stays translucent.
        /// </summary>
        private static OxyPlot.OxyColor ConvertBrushToOxyColor(System.Windows.Media.Brush brush)
        {
            if (brush is System.Windows.Media.SolidColorBrush scb)
            {
                return OxyPlot.OxyColor.FromArgb(scb.Color.A, scb.Color.R, scb.Color.G, scb.Color.B);
            }
            return OxyPlot.OxyColors.Black; // Default
        }


        /// <summary>
        /// Rebuilds the recent list every time the submenu opens, so it reflects the manager's
        /// current contents.
        /// </summary>
        private void OpenProjectMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menu) return;

            // Remove previously added recent items (keep the first 2 static items).
            while (menu.Items.Count > 2)
            {
                // Removing index 2 over and over clears every dynamic entry while leaving the
                // first two fixed items in place.
                menu.Items.RemoveAt(2);
            }

            // The list is requested with autoReload set to true.
            var recentList = _recentDbManager.GetRecent(autoReload: true);

            if (recentList.Count == 0)
            {
                // The disabled placeholder shows that the list is empty and can't be clicked.
                menu.Items.Add(new MenuItem { Header = "No recent databases", IsEnabled = false });
                return;
            }
            foreach (var dbPath in recentList)
            {
                // The full path goes into Tag, which the click handler reads back. It also serves
                // as header and tooltip.
                var item = new MenuItem
                {
                    Header = dbPath,
                    ToolTip = dbPath,
                    Tag = dbPath
                };
                // Items are created fresh on every rebuild, so each one carries exactly one Click
                // subscription.
                item.Click += OpenRecentDatabase_Click;
                menu.Items.Add(item);
            }
        }

        private void OpenRecentDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            // A sender that isn't a MenuItem, or a Tag that isn't a string, is ignored.
            if (mi.Tag is not string path) return;

            // Validate file existence
            if (!System.IO.File.Exists(path))
            {
                System.Windows.MessageBox.Show(
                    $"File not found:\n{path}",
                    "Recent Database",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // A missing file is pruned from the recent list. Save runs only when Remove
                // reports that something was removed.
                if (_recentDbManager.Remove(path))
                    _recentDbManager.Save();
                return;
            }

            // The path is handed over through the _forcedDatabasePath field rather than as an
            // argument, so the field must be set before LoadFromDatabase_Click runs.
            _forcedDatabasePath = path;
            LoadFromDatabase_Click(sender, e);
        }

        /// <summary>
        /// Only reports whether the plot service exists; it doesn't create or repair anything.
        /// </summary>
        private void InitializeDefaultTEMServices()
        {
            // Check if TEM plotting service is properly initialized
            if (_temDataPlotService != null)
            {
                Console.WriteLine("TEM plotting service is available and ready");
                return;
            }
            
            Console.WriteLine("Warning: TEM plotting service failed to initialize");
        }

        /// <summary>
        /// Keeps the instance it subscribed to, so when _temDatabaseService is replaced the handler
        /// comes off the old instance. Calling this twice on the same instance unsubscribes and
        /// then resubscribes, leaving one subscription.
        /// </summary>
        private void AttachDatabaseErrorHandlers()
        {
            if (_temDatabaseService == null) return;

            // Unsubscribe previous (avoid duplicates)
            if (_dbSvcSubscribed != null)
            {
                // Errors while unsubscribing from the old instance are ignored so that the new
                // subscription still goes ahead.
                try { _dbSvcSubscribed.SqlErrorOccurred -= OnDbSqlError; } catch { }
            }

            // Subscribe
            _temDatabaseService.SqlErrorOccurred += OnDbSqlError;
            _dbSvcSubscribed = _temDatabaseService;
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the thread that raised the error waits until the
        /// message box is closed.
        /// </summary>
        private void OnDbSqlError(object? sender, SqlErrorEventArgs e)
        {
            // Ensure UI thread before showing message
            try
            {
                Dispatcher.Invoke(() =>
                {
                    System.Windows.MessageBox.Show(e.Message, "Database read error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            catch
            {
                // swallow — avoid secondary exceptions inside error path
            }
        }

        private void AttachProjectServiceHandlers()
        {
            if (_temProjectService == null) return;
            // The UI state is set from the current busy flag at once, because PropertyChanged only
            // reports later changes.
            IsUiEnabled = !_temProjectService.IsDbBusy;

            // Removing before adding keeps a single subscription, even when this method runs more
            // than once.
            _temProjectService.PropertyChanged -= TemProjectServiceOnPropertyChanged;
            _temProjectService.PropertyChanged += TemProjectServiceOnPropertyChanged;
        }

        private void DetachProjectServiceHandlers()
        {
            if (_temProjectService == null) return;
            _temProjectService.PropertyChanged -= TemProjectServiceOnPropertyChanged;
        }

        /// <summary>
        /// The event may come from a background thread, so UI properties are set through the
        /// Dispatcher. A busy change toggles input, the cursor and the message together; a
        /// message-only change updates just the text.
        /// </summary>
        private void TemProjectServiceOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TEMProjectService.IsDbBusy) && sender is TEMProjectService svc)
            {
                Dispatcher.Invoke(() =>
                {
                    IsUiEnabled = !svc.IsDbBusy;
                    // OverrideCursor applies to the whole application. Setting it to null gives
                    // control back to the normal per-element cursors.
                    Mouse.OverrideCursor = svc.IsDbBusy ? Cursors.Wait : null;
                    BusyMessage = svc.BusyMessage;
                });
            }
            else if (e.PropertyName == nameof(TEMProjectService.BusyMessage) && sender is TEMProjectService svc2)
            {
                Dispatcher.Invoke(() => BusyMessage = svc2.BusyMessage);
            }
        }

        // Method to refresh project data after import
        private async Task RefreshProjectDataAfterImport(string projectname)
        {
            try
            {
                // With no project service nothing is reloaded, and the plot service keeps what it
                // had.
                if (_temProjectService != null)
                {
                    System.Console.WriteLine("Refreshing TEMProjectService data after import...");

                    // Log current state before refresh
                    var beforeSurveyLines = _temProjectService.SurveyLines.Count;
                    // The counts before and after are logged only for diagnosis; they don't affect
                    // the reload.
                    var beforeRawData = _temProjectService.RawStackData.Count;
                    var beforeAveragedData = _temProjectService.StationStackData.Count;
                    System.Console.WriteLine($"BEFORE REFRESH: SurveyLines={beforeSurveyLines}, RawData={beforeRawData}, StationData={beforeAveragedData}");
                    
                    // Reload fresh data from database
                    await _temProjectService.LoadProjectDataAsync(projectname);

                    // Log state after refresh
                    var afterSurveyLines = _temProjectService.SurveyLines.Count;
                    var afterRawData = _temProjectService.RawStackData.Count;
                    var afterAveragedData = _temProjectService.StationStackData.Count;
                    System.Console.WriteLine($"AFTER REFRESH: SurveyLines={afterSurveyLines}, RawData={afterRawData}, StationData={afterAveragedData}");
                    
                    System.Console.WriteLine($"Refreshed: {_temProjectService.TotalRawMeasurements} raw measurements, {_temProjectService.TotalAveragedMeasurements} averaged measurements");
                    
                    // Update plotting service with refreshed data
                    if (_temDataPlotService != null)
                    {
                        // This runs only after the await has finished, so the plot service is
                        // handed a project service whose collections are already reloaded.
                        _temDataPlotService.UpdateProjectService(_temProjectService);
                        Console.WriteLine("Updated TEMDataPlotService with refreshed project data");
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error refreshing project data after import: " + ex.Message);
            }
        }

        // Method to clear project data
        private void ClearProjectData()
        {
            try
            {
                // Clears service data, the raw line cache and the changed-line set, and drops the
                // unsaved and pending flags. If an earlier step throws, the later ones are skipped
                // and the error is only logged.
                _temProjectService?.ClearAllData();
                _rawLineDataCache?.Clear();
                UnsavedDataFlag = false;
                HasPendingRawDataChanges = false;
                ChangedLineNumbers?.Clear();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error clearing project data: " + ex.Message);
            }
        }

        // Snap down / snap up to the nearest decade so axis limits look clean
        // while still fully containing the raw data range. All plot channels
        // share a decade grid: time-X, voltage-Y (LM/HM), and rhoa-Y.
        private void Caldatabound()
        {
            // Snap a positive raw value DOWN to the largest power of 10 <= raw.
            double SnapDownTime(double raw)
            {
                // The negated test also catches NaN. Example: 3.2e-5 gives log10 ≈ -4.49, the
                // floor is -5, and the result is 1e-5.
                if (!(raw > 0)) return 1e-6; // safe default floor
                return Math.Pow(10, Math.Floor(Math.Log10(raw)));
            }
            // Snap a positive raw value UP to the smallest power of 10 >= raw.
            double SnapUpTime(double raw)
            {
                // Example: 3.2e-3 gives log10 ≈ -2.49, the ceiling is -2, and the result is 1e-2.
                if (!(raw > 0)) return 1e-3; // safe default ceiling
                return Math.Pow(10, Math.Ceiling(Math.Log10(raw)));
            }

            double SnapDownVolt(double raw)
            {
                if (!(raw > 0)) return 1e-15;
                return Math.Pow(10, Math.Floor(Math.Log10(raw)));
            }
            double SnapUpVolt(double raw)
            {
                if (raw <= 0) return 1e-3;
                double re = Math.Log10(raw);
                double ce = Math.Pow(10, Math.Ceiling(re));
                // If raw is at least twice its decade floor, add one decade for headroom.
                if (raw / Math.Pow(10, Math.Floor(re)) >= 2.0)
                    return ce * 10;
                return ce;
            }

            var settings = UserSettings.Instance;

            try
            {
                // Each voltage bound that isn't positive is replaced by the 1e-15 or 1e-3 default
                // instead of being snapped.
                var dataBounds = CalculateDataBounds();

                // ---- Voltage bounds (LM & HM snapped to nearest decade) ----
                double lmVMin = dataBounds.LM_MinVoltage > 0 ? SnapDownVolt(dataBounds.LM_MinVoltage) : 1e-15;
                double lmVMax = dataBounds.LM_MaxVoltage > 0 ? SnapUpVolt(dataBounds.LM_MaxVoltage) : 1e-3;
                double hmVMin = dataBounds.HM_MinVoltage > 0 ? SnapDownVolt(dataBounds.HM_MinVoltage) : 1e-15;
                double hmVMax = dataBounds.HM_MaxVoltage > 0 ? SnapUpVolt(dataBounds.HM_MaxVoltage) : 1e-3;

                // ---- Time (X-axis) bounds ----
                double timeMin = 1e-6;
                double timeMax = 1e-3;
                // The smaller positive minimum of LM and HM is used. If neither is positive,
                // timeMin stays at its 1e-6 default; the maximum is handled the same way below.
                if (dataBounds.LM_MinTime > 0 && dataBounds.HM_MinTime > 0)
                    timeMin = SnapDownTime(Math.Min(dataBounds.LM_MinTime, dataBounds.HM_MinTime));
                else if (dataBounds.LM_MinTime > 0)
                    timeMin = SnapDownTime(dataBounds.LM_MinTime);
                else if (dataBounds.HM_MinTime > 0)
                    timeMin = SnapDownTime(dataBounds.HM_MinTime);

                if (dataBounds.LM_MaxTime > 0 && dataBounds.HM_MaxTime > 0)
                    timeMax = SnapUpTime(Math.Max(dataBounds.LM_MaxTime, dataBounds.HM_MaxTime));
                else if (dataBounds.LM_MaxTime > 0)
                    timeMax = SnapUpTime(dataBounds.LM_MaxTime);
                else if (dataBounds.HM_MaxTime > 0)
                    timeMax = SnapUpTime(dataBounds.HM_MaxTime);

                // Combine LM and HM voltage bounds
                double voltageMin = Math.Min(lmVMin, hmVMin);
                double voltageMax = Math.Max(lmVMax, hmVMax);

                // Ensure voltage bounds are reasonable
                voltageMin = Math.Max(voltageMin, 1e-15); // Never go below 1 fV
                voltageMax = Math.Min(voltageMax, 1e-3);  // Never go above 1 mV

                // Ensure time bounds are reasonable
                timeMin = Math.Max(timeMin, 1e-6); // Never go below 1 µs
                
                // Ensure minimums are less than maximums
                if (voltageMin >= voltageMax)
                {
                    voltageMin = 1e-15;
                    voltageMax = 1e-3;
                }
                
                if (timeMin >= timeMax)
                {
                    timeMin = 1e-6;
                    timeMax = 1e-3;
                }

                // Apply Voltage bounds to settings
                settings.Voltage_Plot_AxisSettings.XAxisMin = 1e-6;
                settings.Voltage_Plot_AxisSettings.XAxisMax = timeMax;
                settings.Voltage_Plot_AxisSettings.YAxisMin = voltageMin;
                settings.Voltage_Plot_AxisSettings.YAxisMax = voltageMax;

                // ---- Rhoa (Y-axis) bounds ----
                if (dataBounds.Rhoa_MinValue > double.MinValue && dataBounds.Rhoa_MaxValue > double.MinValue)
                {
                    double rhoaMinRaw = SnapDownVolt(dataBounds.Rhoa_MinValue);
                    double rhoaMaxRaw = SnapUpVolt(dataBounds.Rhoa_MaxValue);

                    // rhoaMin is clamped to at least 1, but the stored axis minimum below is
                    // always the constant 1.
                    double rhoaMin = Math.Max(rhoaMinRaw, 1); // Never go below 1 Ωm
                    double rhoaMax = Math.Min(rhoaMaxRaw, 1000); // Never go above 1000 Ωm

                    // If the range collapses, for example when all rhoa values are at or above
                    // 1000, the maximum is set back to 1000.
                    if (rhoaMin >= rhoaMax)
                    {
                        rhoaMax = 1000;
                    }

                    settings.Rhoa_Plot_AxisSettings.YAxisMin = 1;
                    settings.Rhoa_Plot_AxisSettings.YAxisMax = rhoaMax;
                }
                else
                {
                    // No valid rhoa range; use sensible defaults (decade snapped)
                    settings.Rhoa_Plot_AxisSettings.YAxisMin = 1;
                    settings.Rhoa_Plot_AxisSettings.YAxisMax = 1000;
                }

                Console.WriteLine("Applied data bounds to user settings:");
                Console.WriteLine($"Voltage: {voltageMin:E3} to {voltageMax:E3}");
                Console.WriteLine($"Time: {timeMin:E3} to {timeMax:E3}");
                Console.WriteLine($"Rhoa: {settings.Rhoa_Plot_AxisSettings.YAxisMin:E3} to {settings.Rhoa_Plot_AxisSettings.YAxisMax:E3}");
            }
            catch (Exception ex)
            {
                // Any exception resets every axis setting this method manages to its default span,
                // so the settings are never left half-written.
                Console.WriteLine($"Error in Caldatabound: {ex.Message}");

                // Fallback to simple default values when lookup fails
                settings.Voltage_Plot_AxisSettings.XAxisMin = 1e-6;
                settings.Voltage_Plot_AxisSettings.XAxisMax = 1e-3;
                settings.Voltage_Plot_AxisSettings.YAxisMin = 1e-15;
                settings.Voltage_Plot_AxisSettings.YAxisMax = 1e-3;
                settings.Rhoa_Plot_AxisSettings.YAxisMin = 1;
                settings.Rhoa_Plot_AxisSettings.YAxisMax = 1000;
            }
        }
    }
}
