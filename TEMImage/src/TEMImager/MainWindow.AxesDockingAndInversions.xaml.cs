/*
 * Handles the main window's menu and button actions for the voltage plot, the LM and HM profile
 * panes, exports, window docking, data display mode and inversion selection. Manual Y-axis limits
 * for each pane live in three dictionaries keyed by PlotView: a manual flag, a minimum and a
 * maximum. Those dictionaries are reseeded from the pane's AxisSettings in UserSettings before
 * they are read, and a confirmed dialog writes back to both, so the settings stay the source of
 * truth. Choosing an inversion checks that a model exists for the selected line, refreshes both
 * panes, then plots the model through the model plot service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using LicenseSystem.NetAPI;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.UI.Wpf;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using System.Security.Cryptography;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using TEMImager;
using System.ComponentModel;
using TEMImager.Behaviors;
using TEMImager.Helper;
using TEMImager.Services;
using TEMImager.Views;

namespace TEMImager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged

    {


        /// <summary>
        /// Returns at once without a project; otherwise calls Caldatabound and clears the manual
        /// flag, then redraws. In forward mode (plotdatafwr) it replots inversion data; in other
        /// modes it replots selectedDataPoints.
        /// </summary>
        private void ResetVoltageAxis_Click(object sender, RoutedEventArgs e)
        {


            // Implement logic to reset the Voltage Axis

            if (project == null)

            {

                return;

            }

 

            Caldatabound();

            // Leave manual mode

            if (userSettings != null)

            {

                // Cleared before either replot branch below runs.
                userSettings.IsmanualMode = false;

            }

 

            // Check if we're in plotdatafwr mode

            if (plotdatafwr)

            {

                // The plot is found by its XAML name; if the lookup fails, forward mode redraws
                // nothing.
                var DataPlot = this.FindName("DataPlot") as PlotView;

                if (DataPlot != null)

                {

                    var rhoCheckbox = this.FindName("Rho_CheckBox") as CheckBox;

                    // Rho counts only when the checkbox exists and is checked, while LM and HM
                    // default to true when their checkbox is missing or indeterminate (IsChecked
                    // null).
                    bool isRho = rhoCheckbox?.IsChecked == true;

                    var lmCheckbox = this.FindName("LM_CheckBox") as CheckBox;

                    var hmCheckbox = this.FindName("HM_CheckBox") as CheckBox;

                    bool hasLM = lmCheckbox?.IsChecked ?? true;

                    bool hasHM = hmCheckbox?.IsChecked ?? true;

 

                    // The service path needs both the service and the current inversion model and
                    // honours the LM/HM flags; the closestModel fallback passes only its data sets
                    // and the Rho flag.
                    if (_temDataPlotService != null && _currentInversionModel != null)

                    {

                        _temDataPlotService.PlotInversionData(DataPlot, _currentInversionModel, isRho,

                            hasLM, hasHM);

                    }

                    else if (closestModel?.DataSets != null && closestModel.DataSets.Any() && DataPlot != null)

                    {

                        // Fallback: use closestModel if _currentInversionModel not available

                        PlottingHelper.PlotInversionData(DataPlot, closestModel.DataSets, isRho);

                    }

                }

            }

            else

            {

                // Normal mode - replot data

                if (selectedDataPoints != null)

                    PlotVoltage_data(selectedDataPoints);

            }

        }

        /// <summary>
        /// Re-applies saved manual Y-axis limits after a plot redraw.
        /// Seeds the per-pane dictionaries from UserSettings first.
        /// </summary>
        private void RestoreManualYAxisLimits()
        {
            // Only these two named panes are restored; a name that resolves to nothing is skipped
            // inside the helper.
            ApplyManualYAxisIfConfigured(FindName("LM_Plotview") as PlotView);
            ApplyManualYAxisIfConfigured(FindName("HM_Plotview") as PlotView);
        }

        /// <summary>
        /// Reseeds this pane's dictionary entries from its AxisSettings, then writes the stored
        /// limits onto the resolved Y axis only if the pane is manual and both limits exist.
        /// Example: LM settings with UseManualYAxis true, min 0.001 and max 10 end with the LM Y
        /// axis set to 0.001..10 and redrawn.
        /// </summary>
        private void ApplyManualYAxisIfConfigured(PlotView? plotView)
        {
            if (plotView == null)
                return;

            // Any failure is only written to the console, so a restore problem never interrupts
            // the caller's redraw.
            try
            {
                SeedYAxisPreferencesFromUserSettings(plotView);

                // Returns when there is no entry or when the pane is in automatic mode.
                if (!_isDataYAxisManualPerPlot.TryGetValue(plotView, out var isManual) || !isManual)
                    return;

                // Both limits must be present; after seeding, manual panes always have both, so
                // this mainly guards panes that have no AxisSettings.
                if (!_dataYAxisMinPerPlot.TryGetValue(plotView, out var minValue) ||
                    !_dataYAxisMaxPerPlot.TryGetValue(plotView, out var maxValue))
                    return;

                if (plotView.Model == null)
                    return;

                // Without a left, right or second axis there is nothing to fix, so the pane keeps
                // its current scaling.
                var yAxis = ResolveYAxis(plotView.Model);
                if (yAxis == null)
                    return;

                yAxis.Minimum = minValue;
                yAxis.Maximum = maxValue;

                // Passing false to InvalidatePlot re-renders with the new limits without updating
                // series data.
                plotView.InvalidatePlot(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error applying manual Y-axis limits: " + ex.Message);
            }
        }

        /// <summary>Find the left-hand Y-axis, falling back to the right-hand one, then Axes[1].</summary>
        private static Axis? ResolveYAxis(PlotModel? model)
        {
            // Returns null for a missing model so callers can handle it with one null check.
            if (model == null)
                return null;

            // Tries a Left axis first, then a Right axis, then the second axis by index. Example:
            // a model holding a Bottom axis and a Right axis yields the Right axis; a model with a
            // single Bottom axis yields null.
            return model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left)
                ?? model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Right)
                ?? model.Axes.ElementAtOrDefault(1);
        }

        /// <summary>
        /// Maps a pane to its persisted AxisSettings by control name; every pane except the two
        /// named below gets null, so seeding and persisting skip it.
        /// </summary>
        private AxisSettings? GetAxisSettingsForPlotView(PlotView? plotView)
        {
            if (plotView == null)
                return null;

            var name = plotView?.Name;
            if (string.IsNullOrEmpty(name))
                return null;

            // Read from the shared settings instance.
            var settings = UserSettings.Instance;

            // Ordinal comparison is case-sensitive, so the XAML names must match exactly.
            if (string.Equals(name, "LM_Plotview", StringComparison.Ordinal))
                return settings.LM_Plot_AxisSettings;

            if (string.Equals(name, "HM_Plotview", StringComparison.Ordinal))
                return settings.HM_Plot_AxisSettings;

            return null;
        }

        /// <summary>
        /// Overwrites this pane's in-memory state with the saved settings. In automatic mode it
        /// removes the min and max entries so later lookups fail and callers fall through to other
        /// sources.
        /// </summary>
        private void SeedYAxisPreferencesFromUserSettings(PlotView? plotView)
        {
            if (plotView == null)
                return;

            var axisSettings = GetAxisSettingsForPlotView(plotView);
            if (axisSettings == null)
                return;

            if (axisSettings.UseManualYAxis)
            {
                // Stored limits are copied as they are; any checks happen where they are read.
                _isDataYAxisManualPerPlot[plotView] = true;
                _dataYAxisMinPerPlot[plotView] = axisSettings.YAxisMin;
                _dataYAxisMaxPerPlot[plotView] = axisSettings.YAxisMax;
            }
            else
            {
                _isDataYAxisManualPerPlot[plotView] = false;
                _dataYAxisMinPerPlot.Remove(plotView);
                _dataYAxisMaxPerPlot.Remove(plotView);
            }
        }

        /// <summary>
        /// Persists a pane's Y-axis state to its AxisSettings and saves the user settings
        /// when anything changed.
        /// </summary>
        private void PersistYAxisSettings(PlotView? plotView, bool isManual, double minValue, double maxValue)
        {
            // Panes without AxisSettings are never persisted.
            if (plotView == null)
                return;

            var axisSettings = GetAxisSettingsForPlotView(plotView);
            if (axisSettings == null)
                return;

            // A switch between manual and automatic mode alone counts as a change.
            var hasChanged = axisSettings.UseManualYAxis != isManual;

            // Limits are written only in manual mode with two numbers, so switching to automatic
            // keeps the last manual limits in settings, where the dialog can later offer them
            // again.
            if (isManual && !double.IsNaN(minValue) && !double.IsNaN(maxValue))
            {
                // Example: stored 0..100 and a new 0..50 mark a change; confirming 0..100 again
                // with the same mode saves nothing.
                if (axisSettings.YAxisMin != minValue || axisSettings.YAxisMax != maxValue)
                    hasChanged = true;
                axisSettings.YAxisMin = minValue;
                axisSettings.YAxisMax = maxValue;
            }

            axisSettings.UseManualYAxis = isManual;

            // Settings are written to storage only when the mode or limits really changed.
            if (hasChanged)
                SaveUserSettings();
        }

        /// <summary>
        /// Opens the Y-axis dialog for the pane whose context menu was used, prefilled with the
        /// best known limits, and applies and persists the result.
        /// </summary>
        private void YAxisSetting_Click(object sender, RoutedEventArgs e)
        {
            var plotView = GetInvokingPlotViewFromMenu(sender);
            if (plotView == null)
            {
                return;
            }

            // After seeding, any pane with AxisSettings has a manual-flag entry, so the settings
            // branch below runs only for panes without settings, where it yields false.
            SeedYAxisPreferencesFromUserSettings(plotView);

            // autoScale receives the pane's manual flag and is passed as the dialog's first
            // argument.
            var autoScale = false;
            double currentMin = double.NaN;
            double currentMax = double.NaN;

            var yAxis = ResolveYAxis(plotView.Model);
            if (yAxis != null)
            {
                // A NaN Minimum or Maximum means OxyPlot chose the range, so the actual rendered
                // value is used instead. Example: Minimum NaN with ActualMinimum 0.002 gives
                // currentMin 0.002.
                var resolvedMin = double.IsNaN(yAxis.Minimum) ? yAxis.ActualMinimum : yAxis.Minimum;
                var resolvedMax = double.IsNaN(yAxis.Maximum) ? yAxis.ActualMaximum : yAxis.Maximum;
                if (double.IsFinite(resolvedMin))
                    currentMin = resolvedMin;
                if (double.IsFinite(resolvedMax))
                    currentMax = resolvedMax;
            }

            // Fallback chain: per-pane modal state -> UserSettings -> safe defaults
            if (_isDataYAxisManualPerPlot.TryGetValue(plotView, out var perPaneIsManual))
            {
                autoScale = perPaneIsManual;
            }
            else
            {
                var axisSettings = GetAxisSettingsForPlotView(plotView);
                autoScale = axisSettings?.UseManualYAxis ?? false;
            }

            // The dictionary fills only a limit the axis could not supply.
            if (!double.IsFinite(currentMin) && _dataYAxisMinPerPlot.TryGetValue(plotView, out var perPaneMin))
            {
                currentMin = perPaneMin;
            }

            if (!double.IsFinite(currentMax) && _dataYAxisMaxPerPlot.TryGetValue(plotView, out var perPaneMax))
            {
                currentMax = perPaneMax;
            }

            // Stored AxisSettings limits are the next source, and remain there even after
            // switching to automatic mode.
            if (!double.IsFinite(currentMin) || !double.IsFinite(currentMax))
            {
                var axisSettings = GetAxisSettingsForPlotView(plotView);
                if (axisSettings != null)
                {
                    if (!double.IsNaN(axisSettings.YAxisMin) && double.IsFinite(axisSettings.YAxisMin))
                        currentMin = axisSettings.YAxisMin;
                    if (!double.IsNaN(axisSettings.YAxisMax) && double.IsFinite(axisSettings.YAxisMax))
                        currentMax = axisSettings.YAxisMax;
                }
            }

            // Fallback when no source gave a number: a pane with no axis, no dictionary entry and
            // no settings opens the dialog at 0..100.
            if (!double.IsFinite(currentMin))
                currentMin = 0;
            if (!double.IsFinite(currentMax))
                currentMax = 100;

            // Show the dialog
            var dialog = new TEMImager.Views.YAxisSettingsDialog(autoScale, currentMin, currentMax);
            // Owner keeps the modal dialog centred on and above the main window.
            dialog.Owner = this;
            var result = dialog.ShowDialog();

            // Cancel or close returns false or null and leaves all state untouched.
            if (result == true)
            {
                // The dictionaries are updated before persisting so the in-memory state and the
                // settings agree.
                _isDataYAxisManualPerPlot[plotView] = dialog.IsManual;

                if (dialog.IsManual)
                {
                    _dataYAxisMinPerPlot[plotView] = dialog.MinValue;
                    _dataYAxisMaxPerPlot[plotView] = dialog.MaxValue;
                }
                else
                {
                    _dataYAxisMinPerPlot.Remove(plotView);
                    _dataYAxisMaxPerPlot.Remove(plotView);
                }

                // The dialog's limits are passed in every mode; PersistYAxisSettings stores them
                // only when the mode is manual.
                PersistYAxisSettings(plotView, dialog.IsManual, dialog.MinValue, dialog.MaxValue);

                // Manual limits go straight onto the axis; if no axis resolves, nothing is
                // redrawn. Automatic mode hands the pane to RefreshPane.
                if (dialog.IsManual)
                {
                    var targetAxis = ResolveYAxis(plotView.Model);
                    if (targetAxis != null)
                    {
                        targetAxis.Minimum = dialog.MinValue;
                        targetAxis.Maximum = dialog.MaxValue;
                        plotView.InvalidatePlot(false);
                        return;
                    }
                }
                else
                {
                    RefreshPane(plotView);
                }
            }
        }



        /// <summary>
        /// Picks the export window from the clicked item's header text: only "Data" or "Model"
        /// exactly do anything.
        /// </summary>
        private void ExportModel_Data(object sender, RoutedEventArgs e)

        {

            if (sender is MenuItem menuItem)

            {

                // Check the Header property

                if (menuItem.Header.ToString() == "Data")

                {

                    // Both export windows need the project service and a loaded project, so each
                    // branch checks them before opening.
                    if (_temProjectService == null || project == null)

                    {

                        MessageBox.Show("Project not loaded.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);

                        return;

                    }

                    // Shown modally with this window as owner, so the main window waits until the
                    // export window closes.
                    ExportDataWindow exportWindow = new ExportDataWindow(_temProjectService, project);

                    exportWindow.Owner = this;

                    exportWindow.ShowDialog();

                }

                else if (menuItem.Header.ToString() == "Model")

                {

                    if (_temProjectService == null || project == null)

                    {

                        MessageBox.Show("Project not loaded.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);

                        return;

                    }

                    ExportModelWindow exportWindow = new ExportModelWindow(_temProjectService, project);

                    exportWindow.Owner = this;

                    exportWindow.ShowDialog();

                }

            }

        }


        // Resets the invoking pane's axis to automatic scaling
        private void ResetPaneAxis_Click(object sender, RoutedEventArgs e)
        {
            // Hands the pane to RefreshPane without changing its stored manual flag or
            // AxisSettings, and re-renders the aux plot when aux mode is on.
            var plotView = GetInvokingPlotViewFromMenu(sender);
            if (plotView == null)
                return;

            RefreshPane(plotView);

            // Re-render the aux plot as well
            if (_isAuxMode)
                RenderAuxPlot();
        }


        /// <summary>
        /// Asks which source to export, proposes a file name, asks for a path, then writes the
        /// shapefile and reports how many positions were written. Cancelling either dialog ends
        /// without writing.
        /// </summary>
        private void ExportGpsPositions_Click(object sender, RoutedEventArgs e)
        {
            if (_temProjectService == null || project == null)
            {
                MessageBox.Show("Project not loaded.", "Export GPS Positions",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var exportDialog = new TEMImager.Views.ExportGpsPositionsWindow
            {
                Owner = this
            };

            if (exportDialog.ShowDialog() != true)
                return;

            bool useStationData = exportDialog.UseStationData;
            // Example: project "Survey1" with station data proposes "Survey1_Stations_GPS"; a null
            // project name with raw data proposes "Project_Raw_GPS".
            var baseName = project.ProjectName ?? "Project";
            var dataType = useStationData ? "Stations" : "Raw";
            baseName = $"{baseName}_{dataType}_GPS";

            // AddExtension with DefaultExt makes sure the chosen path ends in .shp.
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export GPS Positions (ESRI Shapefile)",
                FileName = baseName,
                Filter = "ESRI Shapefile (*.shp)|*.shp",
                AddExtension = true,
                DefaultExt = ".shp"
            };

            if (saveDialog.ShowDialog() != true)
                return;

            // Exporter errors are shown in an error box instead of escaping the click handler.
            try
            {
                int count = TEMImager.Services.GpsPositionExporter.ExportToShapefile(
                    _temProjectService, useStationData, saveDialog.FileName);

                MessageBox.Show($"Exported {count} positions to:\n{saveDialog.FileName}",
                    "Export GPS Positions", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"GPS export failed: {ex.Message}",
                    "Export GPS Positions", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TagFinalModel_Click(object sender, RoutedEventArgs e)

        {

            MessageBox.Show("This feature is not yet implemented.", "Feature Not Available", MessageBoxButton.OK, MessageBoxImage.Information);

        }


        // Undock windows whether it is the map or the sounding data
        private void UndockMap_Click(object sender, RoutedEventArgs e)
        {
            // The tab switch happens only when the docking service reports a successful undock,
            // and finds the tab by its exact header text.
            if (_windowDockingService.UndockMap())
            {
                // Switch to the Sounding data tab after undocking
                var soundingTab = MapDataTabControl.Items.OfType<TabItem>()
                    .FirstOrDefault(t => t.Header.ToString() == "Sounding Plot");
                if (soundingTab != null)
                {
                    MapDataTabControl.SelectedItem = soundingTab;
                }
            }
        }


        private void UndockSounding_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as UndockMap_Click, with the Map tab selected after the sounding view
            // leaves.
            if (_windowDockingService.UndockSounding())
            {
                // Switch to the Map tab after undocking sounding
                var mapTab = MapDataTabControl.Items.OfType<TabItem>()
                    .FirstOrDefault(t => t.Header.ToString() == "Map");
                if (mapTab != null)
                {
                    MapDataTabControl.SelectedItem = mapTab;
                }
            }
        }

        // Update button states based on what windows are undocked

        private void UpdateButtonStates()
        {
            // Copies the docking service's three enabled flags onto the buttons; each button is
            // null-checked, and nothing changes when the service is missing.
            if (_windowDockingService != null)
            {
                var buttonStates = _windowDockingService.GetButtonStates();

                if (UndockMap != null)
                    UndockMap.IsEnabled = buttonStates.UndockMapEnabled;

                if (UndockSounding != null)
                    UndockSounding.IsEnabled = buttonStates.UndockSoundingEnabled;

                if (DockAll != null)
                    DockAll.IsEnabled = buttonStates.DockAllEnabled;
            }
        }

        private void DockAll_Click(object sender, RoutedEventArgs e)

        {

            // Null-conditional call, so the click does nothing when the docking service is absent.
            _windowDockingService?.DockAllWindows();

        }



        /// <summary>
        /// Stores Averaged as the global display mode, then replots the selected line so the change
        /// shows at once.
        /// </summary>
        private void ShowAveragedData_Click(object sender, RoutedEventArgs e)

        {

            UserSettings.Instance.DataDisplayMode = DataDisplayMode.Averaged;

            UpdateDataDisplayMenuItems();

            // Get the currently selected line and replot

            if (LineDropdown.SelectedItem != null)

            {

                // The line dropdown item must parse as an integer; a non-numeric item or no
                // project skips the replot while the mode change stays.
                if (int.TryParse(LineDropdown.SelectedItem.ToString(), out int selectedLineNumber) &&

                    project != null && _temProjectService.SurveyLines != null)

                {

                    // Takes the first survey line with that number.
                    var line = _temProjectService.SurveyLines.FirstOrDefault(l => l.LineNumber == selectedLineNumber);

                    if (line != null)

                    {

                        plotline_data(line);

                    }

                }

            }

        }


        private void UpdateDataDisplayMenuItems()

        {
        }

        #region Shared Helper Methods

        /// <summary>
        /// Keeps the two auto-centre items mutually exclusive: the active option is checked and
        /// disabled so it can't be chosen again, and the other stays clickable. Both items must
        /// exist before either is changed.
        /// </summary>
        private void UpdateAutoCentreMenuItems()
        {
            if (EnableAutoCentreMenuItem != null && DisableAutoCentreMenuItem != null)
            {
                if (isAutoCentreEnabled)
                {
                    EnableAutoCentreMenuItem.IsChecked = true;
                    EnableAutoCentreMenuItem.IsEnabled = false;
                    DisableAutoCentreMenuItem.IsChecked = false;
                    DisableAutoCentreMenuItem.IsEnabled = true;
                }
                else
                {
                    EnableAutoCentreMenuItem.IsChecked = false;
                    EnableAutoCentreMenuItem.IsEnabled = true;
                    DisableAutoCentreMenuItem.IsChecked = true;
                    DisableAutoCentreMenuItem.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Responds to a user's choice of inversion: checks that a model with that name exists for
        /// the selected line, refreshes both profile panes, then plots the model.
        /// </summary>
        private void InversionDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The suppression flag lets code that fills or changes the dropdown avoid triggering a
            // replot.
            if (_suppressInversionSelectionChanged)
            {
                return;
            }

            if (InversionDropdown.SelectedItem == null || _temModelPlotService == null)
            {
                return;
            }

            // Get the selected line number
            if (LineDropdown.SelectedItem == null || !int.TryParse(LineDropdown.SelectedItem.ToString(), out int selectedLineNumber))
            {
                return;
            }

            // Get the selected inversion
            var selectedInversionName = GetSelectedInversionName();
            if (string.IsNullOrEmpty(selectedInversionName))
            {
                return;
            }

            Console.WriteLine($"InversionDropdown_SelectionChanged: selected '{selectedInversionName}' for line {selectedLineNumber}.");

            // Check if an inversion exists for this line
            var normalizedSelection = selectedInversionName.Trim();
            // Names are trimmed and compared ignoring case, so " Smooth " matches "smooth"; the ==
            // true turns a missing service or model list into false.
            var hasInversion = _temProjectService?.InversionModels?.Any(m =>
                m.LineNumber == selectedLineNumber &&
                string.Equals((m.InversionName ?? string.Empty).Trim(), normalizedSelection, StringComparison.OrdinalIgnoreCase)) == true;

            // Without a matching model the label shows "No Models" and the model plot series are
            // cleared instead of drawing stale data.
            if (!hasInversion)
            {
                InversionName.Text = "No Models";
                ClearModelPlotSeries();
                return;
            }

            // Refresh the profile plot panes for the selected inversion.
            InversionName.Text = selectedInversionName;
            // Panes refresh only when a line is selected and the data plot service exists; refresh
            // errors are logged so the model plot below still runs.
            if (selectedLine != null && _temDataPlotService != null)
            {
                try
                {
                    var lmPlotView = FindName("LM_Plotview") as PlotView;
                    var hmPlotView = FindName("HM_Plotview") as PlotView;

                    bool refreshed = false;
                    if (lmPlotView != null)
                    {
                        RefreshPane(lmPlotView);
                        refreshed = true;
                    }
                    if (hmPlotView != null)
                    {
                        RefreshPane(hmPlotView);
                        refreshed = true;
                    }

                    if (refreshed)
                    {
                        Console.WriteLine($"Profile plots refreshed for inversion: {selectedInversionName}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error refreshing profile plots for inversion selection: {ex.Message}");
                }
            }

            // Plot the model using the regular model plotting logic
            PlotModelWithTEMService(selectedInversionName, selectedLineNumber);
        }


        /// <summary>
        /// The option list is rebuilt each time the dropdown opens.
        /// </summary>
        private void InversionDropdown_DropDownOpened(object sender, EventArgs e)
        {
            UpdateInversionDropdown(false);
        }

        /// <summary>
        /// Chooses one of three plotting calls. A non-empty displayMode goes to
        /// PlotModelWithOptions; otherwise InterpolateOn beats ShowBothRadio, and the plain line
        /// model is the default. The empty default lets callers follow the current UI controls.
        /// </summary>
        private void PlotModelWithTEMService(string inversionName, int lineNumber, string displayMode = "")
        {
            if (_temModelPlotService == null)
            {
                return;
            }

            try
            {
                // Repeats the existence check done by the selection handler, because this method
                // can also be called from elsewhere.
                var normalizedName = (inversionName ?? string.Empty).Trim();
                var inversionExists = _temProjectService?.InversionModels?.Any(m =>
                    m.LineNumber == lineNumber &&
                    string.Equals((m.InversionName ?? string.Empty).Trim(), normalizedName, StringComparison.OrdinalIgnoreCase)) == true;
                if (!inversionExists)
                {
                    ClearModelPlotSeries();
                    InversionName.Text = "No Models";
                    return;
                }

                // The options path gets the Depth state as a bool, while the other paths get the
                // checkbox itself.
                var showDepth = Depth.IsChecked == true;
                var autoYAxis = isautoModelYaxis;
                // The label generator is passed as a delegate so the service can compute major
                // label values for its own axis range.
                Func<double, double, List<double>> yAxisOffsetGenerator =
                    PlottingAxisHelper.GenerateMajorLabelValues;
                if (!string.IsNullOrEmpty(displayMode))
                {
                    // The untrimmed name is passed on; trimming was used only for the existence
                    // check.
                    _temModelPlotService.PlotModelWithOptions(
                        inversionName,
                        lineNumber,
                        modelplot,
                        colorbarplot,
                        InversionName,
                        showDepth,
                        displayMode,
                        yAxisOffsetGenerator,
                        autoYAxis,
                        false,
                        _isModelXAxisFlipped);
                }
                else
                {
                    if (InterpolateOn.IsChecked == true)
                    {
                        _temModelPlotService.PlotLineModel(
                            inversionName,
                            lineNumber,
                            modelplot,
                            colorbarplot,
                            InversionName,
                            Depth,
                            yAxisOffsetGenerator,
                            interpolate: true,
                            autoYLimits: autoYAxis,
                            isModelXAxisFlipped: _isModelXAxisFlipped);
                    }
                    else if (ShowBothRadio.IsChecked == true)
                    {
                        _temModelPlotService.Plot1DOnTopOfInterpolated(
                            inversionName,
                            lineNumber,
                            modelplot,
                            colorbarplot,
                            InversionName,
                            Depth,
                            yAxisOffsetGenerator,
                            linearResistivity: true,
                            autoYLimits: autoYAxis,
                            isModelXAxisFlipped: _isModelXAxisFlipped);
                    }
                    else
                    {
                        _temModelPlotService.PlotLineModel(
                            inversionName,
                            lineNumber,
                            modelplot,
                            colorbarplot,
                            InversionName,
                            Depth,
                            yAxisOffsetGenerator,
                            interpolate: false,
                            autoYLimits: autoYAxis,
                            isModelXAxisFlipped: _isModelXAxisFlipped);
                    }
                }

            }
            catch (Exception ex)
            {
                // Plotting errors are shown modally and not rethrown, so a failed plot leaves the
                // window usable.
                MessageBox.Show($"Error plotting model: {ex.Message}", "Plotting Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Shared Helper Methods for Model Inversions


        /// <summary>
        /// InversionOption items give their Name; any other item gives its ToString; no selection
        /// or no dropdown gives null.
        /// </summary>
        private string? GetSelectedInversionName()

        {

            if (InversionDropdown?.SelectedItem is InversionOption option)

            {

                return option.Name;

            }

 

            return InversionDropdown?.SelectedItem?.ToString();

        }

 

        /// <summary>
        /// Returns the first option whose name matches ignoring case, or null (the default) when
        /// none does.
        /// </summary>
        private InversionOption FindOptionByName(string inversionName)

        {

            return _inversionOptions.FirstOrDefault(option =>

                option.Name.Equals(inversionName, StringComparison.OrdinalIgnoreCase));

        }

        #endregion

    }

}
