/*
 * Handles the mouse and menu events for the model plot, the auxiliary plot and the voltage data
 * plot in the main window. Mouse moves over the model plot find the nearest raw stack sample or
 * inversion model under the cursor and move the live GPS marker to it. The menu handlers change
 * shared window state: the automatic Y-axis flag, the X-axis padding flag, the static X-axis sync
 * switch on TEMDataPlotService, the per-line and global aux Y overrides, and the user settings
 * singleton. Each handler then re-renders through RefreshCurrentModelPlot,
 * UpdateModelPlotWithCurrentSettings or RenderAuxPlot. The flags have to be set before the
 * re-render call, because that call reads them.
 */
using System;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Controls;
using OxyPlot.Legends;
using System.ComponentModel;
using OxyPlot.SkiaSharp.Wpf;
using Ookii.Dialogs.Wpf;
using System.Net.Http;
using TEMImager.Services;
using TEMImager.Helper;
using NetTopologySuite.Geometries;
using Mapsui.Nts;
using ProjNet.CoordinateSystems.Transformations;
using TEMImager.Models;
using TEMImager.Views;

namespace TEMImager
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private void Modelplot_MouseMove(object sender, MouseEventArgs e)
        {
            // Hover tracking is skipped while an import or load is running, so the GPS marker does
            // not move during that time.
            if (importingORLoadinginProgress)
            {
                return;
            }

            if (_temProjectService == null)
            {
                return;
            }

            var plotView = (PlotView)sender;
            var mousePosition = e.GetPosition(plotView);

            var plotModel = plotView.Model;
            if (plotModel == null || selectedLine == null)
            {
                return;
            }

            // In aux mode the X axis shows raw stack data, either by time or by profile distance,
            // so the nearest raw sample is used instead of an inversion model; the method then
            // returns early.
            if (_isAuxMode)
            {
                try
                {
                    var xAxis = plotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                    if (xAxis == null)
                    {
                        return;
                    }

                    double xVal = xAxis.InverseTransform(mousePosition.X);

                    // Only samples that have both latitude and longitude are candidates, since the
                    // result is used to place a map marker.
                    var stackSamples = _temProjectService
                        .GetRawStackData(selectedLine.LineNumber)?
                        .Where(r => r.Latitude != null && r.Longitude != null)
                        .ToList();

                    if (stackSamples == null || stackSamples.Count == 0)
                    {
                        return;
                    }

                    RawStackData? closestSample;
                    // A DateTimeAxis stores times as doubles, so the cursor value is converted
                    // back to a DateTime and matched against each sample timestamp in UTC.
                    if (xAxis is DateTimeAxis dateTimeAxis)
                    {
                        var targetDt = dateTimeAxis.ConvertToDateTime(xVal);
                        if (targetDt.Kind != DateTimeKind.Utc)
                        {
                            // SpecifyKind relabels the value as UTC without shifting its clock
                            // time, so the subtraction below compares both sides as UTC.
                            targetDt = DateTime.SpecifyKind(targetDt, DateTimeKind.Utc);
                        }

                        // Nearest sample by absolute time difference. Ties keep list order because
                        // OrderBy is stable, so the earlier sample wins.
                        closestSample = stackSamples
                            .OrderBy(r => Math.Abs((r.Timestamp.ToUniversalTime() - targetDt).TotalSeconds))
                            .FirstOrDefault();
                    }
                    else
                    {
                        // Nearest sample by profile distance. For example, with the cursor at 120
                        // and samples at 100 and 130, the differences are 20 and 10, so the sample
                        // at 130 is chosen.
                        closestSample = stackSamples
                            .OrderBy(r => Math.Abs(r.ProfileDistance - xVal))
                            .FirstOrDefault();
                    }

                    if (closestSample != null && closestSample.Latitude.HasValue && closestSample.Longitude.HasValue)
                    {
                        SetLiveGpsPosition(closestSample.Latitude.Value, closestSample.Longitude.Value);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here is only logged to the console, so a bad sample cannot break
                    // mouse handling.
                    Console.WriteLine($"AUX hover GPS update failed: {ex.Message}");
                }

                return;
            }

            if (_temProjectService.InversionModels.Count == 0)
            {
                return;
            }

            var inverseXAxis = plotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            if (inverseXAxis == null)
            {
                return;
            }

            double xCoord = inverseXAxis.InverseTransform(mousePosition.X);

            // The inversion to track comes from the dropdown's current selection; with no
            // selection there is nothing to match against.
            if (FindName("InversionDropdown") is not ComboBox inversionDropdownHover || inversionDropdownHover.SelectedItem == null)
            {
                return;
            }

            // An InversionOption gives its Name; any other item falls back to its ToString text,
            // or to an empty string, which ends the method below.
            string? hoverInversionName = inversionDropdownHover.SelectedItem is InversionOption option
                ? option.Name
                : inversionDropdownHover.SelectedItem?.ToString() ?? string.Empty;

            if (string.IsNullOrEmpty(hoverInversionName))
            {
                return;
            }

            string normalizedHoverName = hoverInversionName.Trim();

            // A model is a candidate only when it is on the selected line and its trimmed name
            // matches the dropdown name, ignoring case. The candidate nearest the cursor by
            // ProfileLocalDistance supplies the GPS position.
            InversionModel? closestInversion = _temProjectService.InversionModels
                .Where(im => im.LineNumber == selectedLine.LineNumber &&
                             string.Equals((im.InversionName ?? string.Empty).Trim(), normalizedHoverName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(im => Math.Abs(im.ProfileLocalDistance - xCoord))
                .FirstOrDefault();

            if (closestInversion != null)
            {
                SetLiveGpsPosition(closestInversion.Latitude, closestInversion.Longitude);
            }
        }

        private async void DeleteInversion_Click(object sender, RoutedEventArgs e)
        {
            if (_temProjectService == null)
            {
                MessageBox.Show("Database service not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_temProjectService.InversionModels == null || _temProjectService.InversionModels.Count == 0)
            {
                MessageBox.Show("There are no inversion runs to delete.", "Nothing to Delete",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The trimmed current selection is used only to pre-mark the matching entry in the
            // delete dialog.
            string? currentSelection = GetSelectedInversionName()?.Trim();

            var inversionSummaries = _temProjectService.InversionModels
                .Select(m => new
                {
                    Name = (m.InversionName ?? string.Empty).Trim(),
                    m.LineNumber
                })
                .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new TEMImager.Views.InversionSelectionItem(
                    g.Key,
                    g.Count(),
                    g.Select(x => x.LineNumber).Distinct().Count(),
                    currentSelection != null && string.Equals(g.Key, currentSelection, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (inversionSummaries.Count == 0)
            {
                MessageBox.Show("No valid inversion runs were found.", "Nothing to Delete",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Setting Owner centres the modal dialog on this window and keeps it in front of it.
            var deleteDialog = new TEMImager.Views.DeleteInversionsWindow(inversionSummaries)
            {
                Owner = this
            };

            bool? dialogResult = deleteDialog.ShowDialog();
            if (dialogResult != true)
            {
                return;
            }

            var namesToDelete = deleteDialog.SelectedInversionNames;
            if (namesToDelete.Count == 0)
            {
                return;
            }

            // The count and plural come from the number of selected names, so choosing 1 gives
            // "run" and choosing 3 gives "runs".
            var confirm = MessageBox.Show($"Delete {namesToDelete.Count} inversion run{(namesToDelete.Count == 1 ? string.Empty : "s")} and their models from all lines?",
                "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            bool hadErrors = false;
            var successfullyDeletedNames = new List<string>();

            // Names are deleted one at a time, in order. A reported failure or an exception marks
            // the batch as partial and moves on to the next name instead of stopping.
            foreach (var name in namesToDelete)
            {
                try
                {
                    bool deleted = await _temProjectService.DeleteInversionModelsByNameAsync(name);
                    if (!deleted)
                    {
                        hadErrors = true;
                        Console.WriteLine($"DeleteInversion_Click: deletion reported failure for '{name}'.");
                        continue;
                    }

                    successfullyDeletedNames.Add(name);
                }
                catch (Exception ex)
                {
                    hadErrors = true;
                    Console.WriteLine($"DeleteInversion_Click: error deleting inversion '{name}': {ex.Message}");
                }
            }

            // The UI is brought back in line with the data after every attempt, even one where
            // nothing was deleted, because earlier names may have been removed before a later one
            // failed.
            await HarmonizeUIAfterDataOperation("Delete Inversion", false);

            // Saved snapshots and the remembered last inversion are cleared only for names that
            // really were deleted, so runs that failed keep their settings.
            if (successfullyDeletedNames.Count > 0)
            {
                var settings = UserSettings.Instance;
                if (settings != null)
                {
                    settings.RemoveInversionSnapshots(successfullyDeletedNames);
                    var inverseSettings = settings.InverseSettings;
                    if (inverseSettings != null && !string.IsNullOrWhiteSpace(inverseSettings.LastInversionName))
                    {
                        // Names are trimmed and compared ignoring case, matching how the summaries
                        // were grouped.
                        bool lastWasDeleted = successfullyDeletedNames.Any(name => string.Equals(name.Trim(), inverseSettings.LastInversionName, StringComparison.OrdinalIgnoreCase));
                        if (lastWasDeleted)
                        {
                            inverseSettings.LastInversionName = string.Empty;
                        }
                    }
                    SaveUserSettings();
                }
            }

            // A partial outcome shows only the warning; the success message appears only when
            // every selected name was deleted.
            if (hadErrors)
            {
                MessageBox.Show("One or more inversions could not be deleted. Check the log for details.", "Partial Deletion",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show($"{namesToDelete.Count} inversion run{(namesToDelete.Count == 1 ? string.Empty : "s")} deleted successfully.", "Deletion Complete",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }


        private void InterpolateOn_Checked(object sender, RoutedEventArgs e)
         => RefreshCurrentModelPlot();

        private void InterpolateOff_Checked(object sender, RoutedEventArgs e)
          => RefreshCurrentModelPlot();

        private void ShowBoth1D_and_Interp_Checked(object sender, RoutedEventArgs e)
          => RefreshCurrentModelPlot();

        /// <summary>
        /// Reads the selected inversion and line, then re-plots with the render mode chosen by the
        /// radio buttons. Nothing happens if either is missing or if the line item's text is not an
        /// integer.
        /// </summary>
        private void RefreshCurrentModelPlot()
        {
            string? inversion = GetSelectedInversionName();
            if (string.IsNullOrEmpty(inversion) || LineDropdown.SelectedItem == null)
                return;

            if (!int.TryParse(LineDropdown.SelectedItem.ToString(), out int line))
                return;

            string renderMode;
            // InterpolateOn maps to "Interpolated" and InterpolateOff maps to "1D". When neither
            // is checked, which covers the "show both" button, the mode is "Both".
            if (InterpolateOn.IsChecked == true)
                renderMode = "Interpolated";
            else if (InterpolateOff.IsChecked == true)
                renderMode = "1D";
            else
                renderMode = "Both";

            // Force a re-plot with the new render mode
            PlotModelWithTEMService(inversion, line, renderMode);
        }


        /// <summary>
        /// Changing the vertical reference invalidates the current axis ranges. Auto Y scaling and
        /// X sync are turned back on, and the padding flag is cleared so padding is applied again
        /// on the next plot.
        /// </summary>
        private void PlotAsDepth_Checked(object sender, RoutedEventArgs e)
        {
            isautoModelYaxis = true;
            _xAxisPaddingApplied = false;
            TEMImager.Services.TEMDataPlotService.ModelXAxisSyncDisabled = false;
            RefreshCurrentModelPlot();
        }

        /// <summary>
        /// Same reset as the depth case, so the new elevation plot gets freshly computed axes
        /// instead of the depth ranges.
        /// </summary>
        private void PlotAsElevation_Checked(object sender, RoutedEventArgs e)
        {
            isautoModelYaxis = true;
            _xAxisPaddingApplied = false;
            TEMImager.Services.TEMDataPlotService.ModelXAxisSyncDisabled = false;
            RefreshCurrentModelPlot();
        }

        private async void SavePlot_Click(object sender, RoutedEventArgs e)
        {
            // Exports the model plot together with its colour bar through a save dialog; the last
            // argument is passed through to the exporter unchanged.
            await PngExporter.ExportPlotWithDialog(this, modelplot, colorbarplot, 1);
        }
        private void ModelPlotSetting_Click(object sender, RoutedEventArgs e)
        {
            // The current model plot control is handed to the static plot service before the
            // settings window is created.
            TEMImager.Services.TEMModelPlotService.SetModelPlotView(modelplot);


            var settingsWindow = new ModelPlotSettingsWindow();
            bool? result = settingsWindow.ShowDialog();

            if (result == true)
            {
                // In aux mode only the left Y range from the dialog is used, and it goes to the
                // aux overrides; the model bar settings are left untouched.
                if (_isAuxMode)
                {
                    ApplyAuxAxisSettings(settingsWindow.LeftYAxisMin, settingsWindow.LeftYAxisMax);
                    return;
                }

                var settings = UserSettings.Instance;

                // The cast truncates toward zero, so a width of 12.7 is stored as 12.
                settings.ModelBarSettings.ModelBarWidth = (int)settingsWindow.ModelBarWidth;

                settings.ModelBarSettings.ModelaxisSettings.XAxisMin = settingsWindow.XAxisMin;
                settings.ModelBarSettings.ModelaxisSettings.XAxisMax = settingsWindow.XAxisMax;
                settings.ModelBarSettings.ModelaxisSettings.YAxisMin = settingsWindow.LeftYAxisMin;
                settings.ModelBarSettings.ModelaxisSettings.YAxisMax = settingsWindow.LeftYAxisMax;

                settings.ModelBarSettings.DatafitaxisSettings.YAxisMin = settingsWindow.RightYAxisMin;
                settings.ModelBarSettings.DatafitaxisSettings.YAxisMax = settingsWindow.RightYAxisMax;

                settings.ModelBarSettings.UseVerticalSmoothing = settingsWindow.UseVerticalSmoothing;

                // Also persist a per-line axis override for the current line/mode
                try
                {
                    // Besides the global axis settings, the range is stored under a key of mode
                    // and line, such as "Depth:7". When the Depth button is missing or unchecked,
                    // the mode is Elevation.
                    if (TryGetCurrentLineNumber(out int currentLine))
                    {
                        var isDepth = (this.FindName("Depth") as System.Windows.Controls.RadioButton)?.IsChecked == true;
                        var mode = isDepth ? "Depth" : "Elevation";
                        var key = $"{mode}:{currentLine}";
                        var ao = new AxisSettings
                        {
                            XAxisMin = settingsWindow.XAxisMin,
                            XAxisMax = settingsWindow.XAxisMax,
                            YAxisMin = settingsWindow.LeftYAxisMin,
                            YAxisMax = settingsWindow.LeftYAxisMax
                        };
                        settings.ModelBarSettings.PerLineAxisOverrides[key] = ao;
                    }
                }
                catch { }

                // Disable auto YAxis calculation before updating plot
                this.isautoModelYaxis = false;

                // Also disable automatic X-axis sync so manual X Min/Max are respected
                TEMImager.Services.TEMDataPlotService.ModelXAxisSyncDisabled = true;

                // The call runs with the flag now false, so the plot uses the manual ranges
                // instead of computing its own.
                UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
            }
        }

        private void RemoveOnlineDemMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared first so the re-renders below leave the DEM out.
            _showOnlineDem = false;

            // Remove online DEM from inversion plot
            var plotView = this.FindName("modelplot") as PlotView;
            if (plotView != null)
            {
                RemoveOnlineDemSeries(plotView);
            }

            // Refresh both inversion and aux plots
            RenderAuxPlot(); // Always refresh aux plot when DEM is removed
            
            // The model plot is re-rendered and its menu refreshed only when it is the visible
            // plot; in aux mode only the aux plot is updated.
            if (!_isAuxMode)
            {
                UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
                RefreshModelPlotContextMenuState();
            }
        }
        /// <summary>
        /// Checks and stores a manual Y range for the aux plot. It needs a current line, finite
        /// bounds, and a maximum strictly above the minimum, so 5 to 5 is rejected.
        /// </summary>
        private void ApplyAuxAxisSettings(double yMin, double yMax)
        {
            if (!TryGetCurrentLineNumber(out int currentLine))
            {
                MessageBox.Show("Select a line before applying Aux axis settings.", "Aux Axis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!double.IsFinite(yMin) || !double.IsFinite(yMax))
            {
                MessageBox.Show("Enter valid numeric values for the Aux Y-axis.", "Aux Axis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (yMax <= yMin)
            {
                MessageBox.Show("Aux Y-axis maximum must be greater than minimum.", "Aux Axis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Store the setting for current line
            _auxYAxisOverrides[currentLine] = (yMin, yMax);
            
            // Also store as global override to persist across line changes
            _globalAuxYAxisOverride = (yMin, yMax);

            RenderAuxPlot();
        }
        
        private void ShowModelPlotInversionSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The name is trimmed so spacing around the dropdown text does not prevent a
                // match.
                string? normalizedInversion = GetSelectedInversionName()?.Trim();

                if (string.IsNullOrWhiteSpace(normalizedInversion))
                {
                    MessageBox.Show(this,
                        "Select an inversion to view its saved settings.",
                        "Inversion Settings",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var savedInversions = UserSettings.Instance?.SavedInversions;
                InvertedSettings? snapshot = null;

                if (savedInversions != null)
                {
                    // First tries a direct lookup using the dictionary's own key comparison.
                    savedInversions.TryGetValue(normalizedInversion, out snapshot);
                }

                if (snapshot == null && savedInversions != null)
                {
                    // If that fails, every key is scanned and compared trimmed and ignoring case.
                    // When nothing matches, FirstOrDefault returns a default pair whose Value is
                    // null, so snapshot stays null.
                    var match = savedInversions.FirstOrDefault(kvp =>
                        kvp.Key != null &&
                        kvp.Value != null &&
                        kvp.Key.Trim().Equals(normalizedInversion, StringComparison.OrdinalIgnoreCase));

                    snapshot = match.Value;

                    if (snapshot != null)
                    {
                        // The display name switches to the stored spelling of the matched
                        // snapshot.
                        normalizedInversion = snapshot.InversionName;
                    }
                }

                if (snapshot == null)
                {
                    MessageBox.Show(this,
                        $"No saved settings were found for \"{normalizedInversion}\".",
                        "Inversion Settings",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var sb = new StringBuilder();
                sb.AppendLine($"Inversion: {snapshot.InversionName}");
                sb.AppendLine($"Constraint mode: {snapshot.InversionConstraint ?? "Unknown"}");
                sb.AppendLine($"Inversion type: {snapshot.InversionType ?? "Unknown"}");
                sb.AppendLine($"Layers: {snapshot.Nlayers}");
                sb.AppendLine($"First layer boundary: {snapshot.FirstLayer}");
                sb.AppendLine($"Last depth: {snapshot.LastDepth}");
                sb.AppendLine($"Lateral smoothness: {FormatLateralSmoothness(snapshot.LateralSmoothness)}");
                sb.AppendLine($"Vertical smoothness: {FormatVerticalSmoothness(snapshot.VerticalSmoothness)}");
                // Optional text fields are listed only when they have a value, and the thread
                // count only when it is positive, so older snapshots without them still display
                // cleanly.
                if (!string.IsNullOrWhiteSpace(snapshot.HorizontalConstraintMode))
                {
                    sb.AppendLine($"Horizontal constraint mode: {snapshot.HorizontalConstraintMode}");
                }
                if (!string.IsNullOrWhiteSpace(snapshot.VerticalConstraintMode))
                {
                    sb.AppendLine($"Vertical constraint mode: {snapshot.VerticalConstraintMode}");
                }
                if (!string.IsNullOrWhiteSpace(snapshot.InversionMoment))
                {
                    sb.AppendLine($"Moment selection: {snapshot.InversionMoment}");
                }
                if (snapshot.InversionThreadCount > 0)
                {
                    sb.AppendLine($"CPU threads: {snapshot.InversionThreadCount}");
                }
                sb.AppendLine($"LC auto scale: {(snapshot.LcAutoScale ? "Yes" : "No")}");
                sb.AppendLine($"LC auto scale power: {snapshot.LcAutoScalePower}{(string.IsNullOrWhiteSpace(snapshot.LcAutoScalePowerMode) ? string.Empty : $" ({snapshot.LcAutoScalePowerMode})")}");
                sb.AppendLine($"LC elevation ref: {(snapshot.LcElevationRef ? "Yes" : "No")}");
                sb.AppendLine($"LC ref distance: {snapshot.LcRefDistance}{(string.IsNullOrWhiteSpace(snapshot.LcRefDistanceMode) ? string.Empty : $" ({snapshot.LcRefDistanceMode})")}");
                sb.AppendLine($"SCI max distance: {snapshot.SciMaxDistance}{(string.IsNullOrWhiteSpace(snapshot.SciMaxDistanceMode) ? string.Empty : $" ({snapshot.SciMaxDistanceMode})")}");
                sb.AppendLine($"Copy run folder: {(snapshot.CopyInversionFolderToProject ? "Yes" : "No")}");
                // The snapshot stores its time in UTC; it is shown in local time using the short
                // general date format.
                sb.AppendLine($"Saved (local time): {snapshot.SavedAtUtc.ToLocalTime():g}");

                MessageBox.Show(this, sb.ToString(), "Inversion Settings", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any error while building the summary is reported in a dialog instead of being
                // thrown from the click handler.
                MessageBox.Show(this, $"Unable to show inversion settings: {ex.Message}", "Inversion Settings", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the preset names for known lateral smoothness values: 1.3 is Normal and 1.1 is
        /// Tight. Any other value is shown with up to three decimals in the current culture, so 1.2
        /// becomes "1.2".
        /// </summary>
        private static string FormatLateralSmoothness(double value)
        {
            if (Approximately(value, 1.3)) return "Normal";
            if (Approximately(value, 1.1)) return "Tight";
            return value.ToString("0.###");
        }

        /// <summary>
        /// The vertical presets differ from the lateral ones: 2.0 is Normal and 1.5 is Tight. For
        /// example, 1.995 is within tolerance of 2.0 and shows as "Normal".
        /// </summary>
        private static string FormatVerticalSmoothness(double value)
        {
            if (Approximately(value, 2.0)) return "Normal";
            if (Approximately(value, 1.5)) return "Tight";
            return value.ToString("0.###");
        }

        /// <summary>
        /// Uses a fixed absolute tolerance with a strict less-than, so a difference of exactly 0.01
        /// does not count as a match.
        /// </summary>
        private static bool Approximately(double value, double target)
        {
            return Math.Abs(value - target) < 0.01;
        }

        private void ResetModelaxis_Click(object sender, RoutedEventArgs e)
        {
            // In aux mode the reset removes the current line's override and the global override,
            // but only when a line is selected. The aux plot is redrawn either way.
            if (_isAuxMode)
            {
                if (TryGetCurrentLineNumber(out int currentLine))
                {
                    _auxYAxisOverrides.Remove(currentLine);
                    _globalAuxYAxisOverride = null;
                }

                RenderAuxPlot();
                return;
            }

            // The flip state is cleared in the field and in the context menu's checkable item,
            // found by its name, so the menu tick matches the plot.
            _isModelXAxisFlipped = false;

            if (FindName("modelplot") is not PlotView modelPlotControl)
            {
                return;
            }

            if (modelPlotControl.ContextMenu is ContextMenu contextMenu)
            {
                var flipMenuItem = contextMenu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "ModelPlotFlipXAxisMenuItem");
                if (flipMenuItem != null)
                {
                    flipMenuItem.IsChecked = false;
                }
            }

            // These reset steps mirror the depth/elevation switch: auto Y, padding applied again,
            // and X sync turned back on.
            isautoModelYaxis = true;
            _xAxisPaddingApplied = false;

            // Re-enable sync so X updates follow Z/Elevation again
            TEMImager.Services.TEMDataPlotService.ModelXAxisSyncDisabled = false;

            // Also clear any per-line override for current line/mode
            try
            {
                // Removes the override stored by the settings dialog, using the same mode-and-line
                // key format, for example "Elevation:3".
                if (TryGetCurrentLineNumber(out int currentLine))
                {
                    var isDepth = (this.FindName("Depth") as System.Windows.Controls.RadioButton)?.IsChecked == true;
                    var mode = isDepth ? "Depth" : "Elevation";
                    var key = $"{mode}:{currentLine}";
                    UserSettings.Instance.ModelBarSettings.PerLineAxisOverrides.Remove(key);
                }
            }
            catch { }

            UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
            RefreshModelPlotContextMenuState();
        }


        /// <summary>
        /// Sets the elevation update flag and lets the Y axis auto-scale, since the new elevations
        /// can change the vertical range.
        /// </summary>
        private void FixOnlineElevation_Click(object sender, RoutedEventArgs e)
        {
            updateelevation = true;
            isautoModelYaxis = true;
            UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
        }

        /// <summary>
        /// Clears the elevation update flag, then re-plots with automatic Y scaling so the axis
        /// fits the restored elevations.
        /// </summary>
        private void RestoreElevation_Click(object sender, RoutedEventArgs e)
        {
            updateelevation = false;
            isautoModelYaxis = true;
            UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
        }
        private void VolatgeDataPlotSetting_Click(object sender, RoutedEventArgs e)
        {
            var settings = UserSettings.Instance;


            // The dialog is seeded with the stored voltage X/Y ranges and the apparent-resistivity
            // Y range, so cancelling leaves them as they were.
            double currentXMin = settings.Voltage_Plot_AxisSettings.XAxisMin;
            double currentXMax = settings.Voltage_Plot_AxisSettings.XAxisMax;
            double currentYMin = settings.Voltage_Plot_AxisSettings.YAxisMin;
            double currentYMax = settings.Voltage_Plot_AxisSettings.YAxisMax;
            double currentRhoaMin = settings.Rhoa_Plot_AxisSettings.YAxisMin;
            double currentRhoaMax = settings.Rhoa_Plot_AxisSettings.YAxisMax;

            var dialog = new TEMImager.Views.VoltageAxisSettings(
                 currentXMin, currentXMax, currentYMin, currentYMax, currentRhoaMin, currentRhoaMax);

            if (dialog.ShowDialog() == true)
            {

                settings.Voltage_Plot_AxisSettings.XAxisMin = dialog.MinX;
                settings.Voltage_Plot_AxisSettings.XAxisMax = dialog.MaxX;
                settings.Voltage_Plot_AxisSettings.YAxisMin = dialog.MinY;
                settings.Voltage_Plot_AxisSettings.YAxisMax = dialog.MaxY;
                settings.Rhoa_Plot_AxisSettings.YAxisMin = dialog.MinRhoa;
                settings.Rhoa_Plot_AxisSettings.YAxisMax = dialog.MaxRhoa;


                // Marks the axes as manual so later plots use these stored ranges.
                settings.IsmanualMode = true;

                // The plot being shown decides how it is redrawn: inversion data fit when
                // plotdatafwr is true, otherwise the raw voltage data for the selected points.
                if (plotdatafwr == true)
                {
                    // The main path needs the data plot control, the plot service and a current
                    // inversion model. Without all three, it falls back to the closest model's
                    // datasets.
                    if (FindName("DataPlot") is PlotView dataPlot && _temDataPlotService != null && _currentInversionModel != null)
                    {
                        // Respect the RHOA checkbox like in PlotAutoModeOption
                        var rhoaCheckBox = FindName("Rho_CheckBox") as CheckBox;
                        bool showRhoA = rhoaCheckBox?.IsChecked ?? false;

                        // Read LM/HM checkbox state (these checkboxes are still present in the UI)
                        var lmCheckBox = FindName("LM_CheckBox") as CheckBox;
                        var hmCheckBox = FindName("HM_CheckBox") as CheckBox;
                        // Missing LM or HM checkboxes default to showing that moment, while a
                        // missing apparent-resistivity checkbox defaults to hiding it.
                        bool showLM = lmCheckBox?.IsChecked ?? true;
                        bool showHM = hmCheckBox?.IsChecked ?? true;

                        _temDataPlotService.PlotInversionData(dataPlot, _currentInversionModel, showRhoA, showLM, showHM);
                    }
                    else if (closestModel?.DataSets != null && closestModel.DataSets.Any() && FindName("DataPlot") is PlotView fallbackPlot)
                    {
                        var rhoaCheckBox = FindName("Rho_CheckBox") as CheckBox;

                        bool showRhoA = rhoaCheckBox?.IsChecked ?? false;
                        // The fallback plotter takes only the apparent-resistivity option, so the
                        // LM and HM checkboxes have no effect on this path.
                        PlottingHelper.PlotInversionData(fallbackPlot, closestModel.DataSets, showRhoA);
                    }
                }
                else
                {
                    // Redraws the voltage plot for the current selection with the new ranges.
                    PlotVoltage_data(selectedDataPoints);
                }
            }
        }



    }
}
