/*
 * Handles the main window's plot context menus, redraws the model pane for the selected line and
 * inversion, switches that pane between model and auxiliary display, sends colour-bar and DOI-mask
 * choices to PlotDisplaySettingsBus, and runs the close sequence. When a context menu opens, its
 * checkmarks and enabled states are synced from per-plot pane settings, the project's instrument
 * type and global UserSettings. For the model plot, every item is first reset to visible and
 * enabled, and then each helper hides or disables items for the current mode. _isAuxMode links
 * these parts: the Model and Aux radio handlers set it, and the menu helpers and the x-axis flip
 * toggle read it. Closing cancels the first close request, then awaits a database shutdown, then
 * shuts the application down, with _isClosing guarding re-entry.
 */
using TEMImager;
using TEMImager.Helper;
using TEMImager.Managers;
using TEMImager.Services;
using TEMImager.Views;
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using NetTopologySuite.Geometries;
using Ookii.Dialogs.Wpf;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using SkiaSharp;
using TEMImage_Beta.Processing;
using TEMImage_Beta.Validation;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Nts.Utilities;
using Mapsui.Projections;
using Mapsui.Rendering.Skia;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.Tiling.Provider;
using Mapsui.UI.Wpf;
using Mapsui.Utilities;
using Mapsui.Widgets;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Geometry = NetTopologySuite.Geometries.Geometry;
using Point = NetTopologySuite.Geometries.Point;
using Projection = Mapsui.Projections.Project;




