using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using Mapsui.Projections;
using System;
using static System.Collections.Specialized.BitVector32;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using TEMImager.Collections;
using TEMImager.Helpers;
using TEMImager.Models;
using TEMImager.Services;
using TEMImager.Windows;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Nts.Extensions;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Wpf;
using Mapsui.Utilities;
using NetTopologySuite.Geometries;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Legends;
using OxyPlot.Series;
using TEMImager.Views;
using static TEMImager.Services.InversionOutput;
using Path = System.IO.Path;
using TEMImager.Maps;
using TEMImager.Helper;


namespace TEMImager
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Handle line deletion from both project service and database
        /// </summary>
        private async void DeleteLine_Click(object sender, RoutedEventArgs e)
        {
            if (LineDropdown?.SelectedItem == null)
            {
                return;
            }

            if (!int.TryParse(LineDropdown.SelectedItem.ToString(), out int selectedLineNumber))
                return;

            // Ensure project service is available
            if (_temProjectService == null || _temProjectService.SurveyLines == null || _temProjectService.SurveyLines.Count == 0)
            {
                MessageBox.Show("No lines available to delete.", "Delete Line", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Determine whether linked station data exist and whether they are all manually created
            var stationsForLine = _temProjectService.StationStackData
                .Where(s => s.LineNumber == selectedLineNumber)
                .ToList();

            // If no in-memory station stack data exists, consult the database for persisted stations
            if (!stationsForLine.Any() && _temDatabaseService != null)
            {
                // In-memory stations take precedence; the database is asked only when memory holds
                // none for this line, so the manual check also works for lines that were never
                // loaded.
                stationsForLine = await _temDatabaseService.GetStationStackDataAsync(selectedLineNumber);
            }

            // A line counts as manual only when it has stations and every one of them carries
            // "_Manual_" in its id; an empty station list never qualifies, so nothing beyond the
            // line entry is deleted for it.
            var manualOnes = stationsForLine.Where(s => s.StationId.Contains("_Manual_", StringComparison.OrdinalIgnoreCase)).ToList();
            bool isManualLine = manualOnes.Count > 0 && manualOnes.Count == stationsForLine.Count;

            // The wording depends on isManualLine so that the prompt matches exactly what gets
            // deleted below.
            string confirmation = isManualLine
                ? $"Are you sure you want to remove survey line {selectedLineNumber}? This removes the line and any manually created stations and raw records linked to it. This action is not reversible."
                : $"Are you sure you want to remove survey line {selectedLineNumber}? This removes the line from the survey list (raw & station data kept). This action is not reversible.";

            var confirm = MessageBox.Show(
                confirmation,
                "Confirm Delete Line",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            // The dialog defaults to No, so anything other than an explicit Yes leaves the data as
            // it is.
            if (confirm != MessageBoxResult.Yes)
                return;

            // Remove from in-memory project service and adjust selected index if possible
            var lineToRemove = _temProjectService.SurveyLines.FirstOrDefault(l => l.LineNumber == selectedLineNumber);
            if (lineToRemove == null)
            {
                MessageBox.Show("Selected line not found.", "Delete Line", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Determine the next line number (prefer next line, fallback to previous)
            int nextLineNumber = -1;
            // The neighbour is chosen from a sorted copy taken before removal, so the index still
            // finds the deleted line. For lines 1, 3, 5, deleting 3 selects 5, deleting 5 selects
            // 3, and deleting the only line leaves -1.
            var lineNumbers = _temProjectService.SurveyLines.Select(l => l.LineNumber).OrderBy(n => n).ToList();
            var idx = lineNumbers.IndexOf(selectedLineNumber);
            if (idx >= 0)
            {
                if (idx + 1 < lineNumbers.Count)
                    nextLineNumber = lineNumbers[idx + 1];
                else if (idx - 1 >= 0)
                    nextLineNumber = lineNumbers[idx - 1];
            }

            // The line leaves memory before the database calls run, so if a database call throws,
            // memory and the database no longer match until the next load.
            _temProjectService.SurveyLines.Remove(lineToRemove);

            // Remove associated station/raw in-memory data ONLY if manual
            if (isManualLine)
            {
                _temProjectService.RemoveRawStackData(selectedLineNumber);
                _temProjectService.RemoveStationStackData(selectedLineNumber);
            }

            // Remove from database if service available
            if (_temDatabaseService != null)
            {
                // The raw and station stacks are removed before the survey line itself, and only
                // for manual lines; for other lines those records stay and only the line row is
                // deleted.
                if (isManualLine)
                {
                    // Remove raw & station stacks only for manual lines
                    await _temDatabaseService.DeleteRawStackDataAsync(selectedLineNumber);
                    await _temDatabaseService.DeleteStationStackDataAsync(selectedLineNumber);
                }
                await _temDatabaseService.DeleteSurveyLineAsync(selectedLineNumber);
            }

            // Refresh UI
            UpdateLineDropdown();
            UpdateInversionDropdown();

            // If we determined a replacement, select & show it; otherwise clear selection.
            if (nextLineNumber != -1)
            {
                if (LineDropdown != null)
                    LineDropdown.SelectedItem = nextLineNumber.ToString();
                // Trigger existing selection logic (will refresh inversion dropdown and draw station outline)
                try
                {
                    // Setting SelectedItem in code may not raise the handler when the value
                    // matches, so the handler is invoked directly with empty added and removed
                    // lists to redraw the selected line.
                    var args = new SelectionChangedEventArgs(Selector.SelectionChangedEvent, new List<object>(), new List<object>());
                    LineDropdown_SelectionChanged(LineDropdown, args);
                }
                catch
                {
                    // Ignore, UI will be refreshed shortly anyway
                }
            }
            else
            {
                // With no neighbour left, clearing the index puts the dropdown in a no-selection
                // state instead of pointing at a line that no longer exists.
                if (LineDropdown != null)
                    LineDropdown.SelectedIndex = -1;
            }

            // This runs for both the manual and the non-manual case, after the database work and
            // the UI refresh.
            savedata(false);

            MessageBox.Show(isManualLine
                ? $"Survey line {selectedLineNumber} and its manually created stations and raw records were removed."
                : $"Survey line {selectedLineNumber} removed from list (raw/station data retained).",
                "Delete Line",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Handle data inversion with proper service usage and corrected building synchronization
        /// </summary>
        private async void Invert_Data_Click(object sender, RoutedEventArgs e)
        {
            // Ensure project service is available
            if (_temProjectService == null)
            {
                MessageBox.Show("No TEM project service available. Please load a project first.",
                               "Service Not Available", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_temProjectService.SurveyLines.Any())
            {
                MessageBox.Show("No survey lines found in the project. Please import data first.",
                               "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // ===== PROMPT TO SAVE UNSAVED CHANGES BEFORE INVERSION =====
                try
                {
                    // Edits can be tracked either by the service or by the window flag, so either
                    // one triggers the prompt. Answering No skips saving and still goes on to the
                    // inversion.
                    bool unsaved = (_temProjectService?.HasUnsavedChanges ?? false) || UnsavedDataFlag;
                    if (unsaved)
                    {
                        var saveResult = MessageBox.Show(this, "You have unsaved edits. Do you want to save before launching the inversion?",
                                                        "Save changes", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (saveResult == MessageBoxResult.Yes)
                        {
                            var saved = await _temProjectService.SaveModifiedAsync();
                            if (!saved)
                            {
                                MessageBox.Show(this, "Saving changes failed. Inversion will not start.",
                                                "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                // A failed save stops the inversion, so it never runs against data
                                // that is only partly saved.
                                return;
                            }

                            // The window flag is cleared only after a save that succeeded.
                            UnsavedDataFlag = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Error while saving changes: " + ex.Message,
                                    "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Show setup form with proper service
                var setupForm = new TEMImager.Views.InversionSetupForm(_temProjectService)
                {
                    Owner = this
                };
                if (setupForm.ShowDialog() == true)
                {
                    // Get the setup parameters (only line numbers now)
                    var selectedLineNumbers = setupForm.SelectedLineNumbers;

                    // Both the dropdown and the whole window stay disabled across the await, so
                    // the user cannot switch lines or start a second inversion while this one
                    // runs.
                    LineDropdown.IsEnabled = false;
                    this.IsEnabled = false; // Disable main window for inversion

                    try
                    {
                        // Use the proper project service method
                        var inversionResult = await TEMImager.Views.Inversion.InvertData(
                            selectedLineNumbers,
                            _temProjectService, setupForm.CopyRunFolderSelected, this);

                        // A null result covers both failure and cancellation; the two are not told
                        // apart here.
                        if (inversionResult != null)
                        {
                            // Process the inversion results
                          await ProcessInversionResults(inversionResult, selectedLineNumbers, setupForm.CopyRunFolderSelected);
                            Console.WriteLine("Inversion workflow completed - model should be displayed");
                        }
                        else
                        {
                            MessageBox.Show("Inversion failed or was cancelled.", "Inversion Failed",
                                          MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    catch (TEMImager.Views.InversionInputValidationException vex)
                    {
                        // Inversion input was rejected due to bad data on one or more selected lines
                        MessageBox.Show(this, vex.Message,
                                        "Inversion Input Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Stay on the current page / map, allow user to edit and retry
                    }
                    catch (Exception invEx)
                    {
                        MessageBox.Show("Error during inversion: " + invEx.Message, "Inversion Error",
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        // Re-enable UI only after inversion is complete
                        if (LineDropdown != null)
                            LineDropdown.IsEnabled = true;
                        // This sits in finally, so the window is enabled again after success, a
                        // validation rejection or any other exception.
                        this.IsEnabled = true;
                        Console.WriteLine("Inversion interface re-enabled");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error setting up inversion: {ex.Message}", "Setup Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        
        /// <summary>
        /// This shows the result window and applies the last saved size, position, state and tab
        /// before running the UI refresh. An empty model list returns early, so no window is shown.
        /// </summary>
        private async Task ProcessInversionResults(Lupus_Output inversionResult, List<int> lineNumbers, bool copyRunFolderSelected)
        {
            try
            {
                if (inversionResult.InversionModels == null || !inversionResult.InversionModels.Any())
                {
                    MessageBox.Show("Inversion completed but no models were generated.",
                                  "No Results", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Generate inversion name
                string inversionName = $"INV_{string.Join(";", lineNumbers)}_{DateTime.Now:yyyyMMdd_HHmmss}";

                // The result window comes from the service, not from here; when none is found, an
                // error is shown and the UI refresh below is skipped.
                var inversionWin = Services.InversionOutputWindow.TryGetLatest();
                if (inversionWin != null)
                {
                    inversionWin.SetProject(_temProjectService, inversionName, copyRunFolderSelected);
                    if (_lastInversionWindowBounds.HasValue)
                    {
                        var b = _lastInversionWindowBounds.Value;
                        // Only apply sane values (reuses same minimums as main window restore)
                        var w = Math.Max(400, b.Width);
                        var h = Math.Max(300, b.Height);
                        // The clamping uses the virtual screen covering all monitors, so a window
                        // saved on a second monitor can stay there.
                        var vs = System.Windows.Forms.SystemInformation.VirtualScreen;
                        var vsLeft = vs.Left;
                        var vsTop = vs.Top;
                        var vsRight = vs.Right;
                        var vsBottom = vs.Bottom;

                        var left = b.Left;
                        var top = b.Top;

                        // Prevent restoring beyond left edge (keep at least 50px visible)
                        const double minVisible = 50.0;
                        // compute prospective right edge
                        var right = left + w;
                        // if the restored window would be off the left, clamp to slightly inside the virtual left
                        if (right < vsLeft + minVisible)
                        {
                            left = vsLeft + 10; // small inset
                        }
                        else if (left > vsRight - minVisible)
                        {
                            // ensure it doesn't start off to the right
                            left = Math.Max(vsRight - minVisible, vsLeft + 10);
                        }

                        // Clamp using virtual screen so inversion window can extend to other monitors
                        if (left > vsRight - 50) left = Math.Max(vsRight - 50, vsLeft);
                        if (top > vsBottom - 50) top = Math.Max(vsBottom - 50, vsTop);

                        // ensure right edge within virtual screen as well
                        right = left + w;
                        // After the left edge is set, a window wider than the space that remains
                        // is shifted left, but never past vsLeft. On a 1920-wide screen with w=800
                        // and left=1500, left becomes 1120.
                        if (right > vsRight)
                        {
                            left = Math.Max(vsRight - w, vsLeft);
                        }

                        inversionWin.Left = left;
                        inversionWin.Top = top;
                        inversionWin.Width = w;
                        inversionWin.Height = h;
                        inversionWin.WindowState = _lastInversionWindowState;
                        // The saved tab index is applied only when it is within the current tab
                        // count, because the number of tabs can differ between runs.
                        if (_lastInversionTabIndex.HasValue && _lastInversionTabIndex.Value >= 0 && _lastInversionTabIndex.Value < inversionWin.InversionTabs.Items.Count)
                        {
                            inversionWin.InversionTabs.SelectedIndex = _lastInversionTabIndex.Value;
                        }
                    }
                    inversionWin.Show();
                    inversionWin.BringIntoView();

                    // UI Refresh
                    await RefreshUIAfterInversion(inversionName, lineNumbers);
                }
                else
                {
                    MessageBox.Show("Failed to create inversion window.",
                                  "Window Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error processing inversion results: {ex.Message}",
                              "Processing Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Refresh UI elements after inversion completion
        /// </summary>
        private async Task RefreshUIAfterInversion(string inversionName, List<int> lineNumbers)
        {
            try
            {
                // The short delay lets the newly shown result window render before the dropdowns
                // and map are rebuilt.
                await Task.Delay(100); // Small delay for UI update

                // Update inversion dropdown
                UpdateInversionDropdown();

                // Update legend - re-draw so control's icons render using current selection
                UpdateMapLegendSizes();

                if (_temProjectService.ActiveInversion != null)
                {
                    try
                    {
                        Map_window.RefreshGraphics();
                    }
                    catch { }

                    // Prepare and show plot for the ACTIVE processed line using the actual inverted dataset
                    try
                    {
                        // Line numbers are treated as 1-based model positions; any number outside
                        // the model list falls back to the first model.
                        int modelIndex = _temProjectService.ActiveLineNumber - 1;
                        if (modelIndex < 0 || modelIndex >= _temProjectService.ActiveInversion.InversionModels.Count)
                        {
                            modelIndex = 0; // fallback
                        }
                        var invDataset = _temProjectService.ActiveInversion.InversionModels[modelIndex];

                        // Determine moment count and time basis for label
                        int momentCount = invDataset.DataInput1?.Length ?? 0;
                        // A Basis of 2 labels times in microseconds; every other value, and a
                        // missing line, gives milliseconds.
                        string timeBasis = _temProjectService.ActiveLineData?.Basis == 2 ? "uS" : "ms";

                        // Rebuild from inverted dataset (not from survey data)
                        GraphHelper.BuildFromInvertedDataset(invDataset, _temProjectService.ActiveLineNumber, momentCount, timeBasis);

                        // Show the plot window initialized with the ACTIVE line number
                        var plotWin = PlotWindow.Instance;
                        plotWin.TemPlotViewModel?.SetActiveLine(_temProjectService.ActiveLineNumber);

                        if (!plotWin.IsVisible)
                        {
                            if (PlotWindowLeftTop != null)
                            {
                                plotWin.Left = PlotWindowLeftTop.Value.Left;
                                plotWin.Top = PlotWindowLeftTop.Value.Top;
                            }
                            plotWin.Show();
                        }
                        plotWin.Activate();
                        // Switching Topmost on and then off brings the plot window to the front
                        // without leaving it pinned above other windows.
                        plotWin.Topmost = true;
                        plotWin.Topmost = false;
                        plotWin.Focus();
                        Keyboard.Focus(plotWin);
                    }
                    catch (Exception exPlot)
                    {
                        Debug.WriteLine($"Failed to show inverted dataset plot: {exPlot.Message}");
                    }
                }
                console.WriteLine($"UI refreshed after successful inversion: {inversionName}");
            }
            catch (Exception ex)
            {
                console.WriteLine($"Error refreshing UI after inversion: {ex.Message}");
            }
        }


        /// <summary>
        /// Harmonize UI elements after any data operation (load, save, modify, etc.)
        /// </summary>
        private async Task HarmonizeUIAfterDataOperation(string operationType, bool isFirstTimeSetup = false)
        {
            try
            {
                // Always refresh line dropdown
                UpdateLineDropdown();
                UpdateInversionDropdown();

                // For first-time setup, ensure proper initial state
                if (isFirstTimeSetup)
                {
                    // Reset UI state for fresh project load
                    if (LineDropdown != null)
                    {
                        // On a first load, the selection is cleared and the zoom flag reset, so
                        // the map fits the new project extents instead of keeping the old view.
                        LineDropdown.SelectedIndex = -1;
                    }
                    zoomlevelset = false;
                    UpdateMapLegendSizes();


                    // Clear any residual plots if needed

                    if (_temProjectService?.SurveyLines?.Any() == true)
                    {
                        // Clear previous station stack, summary, and input data
                        _temProjectService.ActiveStationStack = null;
                        // ActiveLineData is dereferenced without a null check, so this branch
                        // expects it to exist whenever survey lines exist.
                        _temProjectService.ActiveLineData.LineSummaryData = null;
                        _temProjectService.ActiveLineData.MomentData1 = null;

                        MapHelper.RefreshMapState(Map_window, ref zoomlevelset, _temProjectService);

                        // Default legend sizes for other elements
                        UpdateMapLegendSizes();
                    }
                }
                else
                {
                    // For normal operations, preserve user's current view state
                    // Update legend display properties based on current active line
                    MapHelper.RefreshMapState(Map_window, ref zoomlevelset, _temProjectService);

                    // Update legend sizes for any markers (preserves user's legend settings)
                    UpdateMapLegendSizes();
                }

                // Ensure UI controls are in correct state
                EnsureUIControlsState();

                console.WriteLine($"0. UI harmonized after {operationType} operation");
            }
            catch (Exception ex)
            {
                console.WriteLine($"Error harmonizing UI after {operationType}: {ex.Message}");
            }
        }


        /// <summary>
        /// Create TEM inverted datasets from the inversion model data
        /// </summary>
        private List<TEMImager.Services.InvertedDataset> CreateInvertedDatasets(IEnumerable<Lupus_Output.DataSet> dataSets)
        {
            var invertedDatasets = new List<TEMImager.Services.InvertedDataset>();

            if (dataSets == null) return invertedDatasets;

            foreach (var dataSet in dataSets)
            {
                try
                {
                    // Each missing array becomes an empty one and a missing moment type becomes
                    // "HM", so later code never sees null here. A dataset that throws is logged
                    // and skipped, so the output can hold fewer entries than the input.
                    var invertedDataset = new TEMImager.Services.InvertedDataset
                    {
                        InputData = dataSet.dBdt_Inp?.ToArray() ?? Array.Empty<double>(),
                        ForwardData = dataSet.dBdt_Fwr?.ToArray() ?? Array.Empty<double>(),
                        InputSTD = dataSet.Std_Inp?.ToArray() ?? Array.Empty<double>(),
                        Time_Open = dataSet.Time_Open?.ToArray() ?? Array.Empty<double>(),
                        Time_Close = dataSet.Time_Close?.ToArray() ?? Array.Empty<double>(),
                        MomentType = dataSet.MomentType ?? "HM"
                    };

                    // Centre times are built from the open and close time arrays, so they are
                    // computed after those arrays are assigned.
                    invertedDataset.CalculateCentreTimes();
                    invertedDatasets.Add(invertedDataset);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error creating inverted dataset: {ex.Message}");
                }
            }

            return invertedDatasets;
        }


        /// <summary>
        /// The provider-change event can arrive on another thread, so the map update is marshalled
        /// to the dispatcher. Markers are not replotted here, and the selection is not persisted.
        /// </summary>
        private void OnGlobalMapProviderChanged(string name, string url)
        {
            try
            {
                // Marshal UI work onto UI thread
                Dispatcher.Invoke(new Action(() =>
                {
                    // Apply provider to the map visuals
                    TrySetMapsuiProvider(name, url, suppressMarkerPlot: true);
                }));
            }
            catch
            {
                // swallow any UI-sync exceptions
            }
        }

        private void UpdateDem_Click(object sender, RoutedEventArgs e)
        {
            if (_temProjectService == null || !_temProjectService.IsDataLoaded)
            {
                MessageBox.Show(this, "Load a project before updating DEM", "No Project", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new TEMImager.Views.DemUpdateDialog(this, _demService, _temProjectService);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Prompt for a custom map provider (name + URL) and save to user settings.
        /// </summary>
        private void AddNewMapLayer_Click(object sender, RoutedEventArgs e)
        {
            // ⚠️ Show disclaimer before adding a provider
            var warn = MessageBox.Show(
                "You are about to add a third-party map provider.\n\n" +
                "Please ensure you have the right to use this service and that you comply with its licensing requirements.\n\n" +
                "Do you wish to continue?",
                "Disclaimer – Third-Party Map Providers",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (warn != MessageBoxResult.Yes)
                return; // user cancelled

            var dlg = new TEMImager.Views.AddMapLayerDialog { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                var name = dlg.ProviderName;
                var url = dlg.ProviderUrl;
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(url))
                {
                    // Check for duplicate name
                    if (mapProviderManager.MapProviders.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        MessageBox.Show($"A map provider named '{name}' already exists.", "Duplicate Map Provider", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Check for duplicate URL
                    if (mapProviderManager.MapProviders.Any(p => string.Equals(p.Url, url, StringComparison.OrdinalIgnoreCase)))
                    {
                        MessageBox.Show($"This map provider URL is already configured.", "Duplicate Map Provider", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    mapProviderManager.AddMapProvider(name, url);
                    MessageBox.Show($"Map layer '{name}' added successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Invalid name or URL.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ManageMapProviders_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new TEMImager.Views.ManageMapProvidersDialog(mapProviderManager)
            {
                Owner = this
            };
            dialog.ShowDialog();

            // ✅ If user renamed or deleted, refresh UI and rehydrate provider
            if (dialog.ProvidersModified)
            {
                // After a rename or delete, the stored selection may point at a provider that no
                // longer exists; it is resolved again and reapplied.
                EnsureSelectedMapProviderIsValid();
            }
        }

        // Mapsui: Handler for "Select map layer" submenu clicks (provider-based)
        private void SelectMapProvider_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;

            // Preferred: DataContext carrying a MapProviderEntry (from DataTemplate in MenuItem)
            if (mi.DataContext is MapProviders.MapProviderEntry providerFromContext)
            {
                ApplyMapProviderSelection(providerFromContext);
                return;
            }

            // Secondary: Tag carrying provider URL (XAML sets Tag="{Binding Url}")
            if (mi.Tag is string url)
            {
                // Try to resolve full entry for name/persisted state
                var header = mi.Header?.ToString();
                var entry = mapProviderManager.MapProviders.FirstOrDefault(p =>
                    string.Equals(p.Url, url, StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    ApplyMapProviderSelection(entry);
                    return;
                }

                var fallback = MapProviders.GetDefaultProvider(mapProviderManager);
                ApplyMapProviderSelection(fallback);
            }
        }

        /// <summary>
        /// The stored selection is looked up by id first, then by URL, then by name, so it survives
        /// a rename or URL edit as long as one key still matches. The default provider is used only
        /// when all three fail.
        /// </summary>
        private MapProviders.MapProviderEntry ResolveSelectedMapProvider()
        {
            var settings = UserSettings.Instance;

            MapProviders.MapProviderEntry selected = null;

            if (settings.SelectedMapProviderId.HasValue)
            {
                selected = mapProviderManager.MapProviders.FirstOrDefault(p => p.Id == settings.SelectedMapProviderId.Value);
            }

            if (selected == null && !string.IsNullOrWhiteSpace(settings.SelectedMapProviderUrl))
            {
                selected = mapProviderManager.MapProviders.FirstOrDefault(p =>
                    string.Equals(p.Url, settings.SelectedMapProviderUrl, StringComparison.OrdinalIgnoreCase));
            }

            if (selected == null && !string.IsNullOrWhiteSpace(settings.SelectedMapProviderName))
            {
                selected = mapProviderManager.MapProviders.FirstOrDefault(p =>
                    string.Equals(p.Name, settings.SelectedMapProviderName, StringComparison.OrdinalIgnoreCase));
            }

            if (selected == null)
            {
                selected = MapProviders.GetDefaultProvider(mapProviderManager);
            }

            return selected;
        }

        private void ApplyMapProviderSelection(MapProviders.MapProviderEntry provider)
        {
            if (provider == null) return;

            // paranoia: normalize Id
            if (provider.Id == Guid.Empty)
                provider.Id = Guid.NewGuid();

            if (Map_window.Map == null)
            {
                Map_window.Map = new Mapsui.Map();
            }

            // Route through unified provider application
            TrySetMapsuiProvider(provider.Name, provider.Url, suppressMarkerPlot: false);

            // Persist selection (explicit user intent: always set, even if generic default)
            var settings = UserSettings.Instance;

            // All three keys are stored so the fallback lookup in ResolveSelectedMapProvider still
            // has data if one of them changes later.
            settings.SelectedMapProviderId = provider.Id;
            settings.SelectedMapProviderName = provider.Name;
            settings.SelectedMapProviderUrl = provider.Url;

            // Set sounding colour based on whether default provider (e.g., OSM) is selected
            // Use the application-wide IsDefaultProvider helper so user-chosen 'Typical Map'
            // (which has URL == default) still reads as default and gets black soundings.
            if (!MapProviders.MapProviderManager.IsDefaultProvider(provider))
                settings.MapSettings.ColorOfSoundings = OxyColors.Yellow;
            else
                settings.MapSettings.ColorOfSoundings = OxyColors.Black;

            SaveUserSettings();

            // Refresh overlays without forcing zoom/extents
            if (_temProjectService != null && _temProjectService.IsDataLoaded)
            {
                // Markers are replotted only when a project is loaded; zoomlevelset is passed by
                // ref, so the helper decides whether to change the view.
                MapHelper.PlotAllMarkers(Map_window, ref zoomlevelset, _temProjectService);
                UpdateMapLegendSizes();
            }
        }

        private void EnsureSelectedMapProviderIsValid()
        {
            var selectedProvider = ResolveSelectedMapProvider();
            ApplyMapProviderSelection(selectedProvider);
        }


        /// <summary>
        /// Handle auto-centre enable for Mapsui map
        /// </summary>
        private void EnableAutoCentre_Click(object sender, RoutedEventArgs e)
        {
            isAutoCentreEnabled = true;
            if (userSettings != null)
            {
                userSettings.IsAutoCentreEnabled = isAutoCentreEnabled;
            }
            UpdateAutoCentreMenuItems();
        }


        /// <summary>
        /// Handle auto-centre disable for Mapsui map
        /// </summary>
        private void DisableAutoCentre_Click(object sender, RoutedEventArgs e)
        {
            isAutoCentreEnabled = false;
            if (userSettings != null)
            {
                userSettings.IsAutoCentreEnabled = isAutoCentreEnabled;
            }
            UpdateAutoCentreMenuItems();
        }

        // Map_window_Info: handles Mapsui map info (marker/drag/tap) events
        private void Map_window_Info(object sender, Mapsui.MapInfoEventArgs e)
        {
            // Map taps are handled only while a new line is being drawn; at all other times they
            // are ignored.
            if (!routeHelper.IsCreatingNewLine)
                return;

            var worldPos = e.MapInfo?.WorldPosition;
            if (worldPos == null)
                return;

            // Convert to lon/lat using Mapsui projections
            // (x=longitude, y=latitude)
            double x = worldPos.X;
            double y = worldPos.Y;
            (double lon, double lat) = Mapsui.Projections.SphericalMercator.ToLonLat(x, y);

            routeHelper.AddPoint(new Helper.LatLng(lat, lon));
            UpdateRouteDraftLayer();
        }

        // (optional) double-click anywhere to finish route on Mapsui
        private void Map_window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click finishes the route, builds the line and then clears the draft.
            // ClickCount of 2 or more also covers triple-clicks.
            if (routeHelper.IsCreatingNewLine && e.ClickCount >= 2)
            {
                routeHelper.FinishNewLine();
                CreateNewLine();
                ClearRouteDraftPoints();
                try { Map_window.Cursor = System.Windows.Input.Cursors.Arrow; } catch { }
            }
        }

        // Map_window_KeyDown: press Escape to cancel the line being created
        private void Map_window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape && routeHelper.IsCreatingNewLine)
            {
                routeHelper.CancelNewLine();
                ClearRouteDraftPoints();
                try { Map_window.Cursor = System.Windows.Input.Cursors.Arrow; } catch { }
                MessageBox.Show("Line creation cancelled.", "Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
