using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TEMImager.Services;
using TEMImager.Tools;
using TEMImager.Views;
using TEMImager.Windows;
using TEMImager.ImportData;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.SkiaSharp.Wpf;
using Path = System.IO.Path;



namespace TEMImager
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Sync map legend colors and symbol sizes with MapSettings so the legend reflects changes from Map settings.
        /// </summary>
        private void UpdateMapLegendSizes()
        {
            // Any failure, such as missing elements or settings, is swallowed, so legend syncing
            // never interrupts the caller.
            try
            {
                var settings = UserSettings.Instance;
                // All three marker sizes are clamped to 1..20 before scaling, so out-of-range
                // settings can't produce a zero-size or huge legend symbol.
                double clampMin = 1, clampMax = 20;
                double soundingSize = Math.Max(clampMin, Math.Min(clampMax, settings.MapSettings.SizeOfSoundingsMarkers));
                double currentLineSize = Math.Max(clampMin, Math.Min(clampMax, settings.MapSettings.SizeOfCurrentLineMarkers));
                double liveGpsSize = Math.Max(clampMin, Math.Min(clampMax, settings.MapSettings.SizeOfLiveGPSMarker));

                double maxSymbolPx = 0;
                double BasePx = 20.0;
                // Maps a size setting to pixels so that 7 gives BasePx. For example, 7 gives 20
                // px, 14 gives 40 px and the clamp limits 1 and 20 give about 2.9 px and 57.1 px.
                // Callers truncate to int first, so 7.9 is treated as 7.
                double scaleToPx(int v) => (v / 7.0) * BasePx;

                // Quick legend: All Soundings
                if (FindName("AllSoundingsLegendDot") is Ellipse dot)
                {
                    double px = scaleToPx((int)soundingSize);
                    dot.Width = dot.Height = px;
                    maxSymbolPx = Math.Max(maxSymbolPx, px);
                    var c = settings.MapSettings.ColorOfSoundings;
                    // Builds a WPF brush from the settings color's ARGB parts, so alpha carries
                    // over. Stroke reuses the same brush, so the outline matches the fill.
                    dot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
                    dot.Stroke = dot.Fill;
                }
                // Quick legend: Current Line (match map vertex / line)
                if (FindName("CurrentLineLegendRect") is Rectangle rect)
                {
                    // Map uses LineThickness  0.3; legend rect height ~ line width in screen px
                    double lineThicknessPx = Math.Max(2, (scaleToPx((int)currentLineSize)) * 0.3);
                    rect.Height = lineThicknessPx;
                    // The rect's current Width, not its height, feeds the column width, because
                    // the line symbol is wide rather than tall.
                    maxSymbolPx = Math.Max(maxSymbolPx, rect.Width);
                    var cl = settings.MapSettings.ColorOfCurrentLine;
                    rect.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(cl.A, cl.R, cl.G, cl.B));
                }
                // Quick legend: Live GPS – line color (filled dot), like other legend items
                if (FindName("LiveGpsLegendDot") is Ellipse liveDot)
                {
                    double px = scaleToPx((int)liveGpsSize);
                    liveDot.Width = liveDot.Height = px;
                    maxSymbolPx = Math.Max(maxSymbolPx, px);
                    var cg = settings.MapSettings.ColorOfLiveGPS;
                    liveDot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(cg.A, cg.R, cg.G, cg.B));
                    liveDot.Stroke = liveDot.Fill;
                }
                // Expand symbol column so large dots/lines aren't overlapped by row text
                if (FindName("MapLegendSymbolColumn") is System.Windows.Controls.ColumnDefinition symbolCol)
                {
                    // At least 18 px, plus 4 px of spacing beside the widest symbol. For example,
                    // a 40 px dot gives a 44 px column.
                    double symbolColWidth = Math.Max(18, maxSymbolPx + 4);
                    symbolCol.Width = new System.Windows.GridLength(symbolColWidth);
                }
            }
            catch
            {
                // Legend elements may not exist in all layouts
            }
        }

        /// <summary>
        /// Map option handler: open Settings window and select the Map tab (e.g. for Base map provider).
        /// </summary>
        private void MapOption_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem)
            {
                // Index 1 opens the dialog on the Map tab. Only a MenuItem sender opens the
                // dialog; other senders do nothing.
                var dialog = new SettingsWindow { InitialTabIndex = 1 };
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Reset UI selection state (plots, annotations, line selections, etc.) for a fresh project.
        /// Does NOT delete any imported raw data or cleared lines in the database.
        /// </summary>
        private void ResetUiForFreshProject()
        {
            // Only in-memory UI state is reset here; database contents are untouched. Each risky
            // step has its own try so that one failing element doesn't stop the rest of the reset.
            try
            {
                // Reset x-axis padding flag so poll handler and other logic work correctly for new project
                _xAxisPaddingApplied = false;
                
                // Reset auto-zoom state so the new project's data can start over (smaller combined range via range-based padding)
                zoomlevelset = false;

                // Reset data plot request flag for new project
                plotdatafwr = false;

                updateelevation = false;

                // Clear in-memory UI state tied to previous project
                _currentSelectionPlot = null;
                // Cleared in case a navigation's deferred callback was still pending when the
                // project changed; otherwise line selection would stay suppressed.
                _suppressLineSelectionChanged = false;
                _isImportInProgress = false;
                _currentInversionModel = null;
                selectedDataPoints?.Clear();
                _rawLineDataCache?.Clear();
                ChangedLineNumbers?.Clear();
                HasPendingRawDataChanges = false;
                UnsavedDataFlag = false;

                // Pane settings (channel selection for LM/HM plots)
                InitializePaneSettings();

                // Reset to manual mode for new project
                try { UserSettings.Instance.IsmanualMode = false; } catch { }

                // UI flags / panels
                _isAuxMode = false;
                if (FindName("AuxToolbarPanel") is StackPanel auxPanel)
                {
                    auxPanel.Visibility = Visibility.Collapsed;
                }

                // Re-enable options panels and context menu (aux/imported files may have disabled them)
                if (FindName("colorbarplot") is PlotView colorbar)
                    colorbar.Visibility = Visibility.Visible;
                try
                {
                    var modelPlot = FindName("modelplot") as PlotView;
                    if (modelPlot?.ContextMenu != null)
                        modelPlot.ContextMenu.IsEnabled = true;
                }
                catch { }
                if (FindName("ModelDisplayOptionsPanel") is StackPanel modelDisplayPanel)
                    modelDisplayPanel.IsEnabled = true;
                if (FindName("PlotTypeOptionsPanel") is StackPanel plotTypePanel)
                    plotTypePanel.IsEnabled = true;

                // Canvas selection overlays
                HideAllCanvasSelectionRectangles();
                ClearVerticalLineCanvas();

                // Clear selection series on LM/HM/Data plots
                try
                {
                    var lmPlot = FindName("LM_Plotview") as PlotView;
                    var hmPlot = FindName("HM_Plotview") as PlotView;
                    var dataPlot = FindName("DataPlot") as PlotView;

                    // All three plots must exist; otherwise the selection-series clear is skipped
                    // and the hard clear below still runs.
                    if (lmPlot != null && hmPlot != null && dataPlot != null)
                    {
                        _plottingService?.ClearSelectionSeries(
                            lmPlot,
                            hmPlot,
                            dataPlot,
                            clearRed: true,
                            clearYellow: true,
                            lastSelectionRectangles
                        );
                    }
                }
                catch { }

                // Clear model plot series (existing helper)
                ClearModelPlotSeries();

                // IMPORTANT: Hard clear model / line plots so the previous project's plots don't remain
                try
                {
                    // Data plot
                    var dataPlot2 = FindName("DataPlot") as PlotView;
                    // Clears the series and annotations and then forces a data refresh, so the
                    // plot doesn't keep drawing the previous project's cached data.
                    if (dataPlot2?.Model != null)
                    {
                        dataPlot2.Model.Series.Clear();
                        try { dataPlot2.Model.Annotations?.Clear(); } catch { }
                        try { dataPlot2.InvalidatePlot(true); } catch { }
                    }

                    // LM plot
                    var lm = FindName("LM_Plotview") as PlotView;
                    if (lm?.Model != null)
                    {
                        lm.Model.Series.Clear();
                        try { lm.Model.Annotations?.Clear(); } catch { }
                        try { lm.InvalidatePlot(true); } catch { }
                    }

                    // HM plot
                    var hm = FindName("HM_Plotview") as PlotView;
                    if (hm?.Model != null)
                    {
                        hm.Model.Series.Clear();
                        try { hm.Model.Annotations?.Clear(); } catch { }
                        try { hm.InvalidatePlot(true); } catch { }
                    }
                }
                catch { }

                // Clear dropdowns shown in UI
                try
                {
                    var lineDropdown = FindName("LineDropdown") as ComboBox;
                    if (lineDropdown != null)
                    {
                        lineDropdown.ItemsSource = null;
                        // ItemsSource is cleared before the index, so -1 is applied to an empty
                        // list and leaves nothing selected.
                        lineDropdown.SelectedIndex = -1;
                    }
                }
                catch { }

                try
                {
                    var invDropdown = FindName("InversionDropdown") as ComboBox;
                    if (invDropdown != null)
                    {
                        invDropdown.ItemsSource = null;
                        invDropdown.SelectedIndex = -1;
                    }

                    // Reset inversion label text if present
                    var invNameElement = FindName("InversionName");
                    // The element may be either a Label or a TextBlock depending on layout; both
                    // get the same placeholder.
                    if (invNameElement is Label invLabel)
                    {
                        invLabel.Content = "No inversions available";
                    }
                    else if (invNameElement is TextBlock invText)
                    {
                        invText.Text = "No inversions available";
                    }
                }
                catch { }

                // Clear previous-project / auxiliary map layers that must not appear on a newly opened project
                ClearDynamicMapLayers();
                try { routeHelper?.RoutePoints?.Clear(); } catch { }

                // Auto-centre menu items and map legend are refreshed for the new project
                UpdateAutoCentreMenuItems();
                // Runs last so the legend reflects the settings active for the new project.
                UpdateMapLegendSizes();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ResetUiForFreshProject: {ex.Message}");
            }
        }

        private void InitializePaneSettings()
        {
            // Keyed by the PlotView instance, so calling this again overwrites the entries rather
            // than adding duplicates.
            _paneSettings[LM_Plotview] = new PaneSettings
            {
                Channel = "LM",
                UseStationData = true,
                UseDateTimeXAxis = false
            };

            _paneSettings[HM_Plotview] = new PaneSettings
            {
                Channel = "HM",
                UseStationData = true,
                UseDateTimeXAxis = false
            };
        }

        private void OnWindowStateChanged(object sender, WindowStateChangedEventArgs e)
        {
            UpdateButtonStates();
            Toggle_Map_and_SoundingTab();
        }

        private void OnWindowDocked(object sender, DockingEventArgs e)
        {
            // Docking drops the detached window's key subscription; undocking adds it, so Ctrl+D/E
            // also works in a floating window.
            UpdateDetachedWindowShortcutSubscription(e.DetachedWindow, false);
            UpdateButtonStates();
            Toggle_Map_and_SoundingTab();
        }

        private void OnWindowUndocked(object sender, DockingEventArgs e)
        {
            UpdateDetachedWindowShortcutSubscription(e.DetachedWindow, true);
            UpdateButtonStates();
            Toggle_Map_and_SoundingTab();
        }


        #region HelpMethods


        private void OpenHelp_Click(object sender, RoutedEventArgs e)
        {
            // Application name
            string appName = "TEMimage";
            
            // Get version from assembly
            string version = System.Reflection.Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString() ?? "Unknown Version";
            
            // Author information
            string author = "Example Vendor @2026";

            // Build the formatted message
            string message = $"Application Name: {appName}\n" +
                            $"Version: {version}\n" +
                            $"Author: {author}\n\n" +
                            $"For more information, please contact support@vendor.example.";

            // Create the message box window
            System.Windows.MessageBox.Show(
                message,
                "About TEMimage",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information
            );
        }

        private void OpenLicense_Click(object sender, RoutedEventArgs e)
        {
            // Open license dialog
            _licenseManager.ShowLicenseDialog(this, allowBypass: false);
            UpdateImportDataAvailability();
        }

        /// <summary>
        /// Refreshes the import-data menu availability so only permitted data types can be imported.
        /// </summary>
        private void UpdateImportDataAvailability()
        {
            if (ImportDataMenuItem == null)
            {
                return;
            }

            var allowedTypes = _licenseManager.GetAllowedImportDataTypes();
            // Import needs a valid license and at least one allowed data type; otherwise the menu
            // is disabled and the permission message becomes its tooltip.
            bool canImport = _licenseManager.CurrentValidationResult.IsValid && allowedTypes.Count > 0;
            ImportDataMenuItem.IsEnabled = canImport;

            var permissionMessage = canImport
                ? string.Empty
                : _licenseManager.GetImportPermissionMessage();

            // A blank message leaves no tooltip rather than an empty one.
            ImportDataMenuItem.ToolTip = string.IsNullOrWhiteSpace(permissionMessage) ? null : permissionMessage;
        }

        /// <summary>
        /// Loads user settings from the database, migrating a project's legacy JSON settings file if present
        /// </summary>
        private async void LoadUserSettings()
        {
            try
            {
                // Try to load from database first
                if (_temDatabaseService != null)
                {
                    UserSettings? dbSettings = await _temDatabaseService.GetUserSettingsAsync();

                    if (dbSettings != null)
                    {
                        UserSettings.SetInstance(dbSettings);
                        userSettings = UserSettings.Instance;
                        return;
                    }
                }

                // Check for existing JSON settings
                if (!string.IsNullOrEmpty(project.ProjectPath))
                {
                    string projectDir = project.ProjectPath;
                    string settingsFile = Path.Combine(projectDir, "userSettings.json");

                    if (File.Exists(settingsFile))
                    {
                        string json = File.ReadAllText(settingsFile);

                        var settings = new JsonSerializerSettings();
                        // The converter is needed so the OxyColor values stored in the JSON
                        // deserialize.
                        settings.Converters.Add(new OxyColorJsonConverter());

                        UserSettings? jsonSettings = JsonConvert.DeserializeObject<UserSettings>(json, settings);

                        if (jsonSettings != null)
                        {
                            UserSettings.SetInstance(jsonSettings);
                            userSettings = UserSettings.Instance;

                            // Migrate to database
                            if (_temDatabaseService != null)
                            {
                                // The JSON file is deleted only after the save returns without
                                // throwing, so a failed migration keeps the file for the next
                                // attempt. Without a database service the file is kept and read
                                // again on each load.
                                await _temDatabaseService.SaveUserSettingsAsync(jsonSettings);

                                // Delete the JSON file after migration
                                try
                                {
                                    File.Delete(settingsFile);
                                }
                                catch
                                {
                                    // Ignore file deletion errors
                                }
                            }

                            // A null result from the JSON, such as from a literal "null", falls
                            // through to the defaults below.
                            return;
                        }
                    }
                }

                // No settings found - reset to defaults and save to database
                UserSettings.ResetToDefaults();
                userSettings = UserSettings.Instance;

                if (_temDatabaseService != null)
                {
                    await _temDatabaseService.SaveUserSettingsAsync(userSettings);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoadUserSettings error: {ex.Message}");
            }
            finally
            {
                EnsureSelectedMapProviderIsValid();
                UpdateMapLegendSizes();
            }
        }
        
        /// <summary>
        /// Saves the current user settings to the database.
        /// </summary>
        public async void SaveUserSettings()
        {
            try
            {                
                // Save to database
                if (_temDatabaseService != null)
                {
                    await _temDatabaseService.SaveUserSettingsAsync(UserSettings.Instance);
                }
                
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SaveUserSettings error: {ex.Message}");
            }
        }

        /// <summary>
        /// Open settings
        /// </summary>       
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new TEMImager.Views.SettingsWindow();
            dialog.ShowDialog();
        }

        private void CheckInstrumentTypeAndUpdateUI()
        {
            try
            {
                // Get available RxTx specifications from database
                var rxTxDetails = _temProjectService?.GetRxTxSpecs();

                // Get instrument type
                string instrumentType = rxTxDetails?.RxTxSpecs?.InstrumentType ?? string.Empty;

                // Check if it contains "TTEM" or "TEM2Go" (TTEM and TEM2Go have Aux)
                bool isTTEM = instrumentType.IndexOf("TTEM", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           instrumentType.IndexOf("TEM2GO", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           instrumentType.IndexOf("TEM2Go", StringComparison.OrdinalIgnoreCase) >= 0;

                // Find the Aux mode radio button
                var auxModeRadio = FindName("AuxModeRadio") as RadioButton;
                if (auxModeRadio != null)
                {
                    // Set visibility based on instrument type
                    auxModeRadio.Visibility = isTTEM ? Visibility.Visible : Visibility.Collapsed;
                    Console.WriteLine($"Instrument type detected: {instrumentType}");
                    Console.WriteLine($"AuxModeRadio visibility set to: {(isTTEM ? "Visible" : "Hidden")}");
                }

                RefreshModelPlotContextMenuState();
            }
            catch (Exception ex)
            {
                // On error the Aux radio is shown rather than hidden, so aux mode stays reachable.
                Console.WriteLine($"Error checking instrument type: {ex.Message}");
                // Show by default in case of error
                var auxModeRadio = FindName("AuxModeRadio") as RadioButton;
                if (auxModeRadio != null)
                {
                    auxModeRadio.Visibility = Visibility.Visible;
                }
            }
        }

        #endregion HelpMethods


        #region KeyBoardShortcuts

        private void MainWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Shortcuts act only when points are selected and Ctrl is held. Handled events are
            // skipped to avoid double handling between window and detached-window subscriptions.
            if (e.Handled)
            {
                return;
            }

            if (selectedDataPoints.Count == 0)
            {
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                return;
            }

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
            // Ctrl+Alt+D/E also match.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (key == Key.D)
            {
                Disable_Data_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (key == Key.E)
            {
                Enable_Data_Click(sender, e);
                e.Handled = true;
            }
        }

        private void UpdateDetachedWindowShortcutSubscription(Window detachedWindow, bool subscribe)
        {
            if (detachedWindow == null)
            {
                return;
            }

            // Keep singleton subscription to avoid duplicate key handling.
            detachedWindow.PreviewKeyDown -= MainWindow_KeyDown;
            if (subscribe)
            {
                detachedWindow.PreviewKeyDown += MainWindow_KeyDown;
            }
        }


        /// <summary>
        /// Show a message box that always stays on top
        /// </summary>
        private void ShowTopMostInfo(string message, string caption)
        {
            bool previousTopmost = Topmost;
            try
            {
                // Topmost is raised only for the duration of the message box and restored in
                // finally only if it was off before, so a window that was already topmost stays
                // topmost.
                if (!Topmost)
                {
                    Topmost = true;
                }
                System.Windows.MessageBox.Show(this, message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                if (previousTopmost == false)
                {
                    Topmost = false;
                }
            }
        }

        /// <summary>
        /// Open the profiling window
        /// </summary>
        private async void OpenProfiling_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Ensure services are ready
                if (_temDatabaseService == null)
                {
                    var tempDbPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "temimage_profile.db");
                    _temDatabaseService = new TEMImager.Services.TEMDataBaseService(tempDbPath, isDebuggingEnabled: false);
                    AttachDatabaseErrorHandlers();
                }

                // Initialize mandatory tables if needed
                try
                {
                    // Table initialization runs on every open, not only when the service is new; a
                    // failure aborts before the window is created.
                    await _temDatabaseService.InitializeTemDatabaseAsync();
                }
                catch (Exception dbEx)
                {
                    System.Windows.MessageBox.Show($"Failed to initialize database for Profiling window:\n{dbEx}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (_temProjectService == null)
                {
                    _temProjectService = new TEMImager.Services.TEMProjectService(_temDatabaseService);
                    AttachProjectServiceHandlers();
                }

                // Ensure we have the latest settings
                userSettings = UserSettings.Instance;

                var win = new TEMImager.Views.VisualizationWindow(_temDatabaseService, _temProjectService)
                {
                    Owner = this
                };
                win.Show();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to open Visualization window:\n{ex}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion KeyBoardShortcuts

        private void show_prev_Line_Click(object sender, RoutedEventArgs e)
        {
            // Get the LineDropdown and its items
            ComboBox lineDropdown = FindName("LineDropdown") as ComboBox;
            if (lineDropdown?.Items == null || lineDropdown.Items.Count == 0)
            {
                return; // Nothing to navigate
            }

            int currentIndex = lineDropdown.SelectedIndex;
            // Stays put on the first item, and also when nothing is selected (-1).
            if (currentIndex > 0) // Only move if not the first item
            {
                // In aux mode the model Y-axis, padding and X-axis sync state are left as they are
                // across line changes.
                if (!_isAuxMode)
                {
                    isautoModelYaxis = true;
                    _xAxisPaddingApplied = false; // Reset so poll handler re-applies padding/range clipping for new line
                    TEMDataPlotService.ModelXAxisSyncDisabled = false; // Re-enable X-axis sync for manual navigation
                }

                // Saves the caller's zoom flag, which is forced true only for the duration of this
                // line change.
                var prevZoomFlag = zoomlevelset;
                zoomlevelset = true;
                try
                {
                    // Set before changing SelectedIndex so the SelectionChanged raised by this
                    // assignment is ignored; the queued callback below does the real load.
                    _suppressLineSelectionChanged = true;
                    lineDropdown.SelectedIndex = currentIndex - 1;
                }
                finally
                {
                    // Restores the zoom flag and lifts the suppression at Background priority,
                    // after the SelectionChanged raised by the index change has run. The handler
                    // is then called once by hand with empty added/removed lists, so the new line
                    // loads exactly once with zoomlevelset forced true, and the caller's zoom
                    // state comes back afterwards.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        zoomlevelset = prevZoomFlag;
                        _suppressLineSelectionChanged = false;
                        LineDropdown_SelectionChanged(lineDropdown, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, new List<object>(), new List<object>()));
                    }), DispatcherPriority.Background);
                }
            }
        }

        private void Show_next_Line_Click(object sender, RoutedEventArgs e)
        {
            // Get the LineDropdown and its items
            ComboBox lineDropdown = FindName("LineDropdown") as ComboBox;
            if (lineDropdown?.Items == null || lineDropdown.Items.Count == 0)
            {
                return; // Nothing to navigate
            }

            int currentIndex = lineDropdown.SelectedIndex;
            // Stays put on the last item. With SelectedIndex at -1 (nothing selected) this moves
            // to index 0.
            if (currentIndex < lineDropdown.Items.Count - 1) // Only move if not the last item
            {
                if (!_isAuxMode)
                {
                    isautoModelYaxis = true;
                    _xAxisPaddingApplied = false; // Reset so poll handler re-applies padding/range clipping for new line
                    TEMDataPlotService.ModelXAxisSyncDisabled = false; // Re-enable X-axis sync for manual navigation
                }

                var prevZoomFlag = zoomlevelset;
                zoomlevelset = true;
                try
                {
                    // Suppresses the SelectionChanged raised by the next assignment; the deferred
                    // call below loads the line instead.
                    _suppressLineSelectionChanged = true;
                    lineDropdown.SelectedIndex = currentIndex + 1;
                }
                finally
                {
                    // Same ordering as in show_prev_Line_Click: restore the flag and lift the
                    // suppression, then trigger a single load of the new line after the dropdown's
                    // own event has been ignored.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        zoomlevelset = prevZoomFlag;
                        _suppressLineSelectionChanged = false;
                        LineDropdown_SelectionChanged(lineDropdown, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, new List<object>(), new List<object>()));
                    }), DispatcherPriority.Background);
                }
            }
        }

        private void Toggle_Map_and_SoundingTab()
        {
            // The tab control is hidden only when both the map and the sounding views are
            // detached, and Data_Grid then spans both columns.
            if (!_windowDockingService.IsMapDetached || !_windowDockingService.IsSoundingDetached)
            {
                MapDataTabControl.Visibility = Visibility.Visible;
                Grid.SetColumnSpan(Data_Grid, 1); 
            }
            else
            {
                MapDataTabControl.Visibility = Visibility.Collapsed;
                Grid.SetColumnSpan(Data_Grid, 2);
            }
        }

        private void Toggle_DataFit_Click(object sender, RoutedEventArgs e)
        {
            userSettings = UserSettings.Instance;
            // Flips the stored setting, then redraws with the current auto Y-axis choice.
            userSettings.ModelBarSettings.ShowdatafitAixs = !userSettings.ModelBarSettings.ShowdatafitAixs;
            UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
        }

        public void InitializePlotModels()
        {
            // Plot models must exist before the handlers are attached. DataPlot uses its own
            // down/up handlers and has no MouseLeave handler.
            _plottingService.InitializePlotModels(LM_Plotview, HM_Plotview, modelplot, DataPlot);
            LM_Plotview.MouseDown += PlotView_MouseDown;
            LM_Plotview.MouseMove += PlotView_MouseMove;
            LM_Plotview.MouseUp += PlotView_MouseUp;
            LM_Plotview.MouseLeave += LiveGpsSourcePlot_MouseLeave;
            HM_Plotview.MouseDown += PlotView_MouseDown;
            HM_Plotview.MouseMove += PlotView_MouseMove;
            HM_Plotview.MouseUp += PlotView_MouseUp;
            HM_Plotview.MouseLeave += LiveGpsSourcePlot_MouseLeave;
            DataPlot.MouseDown += SoundingDataPlotView_MouseDown;
            DataPlot.MouseMove += PlotView_MouseMove;
            DataPlot.MouseUp += SoundingDataPlotView_MouseUp;
            modelplot.MouseDown += PlotView_MouseDown;
            modelplot.MouseMove += PlotView_MouseMove;
            modelplot.MouseUp += PlotView_MouseUp;
        }

        // Initialize canvas system for vertical line drawing
        private void InitializeVerticalLineCanvas()
        {
            _plottingService.InitializeVerticalLineCanvas(LM_VerticalLineCanvas, HM_VerticalLineCanvas, Model_VerticalLineCanvas);
        }

        // Update canvas-based selection rectangle (fast, no plot invalidation)
        private void UpdateCanvasSelectionRectangle(PlotView plotView, ScreenPoint start, ScreenPoint end)
        {
            // Get or create canvas for this plot view
            if (!_selectionCanvases.ContainsKey(plotView))
            {
                // Create a canvas that covers only the PlotView area (not toolbars)
                var canvas = new Canvas
                {
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false
                };

                // Position the canvas to match the PlotView's position and size
                var parent = plotView.Parent as Grid;
                // If the parent isn't a Grid the canvas is never added to the tree, so the
                // rectangle stays invisible; it's still cached, and coordinates are still stored.
                if (parent != null)
                {
                    // Match the PlotView's exact size and position
                    canvas.Width = plotView.ActualWidth;
                    canvas.Height = plotView.ActualHeight;
                    // Use the PlotView's margin to position the canvas
                    canvas.Margin = plotView.Margin;
                    // Copy Grid positioning from PlotView
                    Grid.SetRow(canvas, Grid.GetRow(plotView));
                    Grid.SetColumn(canvas, Grid.GetColumn(plotView));
                    Grid.SetRowSpan(canvas, Grid.GetRowSpan(plotView));
                    Grid.SetColumnSpan(canvas, Grid.GetColumnSpan(plotView));
                    parent.Children.Add(canvas);
                    Panel.SetZIndex(canvas, 1000); // Ensure it's on top
                }

                _selectionCanvases[plotView] = canvas;

                // Create rectangle for this canvas
                var rectangle = new Rectangle
                {
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 255, 255, 0)), // Semi-transparent yellow
                    Stroke = System.Windows.Media.Brushes.Black,
                    StrokeThickness = 1,
                    Visibility = Visibility.Collapsed
                };
                canvas.Children.Add(rectangle);
                _selectionCanvasRectangles[plotView] = rectangle;
            }

            var selectionCanvas = _selectionCanvases[plotView];
            var selectionRect = _selectionCanvasRectangles[plotView];

            // Calculate rectangle bounds
            var left = Math.Min(start.X, end.X);
            var top = Math.Min(start.Y, end.Y);
            var width = Math.Abs(end.X - start.X);
            var height = Math.Abs(end.Y - start.Y);

            // Update rectangle position and size on canvas
            Canvas.SetLeft(selectionRect, left);
            Canvas.SetTop(selectionRect, top);
            selectionRect.Width = width;
            selectionRect.Height = height;
            selectionRect.Visibility = Visibility.Visible;

            // Store current selection plot and coordinates
            _currentSelectionPlot = plotView;
            
            // Convert screen coordinates to data coordinates and store them
            var model = plotView.Model;
            if (model != null)
            {
                // Find the axes for this plot (this is a simplified approach)
                var xAxis = model.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom);
                var yAxis = model.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);
                
                if (xAxis != null && yAxis != null)
                {
                    // Convert screen coordinates back to data coordinates
                    var x1 = xAxis.InverseTransform(start.X);
                    var x2 = xAxis.InverseTransform(end.X);
                    var y1 = yAxis.InverseTransform(start.Y);
                    var y2 = yAxis.InverseTransform(end.Y);
                    
                    // Normalized after the inverse transform because a reversed or inverted axis
                    // can swap the order.
                    var selectionMinX = Math.Min(x1, x2);
                    var selectionMaxX = Math.Max(x1, x2);
                    var selectionMinY = Math.Min(y1, y2);
                    var selectionMaxY = Math.Max(y1, y2);
                    
                    // Store coordinates
                    _selectionCoordinates[plotView] = (selectionMinX, selectionMaxX, selectionMinY, selectionMaxY);
                }
            }
        }

        // Hide canvas selection rectangle
        private void HideCanvasSelectionRectangle(PlotView plotView)
        {
            if (_selectionCanvasRectangles.ContainsKey(plotView))
            {
                _selectionCanvasRectangles[plotView].Visibility = Visibility.Collapsed;
            }
        }

        // Hide all canvas selection rectangles
        private void HideAllCanvasSelectionRectangles()
        {
            // Rectangles are hidden, not removed, so the canvases are reused by the next drag.
            foreach (var rectangle in _selectionCanvasRectangles.Values)
            {
                rectangle.Visibility = Visibility.Collapsed;
            }
            _currentSelectionPlot = null;
        }
        

    }
}