namespace TEMImager
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using TEMImager.Views;
    

    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set on the first close attempt. While true, a later Closing event returns before
        /// touching Cancel, so the close raised by Application.Current.Shutdown at the end of
        /// OnClosingAsync goes through. It is reset whenever closing is abandoned.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// True after AuxModeRadio_Checked and false after ModelModeRadio_Checked. It hides the
        /// DOI, flip, data-fit, 1D and inversion-settings menu items, and it makes
        /// ToggleModelXAxisFlip_Click do nothing.
        /// </summary>
        private bool _isAuxMode = false;
        private bool zoomlevelset = false;
        private const int MaxOnlineDemQueryPoints = 50;
        private const int OnlineDemBatchSize = 90;
        /// <summary>
        /// While true, ConfigureOnlineDemMenuItems disables the Show Online DEM item, so another
        /// fetch cannot be started from the menu.
        /// </summary>
        private bool _isOnlineDemFetchInProgress;
        /// <summary>
        /// The Remove Online DEM item is enabled only when this is true and _onlineDemLineList has
        /// at least one entry.
        /// </summary>
        private bool _showOnlineDem = true;
        private bool _syncingShowDisabledUi;
        private TEMDataBaseService _dbSvcSubscribed;
        private const bool SelectionDebugLogging = false;
        private const bool FlagOpsDebugLogging = false;
        private const string ManualStationIdMarker = "Manual";

        // Selection variables
        private SurveyLine selectedLine;
        private bool isSelecting = false;
        private OxyPlot.ScreenPoint selectionStart;
        private OxyPlot.ScreenPoint selectionEnd;
        private bool importingORLoadinginProgress=false;
        /// <summary>
        /// Mirrors the flip menu item's checked state. UpdateFlipXAxisMenuItem writes it back into
        /// the item each time the menu is refreshed.
        /// </summary>
        private bool _isModelXAxisFlipped;
        bool plotdatafwr=false;
        /// <summary>
        /// OnClosingAsync reads this to decide whether to ask the user to save before closing.
        /// </summary>
        private bool UnsavedDataFlag = false;  // Track unsaved processing changes
        private bool HasPendingRawDataChanges = false;
        
        bool updateelevation = false;
        private bool _isImportInProgress;
        private Model closestModel = null;
        private readonly LicenseManager _licenseManager;
        private bool _licenseReactivationDialogActive;
        private WindowDockingService _windowDockingService;
        private bool _suppressInversionSelectionChanged;
        private PlotView _currentSelectionPlot;
        private bool? _lastSoundingUseStationData;
        private ChannelToProcess? _lastRawSoundingSelectedChannel;
        private readonly PlottingService _plottingService;  // Plotting service for Raw Data and Processed Data
        private bool _licenseStartupCheckStarted;
        private TEMDataBaseService _temDatabaseService;
        private TEMProjectService _temProjectService;
        private TEMModelPlotService _temModelPlotService;
        private InversionModel _currentInversionModel;
        private string _forcedDatabasePath;
        /// <summary>
        /// Null means no global auxiliary y-axis override. ClearAuxAxisOverrides resets it together
        /// with the per-plot overrides on every Model/Aux switch.
        /// </summary>
        private (double yMax, double doiMax)? _globalAuxYAxisOverride = null;
        private bool _xAxisPaddingApplied;
        private bool _suppressLineSelectionChanged;

        /// <summary>
        /// Syncs a data plot's context menu with that plot's pane settings each time it opens. The
        /// model plot is handed to its own updater instead. Top-level menus are found by header
        /// text, so renaming "Channel", "Data" or "X-axis" in the menu silently skips that section.
        /// </summary>
        private void PlotContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Returns without changes if the sender is not a ContextMenu or the menu is not
            // attached to a PlotView.
            if (!(sender is ContextMenu cm)) return;
            if (!(cm.PlacementTarget is PlotView plot)) return;

            // Special-case: model plot uses a different context menu so we update it differently.
            if (plot.Name == "modelplot")
            {
                UpdateModelPlotContextMenuItems(cm);
                return;
            }

            // A plot with no entry in _paneSettings keeps its menu exactly as defined, with no
            // checkmarks updated.
            if (!_paneSettings.TryGetValue(plot, out var settings)) return;

            var channelMenu = FindTopLevelMenuItem(cm, "Channel");
            var dataMenu = FindTopLevelMenuItem(cm, "Data");
            var xAxisMenu = FindTopLevelMenuItem(cm, "X-axis");

            // For STEM inversions, automatically use station data (averaged) instead of raw data
            bool isStemInversion = false;
            try
            {
                // Any failure reading the instrument type is swallowed and treated as not STEM.
                // The match is a case-insensitive substring test, so "STEM", "stem" or any type
                // containing those letters counts as STEM.
                string projectInstrumentType = _temProjectService?.GetRxTxSpecs()?.RxTxSpecs?.InstrumentType ?? string.Empty;
                isStemInversion = projectInstrumentType.IndexOf("stem", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { }

            if (isStemInversion)
            {
                // Force "Averaged" display mode for STEM
                if (!settings.UseStationData)
                    settings.UseStationData = true;
                // These writes happen just because the menu opened, with no click needed: the pane
                // is switched to station data and the global display mode goes from Raw to
                // Averaged.
                if (UserSettings.Instance.DataDisplayMode == DataDisplayMode.Raw)
                    UserSettings.Instance.DataDisplayMode = DataDisplayMode.Averaged;
            }

            // Set Channel checked state
            if (channelMenu != null)
            {
                foreach (var obj in channelMenu.Items)
                {
                    if (obj is MenuItem mi && mi.Header is string header)
                    {
                        mi.IsCheckable = true;
                        // Uses an ordinal comparison, so only an item whose header exactly equals
                        // settings.Channel is checked. If no header matches, no channel is shown
                        // as checked.
                        mi.IsChecked = string.Equals(header, settings.Channel);
                    }
                }
            }

            // Set Data (Averaged / Raw) checked state, disable Raw for STEM
            if (dataMenu != null)
            {
                foreach (var obj in dataMenu.Items)
                {
                    if (obj is MenuItem mi && mi.Header is string header)
                    {
                        // Enable all items by default
                        mi.IsEnabled = true;
                        mi.IsCheckable = true;
                        mi.ToolTip = null;
                        
                        if (string.Equals(header, "Averaged"))
                            mi.IsChecked = settings.UseStationData || isStemInversion;
                        else if (string.Equals(header, "Raw"))
                        {
                            if (isStemInversion)
                            {
                                // Disable Raw option for STEM inversions
                                mi.IsEnabled = false;
                                mi.IsCheckable = false;
                                mi.IsChecked = false;
                                mi.ToolTip = "Raw data view not available for STEM instruments";
                            }
                            else
                            {
                                mi.IsChecked = !settings.UseStationData;
                            }
                        }
                    }
                }
            }

            // Set X-axis checked state
            if (xAxisMenu != null)
            {
                foreach (var obj in xAxisMenu.Items)
                {
                    if (obj is MenuItem mi && mi.Header is string header)
                    {
                        mi.IsCheckable = true;
                        // Headers are matched by prefix, so "Time ..." and "Distance ..." variants
                        // work. An item whose header starts with neither becomes checkable, but
                        // its checked state is left as it was.
                        if (header.StartsWith("Time"))
                            mi.IsChecked = settings.UseDateTimeXAxis;
                        else if (header.StartsWith("Distance"))
                            mi.IsChecked = !settings.UseDateTimeXAxis;
                    }
                }
            }

            // Top-level Show Disabled menu item (if present directly under the plot ContextMenu)
            bool isShowDisabled = ShowDisabledMenuItem?.IsChecked ?? ShowDisabled_CheckBox?.IsChecked ?? true;
            // The Show Disabled state comes from the menu item if there is one, then from the
            // checkbox, and is true if both are null or unset. A null IsChecked also falls through
            // to the next source. Only direct children of the plot menu are updated.
            foreach (var item in cm.Items)
            {
                if (item is MenuItem mi && mi.Header is string header && header == "Show Disabled")
                {
                    mi.IsCheckable = true;
                    mi.IsChecked = isShowDisabled;
                }
            }
        }

        /// <summary>
        /// Redraws the model plot for the line selected in LineDropdown. It stops early and logs
        /// when no line is selected, the selection does not parse as an integer, or no survey line
        /// has that number. If there are no inversions, it labels the pane and clears the plot
        /// series. Then the interpolation radio buttons pick one of three plotting routines, and
        /// isautoModelYaxis is passed to each of them.
        /// </summary>
        private void UpdateModelPlotWithCurrentSettings(bool isautoModelYaxis)
        {
            // Redirect to the specialized routine that handles InversionModel properly
            try
            {
                Console.WriteLine("UpdateModelPlotWithCurrentSettings called");

                // Controls are looked up by their XAML name. A missing control gives null, and the
                // null-conditional checks below then take their fallback paths.
                var lineDropdown = FindName("LineDropdown") as ComboBox;
                var inversionDropdown = FindName("InversionDropdown") as ComboBox;

                if (lineDropdown?.SelectedItem == null)
                {
                    Console.WriteLine("No line selected, cannot update model plot");
                    return;
                }

                if (!int.TryParse(lineDropdown.SelectedItem.ToString(), out int selectedLineNumber))
                {
                    Console.WriteLine("Could not parse selected line number");
                    return;
                }

                // Takes the first survey line with a matching LineNumber. A null project service
                // or line list also ends in the not-found branch.
                var selectedLine = _temProjectService?.SurveyLines?.FirstOrDefault(l => l.LineNumber == selectedLineNumber);

                if (selectedLine == null)
                {
                    Console.WriteLine($"Could not find line {selectedLineNumber} in project service");
                    return;
                }

                // If the inversion dropdown is null, the lifted comparison null > 0 is false, so
                // this is handled as "no inversions" and the plot is cleared.
                bool hasInversions = inversionDropdown?.Items.Count > 0;
                var inversionNameLabel = FindName("InversionName") as Label;

                if (!hasInversions)
                {
                    Console.WriteLine("No inversions available for model plotting");
                    if (inversionNameLabel != null) inversionNameLabel.Content = "No inversions available";
                    ClearModelPlotSeries();
                    return;
                }

                // If a specific inversion is selected, display it
                if (inversionDropdown?.SelectedItem != null && inversionNameLabel != null)
                {
                    // Dropdown items may be InversionOption objects or other values; for other
                    // values, the label shows their ToString text.
                    var inversionName = (inversionDropdown.SelectedItem as InversionOption)?.Name
                        ?? inversionDropdown.SelectedItem?.ToString();
                    inversionNameLabel.Content = inversionName ?? string.Empty;
                    Console.WriteLine($"Plotting model for inversion: {inversionName}");
                }


                    // InterpolateOn plots only the interpolated model and InterpolateOff plots
                    // only the 1D model. Any other state, including ShowBothRadio or no button
                    // checked, draws the 1D model over the interpolated one.
                    var interpolateOn = FindName("InterpolateOn") as RadioButton;
                    var interpolateOff = FindName("InterpolateOff") as RadioButton;
                    var showBothRadio = FindName("ShowBothRadio") as RadioButton;

                    // Determine which mode to display
                    if (interpolateOn?.IsChecked == true)
                    {
                        // Interpolated model only
                        plotline_interpolatemodel(selectedLine,isautoModelYaxis);
                    }
                    else
                    {
                        // Both: Plot interpolated first, then 1D on top
                        if (interpolateOff?.IsChecked == true)
                        {
                            plotline_model(selectedLine, isautoModelYaxis);
                        }
                        else
                        {
                            plot1D_OnTopOfInterpolated(selectedLine, isautoModelYaxis);
                        }
                    }
                

                Console.WriteLine($"Model plot updated for line {selectedLineNumber}");
            }
            catch (Exception ex)
            {
                // Every exception is caught here and shown in a message box, so callers such as
                // ModelModeRadio_Checked still continue, for example to ApplyColorScale.
                Console.WriteLine($"Error in UpdateModelPlotWithCurrentSettings: {ex.Message}");
                MessageBox.Show($"Failed to update plot: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

       

        /// <summary>
        /// Async close handler. WPF reads Cancel when the handler reaches its first await, so the
        /// close is cancelled up front and the window stays open while the user is prompted and the
        /// database shuts down. Application.Current.Shutdown at the end then ends the application.
        /// </summary>
        private async void OnClosingAsync(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A repeat Closing event during or after the sequence returns at once and leaves
            // Cancel unchanged.
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;
            // This must be set before any await. Without it, the window would close while
            // SafeShutdownAsync is still running.
            e.Cancel = true;

            try
            {
                if (UnsavedDataFlag)
                {
                    // Prompt the user to save or discard processing changes before closing
                    MessageBoxResult result = MessageBox.Show(
                        "You have unsaved processing changes. Do you want to save before closing?",
                        "Unsaved Processing",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Warning);

                    // Cancel clears _isClosing so that a later close attempt shows the prompt
                    // again. The window stays open because Cancel is still true.
                    if (result == MessageBoxResult.Cancel)
                    {
                        // User decided not to close the window
                        _isClosing = false;
                        return;
                    }
                    else if (result == MessageBoxResult.Yes)
                    {
                        // Save processing settings
                        try
                        {
                            // If the save throws, closing is abandoned and the window stays open,
                            // so the unsaved changes are not lost.
                            savedata(true);
                        }
                        catch (Exception saveEx)
                        {
                            MessageBox.Show($"Save failed: {saveEx.Message}", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            _isClosing = false;
                            return;
                        }
                    }
                    // If the user chose No, proceed to close without saving
                }

                // Clean up detached windows
                _windowDockingService?.CleanupDetachedWindows();

                // Save user settings
                SaveUserSettings();
                
                // The plot and map mouse handlers are removed before the awaited database
                // shutdown, so mouse input during that wait does not reach them.
                modelplot.MouseMove -= Modelplot_MouseMove;
                modelplot.MouseLeftButtonDown -= Modelplot_MouseLeftButtonDown;
                modelplot.PreviewMouseRightButtonDown -= Modelplot_PreviewMouseRightButtonDown;
                Map_window.MouseLeftButtonDown -= Map_window_MouseLeftButtonDown;

                // Dispose the database service gracefully
                if (_temDatabaseService != null)
                {
                    try
                    {
                        // Shutdown and dispose failures are only logged to the console, and
                        // closing continues either way.
                        var shutdownReport = await _temDatabaseService.SafeShutdownAsync();
                        Console.WriteLine($"DB Shutdown: path={shutdownReport.DatabasePath} wal={shutdownReport.UsedWal} integrity={shutdownReport.IntegrityResult} quick={shutdownReport.QuickCheckResult} checkpoint={shutdownReport.CheckpointExecuted}");
                        await _temDatabaseService.DisposeAsync();
                    }
                    catch (Exception dbEx)
                    {
                        Console.WriteLine($"Database safe shutdown failed: {dbEx.Message}");
                    }
                }

                // Now actually close the application
                e.Cancel = false;
                base.OnClosing(e);
                // _isClosing stays true here, so the Closing event raised again for this window
                // during shutdown returns early.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Any other failure resets the guard and keeps the window open, so the user can
                // try closing again.
                MessageBox.Show($"Failed to close application: {ex.Message}", "Close Error", MessageBoxButton.OK, MessageBoxImage.Error);
                _isClosing = false;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The menu item's header text is passed as the colormap name. Items with a non-string
        /// header are ignored.
        /// </summary>
        private void ColorbarOption_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                var selectedOption = menuItem.Header as string;
                if (selectedOption != null)
                {
                    TEMImager.Helper.PlotDisplaySettingsBus.SetColormap(selectedOption);
                }
            }
        }

        private void ChangeMinMaxColor_Click(object sender, RoutedEventArgs e)
        {
            var currentSettings = UserSettings.Instance;
            // The dialog opens with the current colour-bar limits. The new range is applied only
            // when ShowDialog returns true; cancelling leaves the range unchanged.
            var dialog = new SetMinMaxDialog(
                currentSettings.ColorbarSettings.MinValue,
                currentSettings.ColorbarSettings.MaxValue);

            if (dialog.ShowDialog() == true)
            {
                TEMImager.Helper.PlotDisplaySettingsBus.SetRange(dialog.MinValue, dialog.MaxValue);
            }
        }

        /// <summary>
        /// Toggle visibility of the DOI mask overlay
        /// </summary>
        private void ToggleDoiMask_Click(object sender, RoutedEventArgs e)
        {
            // Inverts the stored setting rather than reading the menu item's checkmark, so the
            // toggle stays correct even if the checkmark is out of step.
            bool show = !UserSettings.Instance.ModelBarSettings.ShowDoiMask;
            TEMImager.Helper.PlotDisplaySettingsBus.SetDoiMaskVisibility(show);
        }

        /// <summary>
        /// Set the DOI mask opacity from the context menu
        /// </summary>
        private void DoiOpacityMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Items whose Tag TryGetDoiOpacityPercent cannot read are ignored.
            if (sender is MenuItem menuItem && TryGetDoiOpacityPercent(menuItem.Tag, out int opacity))
            {
                TEMImager.Helper.PlotDisplaySettingsBus.SetDoiMaskOpacityPercent(opacity);
            }
        }

        /// <summary>
        /// Switch the model pane to model display when "Model" is selected
        /// </summary>
        private void ModelModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Aux y-axis overrides are cleared on every mode switch, so the next Aux view starts
            // without overrides left from before.
            _isAuxMode = false;
            ClearAuxAxisOverrides();

            // Update UI state
            var auxToolbar = FindName("AuxToolbarPanel") as StackPanel;
            if (auxToolbar != null)
            {
                auxToolbar.Visibility = Visibility.Collapsed;
            }

            var colorbarPlot = FindName("colorbarplot") as PlotView;
            if (colorbarPlot != null)
            {
                colorbarPlot.Visibility = Visibility.Visible;
            }

            // The menu is refreshed before rendering, so the DOI and flip items hidden in Aux mode
            // show again.
            RefreshModelPlotContextMenuState();
            
            // Enable all controls
            var modelOptionsPanel = FindName("ModelDisplayOptionsPanel") as StackPanel;
            if (modelOptionsPanel != null)
            {
                modelOptionsPanel.IsEnabled = true;
            }
            
            var plotTypePanel = FindName("PlotTypeOptionsPanel") as StackPanel;
            if (plotTypePanel != null)
            {
                plotTypePanel.IsEnabled = true;
            }

            // Render model plot
            UpdateModelPlotWithCurrentSettings(true);
            // The colour scale is applied after the model plot has been rebuilt by the call above.
            ApplyColorScale();
        }

        /// <summary>
        /// Switch the model pane to auxiliary data display when "Aux" is selected
        /// </summary>
        private void AuxModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Aux mode hides the colour bar and disables the model display and plot-type panels,
            // because those controls apply only to the model view.
            _isAuxMode = true;
            ClearAuxAxisOverrides();

            // Update UI state
            var auxToolbar = FindName("AuxToolbarPanel") as StackPanel;
            if (auxToolbar != null)
            {
                auxToolbar.Visibility = Visibility.Visible;
            }

            var colorbarPlot = FindName("colorbarplot") as PlotView;
            if (colorbarPlot != null)
            {
                colorbarPlot.Visibility = Visibility.Collapsed;
            }

            // The menu is refreshed now so that the model-only items are hidden before the Aux
            // plot is drawn.
            RefreshModelPlotContextMenuState();
            
            // Disable model-only controls in Aux mode
            var modelOptionsPanel = FindName("ModelDisplayOptionsPanel") as StackPanel;
            if (modelOptionsPanel != null)
            {
                modelOptionsPanel.IsEnabled = false; // Disable model controls
            }
            
            var plotTypePanel = FindName("PlotTypeOptionsPanel") as StackPanel;
            if (plotTypePanel != null)
            {
                plotTypePanel.IsEnabled = false; // Disable depth/elevation toggle
            }

            // Render Aux plot
            RenderAuxPlot();
        }

        private void ClearAuxAxisOverrides()
        {
            if (_auxYAxisOverrides.Count > 0)
            {
                _auxYAxisOverrides.Clear();
            }

            _globalAuxYAxisOverride = null;
        }

        private void RefreshModelPlotContextMenuState()
        {
            if (FindName("modelplot") is PlotView modelPlot && modelPlot.ContextMenu is ContextMenu menu)
            {
                UpdateModelPlotContextMenuItems(menu);
            }
        }

        /// <summary>
        /// Every top-level item is reset to visible and enabled first, and then each helper hides
        /// or disables items for the current mode. The reset has to come first, or items hidden in
        /// Aux mode would stay hidden after returning to Model mode. Afterwards, the menu itself is
        /// enabled only if at least one visible, enabled top-level item remains.
        /// </summary>
        private void UpdateModelPlotContextMenuItems(ContextMenu menu)
        {
            if (menu == null)
                return;

            foreach (var mi in menu.Items.OfType<MenuItem>())
            {
                mi.IsEnabled = true;
                mi.Visibility = Visibility.Visible;
            }

            // Items are found by Name inside each helper, so a helper whose item is missing from
            // the menu does nothing.
            ConfigureOnlineDemMenuItems(menu);
            UpdateDoiMenuItems(menu);
            UpdateFlipXAxisMenuItem(menu);
            UpdateAuxModeMenuItems(menu);

            // Ensure the container itself is usable regardless of mode
            menu.IsEnabled = menu.Items.OfType<MenuItem>()
                .Any(mi => mi.IsEnabled && mi.Visibility == Visibility.Visible);
        }

        private void ModelPlot_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Rebuilds the model plot menu state just before it opens, so it reflects the current
            // mode, DEM fetch state and DOI settings.
            RefreshModelPlotContextMenuState();
        }

        private void ConfigureOnlineDemMenuItems(ContextMenu menu)
        {
            var showItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "ShowOnlineDemMenuItem");
            if (showItem != null)
            {
                showItem.Visibility = Visibility.Visible;
                // Disabled while a DEM fetch is running, so only one fetch at a time can be
                // started from the menu.
                showItem.IsEnabled = !_isOnlineDemFetchInProgress;
            }

            var removeItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "RemoveOnlineDemMenuItem");
            if (removeItem != null)
            {
                // Remove stays disabled when overlay lines exist but are hidden, as well as when
                // there are none.
                bool overlayActive = _onlineDemLineList.Count > 0 && _showOnlineDem;
                removeItem.Visibility = Visibility.Visible;
                removeItem.IsEnabled = overlayActive;
            }
        }

        private void UpdateDoiMenuItems(ContextMenu menu)
        {
            var settings = UserSettings.Instance;
            // DOI items apply only to the model display, so they are collapsed and disabled in Aux
            // mode.
            bool show = !_isAuxMode;

            var doiMaskItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "ModelPlotDoiMaskMenuItem");
            if (doiMaskItem != null)
            {
                doiMaskItem.IsCheckable = true;
                doiMaskItem.IsChecked = settings.ModelBarSettings.ShowDoiMask;
                doiMaskItem.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                doiMaskItem.IsEnabled = show;
            }

            var doiOpacityItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "ModelPlotDoiOpacityMenuItem");
            if (doiOpacityItem != null)
            {
                doiOpacityItem.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                doiOpacityItem.IsEnabled = show;

                foreach (var optionItem in doiOpacityItem.Items.OfType<MenuItem>())
                {
                    optionItem.IsCheckable = true;
                    // Only the option whose Tag reads as the saved percentage is checked. For
                    // example, an option whose Tag reads as 50 is checked when the saved opacity
                    // is 50, and an unreadable Tag is never checked.
                    optionItem.IsChecked = TryGetDoiOpacityPercent(optionItem.Tag, out int percent)
                        && percent == settings.ModelBarSettings.DoiMaskOpacityPercent;
                }
            }
        }

        private void UpdateFlipXAxisMenuItem(ContextMenu menu)
        {
            var item = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "ModelPlotFlipXAxisMenuItem");
            if (item == null)
                return;

            bool isModelMode = !_isAuxMode;
            item.IsCheckable = true;
            item.IsChecked = _isModelXAxisFlipped;
            // Hidden and disabled in Aux mode. Its checkmark still follows _isModelXAxisFlipped.
            item.Visibility = isModelMode ? Visibility.Visible : Visibility.Collapsed;
            item.IsEnabled = isModelMode;
        }

        private void ToggleModelXAxisFlip_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing in Aux mode, so the flip state cannot change while the model view is
            // not shown.
            if (_isAuxMode)
                return;

            // WPF flips a checkable MenuItem's IsChecked before raising Click, so the flag takes
            // the item's new value. Any other sender simply inverts the current flag.
            _isModelXAxisFlipped = sender is MenuItem item ? item.IsChecked : !_isModelXAxisFlipped;
            UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
        }

        private void UpdateAuxModeMenuItems(ContextMenu menu)
        {
            bool isModelMode = !_isAuxMode;

            // The data-fit, 1D and inversion-settings items receive the model-mode flag, so they
            // follow the same Model/Aux switch as the DOI and flip items.
            UpdateModelPlotMenuItemVisibility(menu, "ModelPlotToggleDataFitMenuItem", isModelMode);
            UpdateModelPlotMenuItemVisibility(menu, "ModelPlotShow1DMenuItem", isModelMode);
            UpdateModelPlotMenuItemVisibility(menu, "ModelPlotShowInversionSettingsMenuItem", isModelMode);
        }
    }
}
