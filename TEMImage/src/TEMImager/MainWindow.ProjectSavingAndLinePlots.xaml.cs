using TEMImager.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.ComponentModel; // INotifyPropertyChanged
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.SkiaSharp.Wpf;
using Ookii.Dialogs.Wpf;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Data.SQLite;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage_Beta;
using TEMImage_Beta.Processing; // Added for ProcessingResult

namespace TEMImager

{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {   
          /// <summary>
          /// Full save that first offers to reprocess edited raw lines, so the database holds
          /// station data derived from the latest raw edits.
          /// </summary>
          private void Save_Project_Full_Click(object sender, RoutedEventArgs e)
        {
            //got to refresh all lines here
            if (ChangedLineNumbers.Count > 0)
            {
                // Check if we're in Raw mode with pending changes
                if (UserSettings.Instance.DataDisplayMode == DataDisplayMode.Raw)
                {
                    // Only Raw display mode prompts; in any other mode the pending line numbers
                    // are kept and the save proceeds without reprocessing them.
                    var updateResult = MessageBox.Show(
                        $"You have pending raw data changes on {ChangedLineNumbers.Count} line(s) that haven't been processed yet.\n\n" +
                        "These changes need to be updated (reprocessed into station data) before saving to ensure the database contains the latest data.\n\n" +
                        "Do you want to update the data now before saving?",
                        "Pending Changes Found",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    if (updateResult == MessageBoxResult.Yes)
                    {
                        // Reprocess all changed lines
                        try
                        {
                            // A snapshot is iterated because the set is cleared after the loop;
                            // the loop itself does not modify it.
                            int[] ChangedLineNumbersArray = ChangedLineNumbers.ToArray();
                            int totalStationsProcessed = 0;
                            List<int> processedLines = new List<int>();
                            
                            foreach (int lineNumber in ChangedLineNumbersArray)
                            {
                                // Each changed line is reprocessed in turn; the first failure
                                // throws, so later lines are skipped and nothing is saved.
                                var reprocessResult = Processing.ReprocessLineAuto(lineNumber, _temProjectService, ChannelToProcess.Both);
                                bool success = reprocessResult.Item1;
                                int stationsProcessed = reprocessResult.Item2;
                                string message = reprocessResult.Item3;
                                
                                if (success)
                                {
                                    processedLines.Add(lineNumber);
                                    totalStationsProcessed += stationsProcessed;
                                }
                                else
                                {
                                    // Throwing here jumps to the catch below, which shows the
                                    // error and returns before any save, leaving
                                    // ChangedLineNumbers and HasPendingRawDataChanges untouched so
                                    // the user can retry.
                                    throw new Exception($"Line {lineNumber} failed: {message}");
                                }
                            }

                            // Clear the change tracking since we've now processed all pending changes
                            ChangedLineNumbers.Clear();
                            // Cleared only after every line succeeded, so a partial failure keeps
                            // the whole pending list for the next attempt.
                            HasPendingRawDataChanges = false;

                            // Refresh the currently displayed sounding plot so raw data edits are immediately visible
                            RefreshCurrentPlots();

                            // Now save the data after processing is complete
                            savedataFull(true);
                            // savedataFull is async void and returns at its first await, so this
                            // flag is set before the database write finishes; savedataFull sets it
                            // again on its own path.
                            UnsavedDataFlag = false;
                        }
                        catch (Exception updateEx)
                        {
                            MessageBox.Show(
                                $"Error during reprocessing before save: {updateEx.Message}",
                                "Save Cancelled",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            
                            // Don't save if there was an error
                            return;
                        }
                    }
                    else if (updateResult == MessageBoxResult.No)
                    {
                        // User chose not to update, ask for confirmation
                        var confirmResult = MessageBox.Show(
                            "Warning: You are saving without updating the pending changes.\n\n" +
                            "This means your database will not contain the latest processed data from your raw data modifications.\n\n" +
                            "Are you sure you want to proceed with saving?",
                            "Confirm Save Without Update",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        // Declining here leaves the project unsaved and the pending changes still
                        // tracked.
                        if (confirmResult == MessageBoxResult.Yes)
                        {
                            savedataFull(true);
                            UnsavedDataFlag = false;
                        }
                        // If No, do nothing (return without saving)
                    }
                }
                else
                {
                    // Not in Raw mode, no pending changes to worry about
                    savedataFull(true);
                    // ChangedLineNumbers is not cleared on this path, so the prompt can appear
                    // again after switching to Raw mode.
                    UnsavedDataFlag = false;
                }
            }
            else
            {
                // No pending changes, proceed with normal save
                savedataFull(true);
                UnsavedDataFlag = false;
            }
        }

        /// <summary>
        /// Incremental save: writes only modified items through SaveModifiedAsync and then
        /// refreshes the plots. As async void, exceptions after the first await surface only
        /// through the catch below and callers cannot await completion.
        /// </summary>
        private async void savedata(Boolean confirmmessage)
        {
            // No project path or name means there is nothing to save to; returns silently without
            // any message.
            if (project?.ProjectPath == null || string.IsNullOrEmpty(project.ProjectName))
                return;

            try
            {
                //save Lines to database 
                bool databaseSaveSuccess = true;
                if (_temDatabaseService != null)
                {
                    // Never set to false in this method, so the warning branch for raw data flags
                    // is not reached from here.
                    bool rawDataSaveSuccess = true;
                    
                    // Save project data using TEMProjectService (new architecture)
                    if (_temDatabaseService != null)
                    {
                        try
                        {
                            // Save the actual observable collections via TEMProjectService
                            if (_temProjectService != null && _temProjectService.IsDataLoaded)
                            {
                                // Skipped when project data has not finished loading, in which
                                // case databaseSaveSuccess stays true and the success message is
                                // still shown.
                                databaseSaveSuccess = await _temProjectService.SaveModifiedAsync();
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is shown here and then again as the generic failure
                            // message below when confirmmessage is true.
                            MessageBox.Show("Error saving project to database: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            databaseSaveSuccess = false;
                        }
                    }

                    if (confirmmessage)
                    {
                        if (confirmmessage)
                        {
                            if (databaseSaveSuccess && rawDataSaveSuccess)
                            {
                                // Non-modal top-most notice, unlike the modal box used by the full
                                // save.
                                ShowTopMostInfo("Changes Successfully saved to database.", "Save Project");
                            }
                            else if (databaseSaveSuccess && !rawDataSaveSuccess)
                            {
                                MessageBox.Show("Project saved but some raw data flags could not be updated in database.", "Save Project", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            else
                            {
                                MessageBox.Show("Error saving project to database.", "Save Project", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
                else
                {
                    if (confirmmessage)
                    {
                        MessageBox.Show("Changes Successfully saved to JSON file.", "Save Project", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                // Cleared only when the database save succeeded; otherwise the changes stay
                // flagged as unsaved.
                UnsavedDataFlag = !databaseSaveSuccess;
                // Redraws so saved state is reflected; the full save does not do this and leaves
                // refreshing to its caller.
                RefreshCurrentPlots();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving data: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Full save: writes all project data through SaveProjectDataAsync rather than only
        /// modified items. Same guards and messages as savedata.
        /// </summary>
        private async void savedataFull(Boolean confirmmessage)
        {
            if (project?.ProjectPath == null || string.IsNullOrEmpty(project.ProjectName))
                return;

            try
            {
                //save Lines to database 
                bool databaseSaveSuccess = true;
                if (_temDatabaseService != null)
                {
                    bool rawDataSaveSuccess = true;
                    
                    // Save project data using TEMProjectService (new architecture)
                    if (_temDatabaseService != null)
                    {
                        try
                        {
                            // Save the actual observable collections via TEMProjectService
                            if (_temProjectService != null && _temProjectService.IsDataLoaded)
                            {
                                // Only runs once the project service reports its data is loaded;
                                // otherwise the save is a no-op reported as success.
                                databaseSaveSuccess = await _temProjectService.SaveProjectDataAsync();
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error saving project to database: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            databaseSaveSuccess = false;
                        }
                    }

                    if (confirmmessage)
                    {
                        if (confirmmessage)
                        {
                            if (databaseSaveSuccess && rawDataSaveSuccess)
                            {
                                MessageBox.Show("Project successfully saved to database.", "Save Project", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else if (databaseSaveSuccess && !rawDataSaveSuccess)
                            {
                                MessageBox.Show("Project saved but some raw data flags could not be updated in database.", "Save Project", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            else
                            {
                                MessageBox.Show("Error saving project to database.", "Save Project", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
                else
                {
                    if (confirmmessage)
                    {
                        MessageBox.Show("Changes Successfully saved to JSON file.", "Save Project", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                // Cleared only when the database save succeeded; otherwise the changes stay
                // flagged as unsaved.
                UnsavedDataFlag = !databaseSaveSuccess;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving data: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -------------------------------------------------------------------------
        // Plotting Methods - Simplified to use only new TEMDataBaseService system
        // -------------------------------------------------------------------------

        private void plotline_data(SurveyLine _line)
        {
            // Use the new plotting system exclusively
            if (_useNewPlottingSystem)
            {
                // When _useNewPlottingSystem is false this method draws nothing.
                plotline_data_new(_line);
                return;
            }
        }

        /// <summary>
        /// Plots voltage data for selected points using the new TEMDataPlotService
        /// </summary>
        /// <param name="selectedDataPoints">Points selected by user</param>
        private void PlotVoltage_data(List<ScatterPoint> selectedDataPoints)
        {
            // Use the new plotting system exclusively
            if (_useNewPlottingSystem)
            {
                // Does nothing when _useNewPlottingSystem is false.
                PlotDecaysForSelectedPoints(selectedDataPoints);
                return;
            }
        }


        /// <summary>
        /// The isautoModelYaxis argument is not used; axis handling is left to
        /// PlotModelWithTEMService.
        /// </summary>
        private async void plotline_model(SurveyLine _line, bool isautoModelYaxis)
        {
            // Use the new TEMModelPlotService exclusively
            if (_temModelPlotService != null && _temProjectService != null)
            {
                try
                {
                    // Falls back to the name "Default" when no inversion is selected in the
                    // dropdown.
                    string inversionName = GetSelectedInversionName() ?? "Default";
                    int lineNumber = _line.LineNumber;
                    
                    // "1D" selects the per-station model view; the sibling methods pass
                    // "Interpolated" and "Both".
                    PlotModelWithTEMService(inversionName, lineNumber, "1D");
                    return; // Exit early to avoid using legacy service
                }
                catch (Exception ex)
                {
                    // Failures are logged to the console only; the model plot is left as it was.
                    Console.WriteLine($"Error using TEMModelPlotService: {ex.Message}");
                }
            }
        }

        private async void plotline_interpolatemodel(SurveyLine _line, bool isautoModelYaxis)
        {
            // Use the new TEMModelPlotService exclusively
            if (_temModelPlotService != null && _temProjectService != null)
            {
                try
                {
                    string inversionName = GetSelectedInversionName() ?? "Default";
                    int lineNumber = _line.LineNumber;
                    
                    // Same as plotline_model but requests the interpolated section.
                    PlotModelWithTEMService(inversionName, lineNumber, "Interpolated");
                    return; // Exit early to avoid using legacy service
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error using TEMModelPlotService: {ex.Message}");
                }
            }
        }

        private async void plot1D_OnTopOfInterpolated(SurveyLine _line, bool isautoModelYaxis)
        {
            // Use the new TEMModelPlotService exclusively
            if (_temModelPlotService != null && _temProjectService != null)
            {
                try
                {
                    string inversionName = GetSelectedInversionName() ?? "Default";
                    int lineNumber = _line.LineNumber;
                    
                    // Requests the 1D models drawn over the interpolated section.
                    PlotModelWithTEMService(inversionName, lineNumber, "Both");
                    return; // Exit early to avoid using legacy service
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error using TEMModelPlotService: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Plots sounding/stacked time-series data (raw or processed) for a station AveragedDataId on a new line.
        /// </summary>
        private async void plotline_data_new(SurveyLine _line)
        {
            if (_temDataPlotService != null && _temProjectService != null)
            {
                // Cleared so selection handlers do not re-trigger a data replot while this one
                // runs.
                plotdatafwr = false; // Prevent feedback loop in selection events

                // Get selected channels from checkboxes
                bool showLM = ((ToggleButton)FindName("LM_CheckBox"))?.IsChecked ?? true;
                // A missing checkbox, or an indeterminate state, falls back to showing LM and HM
                // and hiding Rho.
                bool showHM = ((ToggleButton)FindName("HM_CheckBox"))?.IsChecked ?? true;
                bool showRho = ((ToggleButton)FindName("Rho_CheckBox"))?.IsChecked ?? false;

                int stationsPlotted = 0;
                if (_temDataPlotService != null && _temProjectService != null)
                {
                    try
                    {
                        (DataPlot.Model as OxyPlot.PlotModel)!.Series.Clear();

                        // The return value is kept but not used to gate plotting, because a
                        // station can legitimately read zero volts.
                        double lastv = 0; // some stations legitimately have 0 volts; don't restrict plotting based on this
                        // The data plot is cleared first so stations from the previous line never
                        // mix with this line.
                        lastv = _temDataPlotService.PlotSoundingProfile(
                            DataPlot,
                            _line.LineNumber,
                            showLM,
                            showHM,
                            showRho,
                            showCVAsBars: false,
                            hideDisabled: UserSettings.Instance.HideDisabledPoints);
                    }
                    catch (Exception ex)
                    {
                        // A sounding failure is logged and the model pane is still drawn below.
                        Console.WriteLine($"Sounding data plotting failed: {ex.Message}");
                    }
                }

                // model plot remains default , plot average data in new plotting system
                if (_temModelPlotService != null && _temProjectService != null)
                {
                    try
                    {
                        string inversionName = GetSelectedInversionName() ?? "Default";
                        int lineNumber = _line.LineNumber;

                        // Clear the model plot area first
                        ClearModelPlotSeries();
                        // Invalidated after clearing so the old line disappears even if station
                        // plotting below throws.
                        modelplot.Model.InvalidatePlot(true);
                        colorbarplot.Model.InvalidatePlot(true); 
                        var stations = _temProjectService.GetStationStackData(lineNumber);

                        // The model plot pane is reused to show station stack data when the line
                        // is first selected; models are drawn later by PlotModelWithTEMService.
                        _temDataPlotService.PlotProfileStations(
                            modelplot,
                            lineNumber,
                            showLow: showLM,
                            showHigh: showHM,
                            showRho: showRho,
                            showCV: false, // show using transparency instead simbols
                            showOnlyChannelswithData: false,  //this will cause an error on the claculation of the relative channels... so we want all!
                            colorbyload: false,
                            colorbyselected: true,
                            hideDisabled: UserSettings.Instance.HideDisabledPoints,
                            colorbarPlotForCVI: colorbarplot);

                        modelplot.Model.InvalidatePlot(true);
                        colorbarplot.Model.InvalidatePlot(true); // Force refresh of colorbar plot as well
                        // Returns before the placeholder, so it only appears when the services are
                        // not set up.
                        return; // Exit early to avoid showing placeholder
                    }
                    catch (Exception ex)
                    {

                    }
                }

                // Also reached when station plotting threw, since that exception is swallowed; the
                // placeholder is then not shown.
                return;
            }

            // Fallback if new system is not available

            if (modelplot?.Model != null)
            {
                modelplot.Model.Annotations.Clear();
                modelplot.Model.Series.Clear();
                // Shown only when the data plot or project service is missing, prompting the user
                // to load a database project.
                var placeholder = new OxyPlot.Annotations.TextAnnotation
                {
                    Text = "New Data: Enable services",
                    TextPosition = new DataPoint(0.5, 0.5),
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                    TextColor = OxyPlot.OxyColors.Gray
                };
                modelplot.Model.Annotations.Add(placeholder);
                modelplot.Model.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Plots decays for selected points using the new TEMDataPlotService
        /// </summary>
        /// <param name="selectedDataPoints">Points selected by user</param>
        private void PlotDecaysForSelectedPoints(List<ScatterPoint> selectedDataPoints)
        {
            try
            {
                // Decays need both the plot service and a selected line, since the line number
                // scopes the lookup.
                if (_temDataPlotService == null || selectedLine == null)
                {
                    Console.WriteLine("New plotting system not initialized. Please load project with database first.");
                    return;
                }

                plotdatafwr = false; // Prevent feedback loop in selection events

                // Get selected channels from checkboxes
                bool showLM = ((ToggleButton)FindName("LM_CheckBox"))?.IsChecked ?? true;
                bool showHM = ((ToggleButton)FindName("HM_CheckBox"))?.IsChecked ?? true;
                bool showRho = ((ToggleButton)FindName("Rho_CheckBox"))?.IsChecked ?? false;

                // Determine which data type to use for sounding profile
                bool? useStationData = null; // null = mixed/unknown, false = raw data, true = processed data
                
                // Check if we have a pane-specific setting for this plot
                if (_currentSelectionPlot != null && _paneSettings.TryGetValue(_currentSelectionPlot, out PaneSettings? paneSettings))
                {
                    // A pane-specific data source choice takes precedence over everything else.
                    useStationData = paneSettings.UseStationData;
                }
                
                // Fallback: Determine from selected points if no pane setting
                useStationData ??= _lastSoundingUseStationData;
                
                // If still null, try to determine from selected points (all must be same type)
                if (!useStationData.HasValue)
                {
                    // Points whose Tag is not NewDataPointProperties count as neither raw nor
                    // processed.
                    bool hasRawPoints = selectedDataPoints.Any(p => p.Tag is NewDataPointProperties np && np.IsRawData);
                    bool hasProcessedPoints = selectedDataPoints.Any(p => p.Tag is NewDataPointProperties np && !np.IsRawData);
                    
                    // Only a uniform selection decides the source; a mixed or untagged selection
                    // leaves null for the service default.
                    if (hasRawPoints && !hasProcessedPoints)
                    {
                        useStationData = false; // Use raw data
                    }
                    else if (hasProcessedPoints && !hasRawPoints)
                    {
                        useStationData = true; // Use processed data
                    }
                    // If mixed or no data type info, leave as null to use default
                }

                // Cache selection for later sounding plot refresh (e.g., after save)
                try
                {
                    // Copied so later changes to the caller's list do not alter the cached
                    // selection used for refreshes.
                    _lastSoundingPoints = new List<ScatterPoint>(selectedDataPoints);
                    // Once cached, this value becomes the fallback for later selections without a
                    // pane setting, so the first decision sticks.
                    _lastSoundingUseStationData = useStationData;
                }
                catch { /* best-effort caching */ }

                // Plot the sounding profile - replaces individual decay curves
                _temDataPlotService.PlotSelectedPointsDataAsDecay(selectedLine.LineNumber, selectedDataPoints, DataPlot, showLM, showHM, showRho, useStationData);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in sounding data plotting system: {ex.Message}");
            }
        }

        /// <summary>
        /// Initializes the new TEM data plotting and model plotting services
        /// </summary>
        private void InitializeNewPlottingServices(string databasePath, string projectName)
        {
            // Rebuilds project and plot services for the given database; the database service is
            // reused only when the path is unchanged.
            try
            {
                // Reuse shared service instance when DB path is unchanged
                if (_temDatabaseService == null || _temDatabaseService.DatabasePath != databasePath)
                {
                    // createNewFile false: the database is expected to exist already.
                    _temDatabaseService = new TEMDataBaseService(databasePath, false);
                    // Subscribe to import/load completion to combine UI updates
                    _temDatabaseService.ImportCompletionUI += (summary, fileList) =>
                    {
                        // The event can fire off the UI thread, so status and scale bar updates
                        // are marshalled to the dispatcher.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            string friendly = projectName;

                            if (!string.IsNullOrEmpty(summary))
                            {
                                lastImportSummary = summary;
                                UpdateScaleBar();
                            }
                            string stationsSummary = stationsParsedForCurrentLine > 0
                                ? $" | Stations: {stationsParsedForCurrentLine}"
                                : string.Empty;
                            // Extra spacing is inserted only when the summary is exactly "Imported
                            // from TEM-Fast".
                            UpdateStatusBar($"Data loaded successfully.{(string.Equals(lastImportSummary, "Imported from TEM-Fast") ? "    " : "")}{lastImportSummary}{stationsSummary}");
                        }));
                    };

                    // Attached only when a new database service is created, so handlers are not
                    // stacked on a reused instance.
                    AttachDatabaseErrorHandlers();
                }

                // A new project service is always built, even when the database service is reused,
                // so previously loaded data is discarded.
                _temProjectService = new TEMProjectService(_temDatabaseService);
                AttachProjectServiceHandlers();
                _temDataPlotService = new TEMDataPlotService(_temProjectService);
                _temDataPlotService.ShowDisabledData = ShowDisabledMenuItem?.IsChecked ?? ShowDisabled_CheckBox?.IsChecked ?? true;

                // Initialize the temProject data
                _ = Task.Run(async () => await _temProjectService.LoadProjectDataFromDatabaseAsync());
            }
            catch (Exception ex)
            {
                // On failure all services are nulled so later checks for null treat the new system
                // as unavailable.
                Console.WriteLine($"Failed to initialize new plotting services: {ex.Message}");
                _temDatabaseService = null;
                DetachProjectServiceHandlers();
                _temProjectService = null;
                _temDataPlotService = null;
            }
        }

        /// <summary>
        /// Initializes TEM plotting services asynchronously (moved to background thread).
        /// </summary>
        private async Task InitializeNewPlottingServicesAsync(string databasePath, string projectName)
        {
            // Awaitable variant; unlike the synchronous one, it completes only after project data
            // has loaded, and load exceptions land in the catch below.
            try
            {
                // Create/share database service on background thread
                if (_temDatabaseService == null || _temDatabaseService.DatabasePath != databasePath)
                {
                    _temDatabaseService = new TEMDataBaseService(databasePath, createNewFile: false);

                    _temDatabaseService.ImportCompletionUI += (summary, fileList) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (!string.IsNullOrEmpty(summary))
                            {
                                lastImportSummary = summary;
                                UpdateScaleBar();
                            }
                            string stationsSummary = stationsParsedForCurrentLine > 0
                                ? $" | Stations: {stationsParsedForCurrentLine}"
                                : string.Empty;
                            UpdateStatusBar($"Data loaded successfully.{(string.Equals(lastImportSummary, "Imported from TEM-Fast") ? "    " : "")}{lastImportSummary}{stationsSummary}");
                        }));
                    };

                    AttachDatabaseErrorHandlers();
                }

                _temProjectService = new TEMProjectService(_temDatabaseService);
                AttachProjectServiceHandlers();
                _temDataPlotService = new TEMDataPlotService(_temProjectService);
                _temDataPlotService.ShowDisabledData = ShowDisabledMenuItem?.IsChecked ?? ShowDisabled_CheckBox?.IsChecked ?? true;

                // Kick off project data load (already async internally) on background to avoid UI lock if I/O heavy
                await Task.Run(async () => await _temProjectService.LoadProjectDataFromDatabaseAsync());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to initialize new plotting services: {ex.Message}");
                _temDatabaseService = null;
                DetachProjectServiceHandlers();
                _temProjectService = null;
                _temDataPlotService = null;
            }
        }

        /// <summary>
        /// Clears all series from the model plot view using the new TEMModelPlotService
        /// </summary>
        private void ClearModelPlotSeries()
        {
            // Prefers the model plot service; if it is absent, the older plotting service clears
            // instead.
            try
            {
                if (_temModelPlotService != null)
                {
                    // Use the new TEMModelPlotService to clear models
                    TEMModelPlotService.ClearModelPlots(modelplot, colorbarplot);
                }
                else
                {
                    // Fallback: Use existing plotting service
                    _plottingService.ClearModelPlotSeries(modelplot);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error clearing model plot series: {ex.Message}");
                
                // Last resort fallback - manual clearing
                try
                {
                    // Last resort also removes axes, so whichever plot is drawn next must recreate
                    // them.
                    if (modelplot?.Model != null)
                    {
                        modelplot.Model.Annotations.Clear();
                        modelplot.Model.Series.Clear();
                        modelplot.Model.Axes.Clear();
                        modelplot.InvalidatePlot(true);
                    }
                    
                    if (colorbarplot?.Model != null)
                    {
                        colorbarplot.Model.Annotations.Clear();
                        colorbarplot.Model.Series.Clear();
                        colorbarplot.Model.Axes.Clear();
                        colorbarplot.InvalidatePlot(true);
                    }
                }
                catch (Exception fallbackEx)
                {
                    Console.WriteLine($"Error in fallback clear: {fallbackEx.Message}");
                }
            }
        }

        /// <summary>
        /// Handles line selection changed event to load and display TEM data
        /// </summary>
        private void LineDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Suppressed during selected-data workflow to avoid tempest processing loops
            if (!IsLoaded || _isImportInProgress || _suppressLineSelectionChanged)
                return;

            // Reset plot state for new line
            ClearVerticalLineCanvas();
            // Cleared before the guards below, so selecting an unparsable or unknown line still
            // leaves an empty model plot.
            ClearModelPlotSeries();
            if (InversionName != null)
            {
                InversionName.Text = String.Empty;
            }
            // Reset so the next plot reapplies x-axis padding for the new line's extent.
            _xAxisPaddingApplied = false;

            // Update Data menu checkboxes based on current display mode
            UpdateDataDisplayMenuItems();

            // Get selected line number from dropdown
            if (!(sender is ComboBox comboBox) || comboBox.SelectedItem == null)
                return;

            // The dropdown items are expected to render as the line number.
            if (!int.TryParse(comboBox.SelectedItem.ToString(), out int selectedLineNumber))
                return;

            var lines = _temProjectService?.SurveyLines;
            if (project == null || lines == null || lines.Count == 0)
                return;

            // The null-safe lookup maps null entries to int.MinValue so they never match.
            selectedLine = lines.FirstOrDefault(l => (l?.LineNumber ?? int.MinValue) == selectedLineNumber);
            if (selectedLine == null)
                return;

            // Update all line-dependent plots using the new data model
            plotline_data(selectedLine);
                                
            // Ensure model plot retains sticky manual Y-axis limits after plotting
            RestoreManualYAxisLimits();
            // Run after plotting so the dropdown offers only inversions relevant to the new line.
            UpdateInversionDropdown(true);
            // Update inversion model if available
            Console.WriteLine($"LineDropdown_SelectionChanged: selected line {selectedLineNumber}, inversion count {_temProjectService?.InversionModels?.Count ?? 0}.");
            var selectedInversionName = GetSelectedInversionName();
            if (!String.IsNullOrWhiteSpace(selectedInversionName))
            {
                string normalizedSelection = selectedInversionName.Trim();
                // Names are compared trimmed and case-insensitive, matching the click handlers
                // below.
                bool hasModelsForSelection = _temProjectService?.InversionModels?.Any(m =>
                    m.LineNumber == selectedLineNumber &&
                    string.Equals((m.InversionName ?? string.Empty).Trim(), normalizedSelection, StringComparison.OrdinalIgnoreCase)) == true;

                if (hasModelsForSelection)
                {
                    if (InversionName != null)
                    {
                        InversionName.Text = selectedInversionName;
                    }
                    // An empty mode string is passed here, unlike the "1D", "Interpolated" and
                    // "Both" used elsewhere.
                    PlotModelWithTEMService(selectedInversionName, selectedLineNumber, "");
                }
                else
                {
                    if (InversionName != null)
                    {
                        InversionName.Text = "No Models";
                    }

                    // Clears the station data drawn by plotline_data so no stale content is shown
                    // beside "No Models".
                    ClearModelPlotSeries();
                }
            }

            // Handle Aux mode first - when Aux is active, DEM is disabled
            if (_isAuxMode)
            {
                // Aux mode is active - render Aux plot
                RenderAuxPlot();
            }
            else if (_showOnlineDem)
            {
                // Online Dem series association to reflect the newly selected line.
                var onlineDemPlot = FindName("modelplot") as PlotView;
                // Online DEM is shown only when Aux mode is off; the old series is removed first
                // so only the new line's profile remains.
                if (onlineDemPlot != null)
                {
                    RemoveOnlineDemSeries(onlineDemPlot);
                    AppendOnlineDemSeries(onlineDemPlot, selectedLineNumber);
                }
            }

            // Update scale bar after plots are re-assembled
            UpdateScaleBar();
        }

        /// <summary>
        /// Records the model nearest to a right-click, for the context menu. Ctrl adds to the
        /// selection; without it the selection restarts.
        /// </summary>
        private void Modelplot_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool isCtrlHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (!isCtrlHeld)
            {
                // Only clear right-click selections when Ctrl isn't held (for multi-model selection).
                _modelPlotContextSelections.Clear();
            }

            try
            {
                if (_temProjectService == null || selectedLine == null)
                {
                    return;
                }

                if (!(sender is PlotView plotView))
                {
                    return;
                }

                var plotModel = plotView.Model;
                if (plotModel == null)
                {
                    return;
                }

                // Locate the X axis for coordinate transformation
                var xAxis = plotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                if (xAxis == null)
                {
                    return;
                }

                // Get mouse position relative to the plot view then convert to axis units
                var clickPosition = e.GetPosition(plotView);
                // Converts the click to profile distance in x-axis units so it can be compared
                // with ProfileLocalDistance.
                double clickedX = xAxis.InverseTransform(clickPosition.X);

                // Determine currently selected inversion name from the dropdown
                var selectedInversionName = GetSelectedInversionName();
                if (String.IsNullOrWhiteSpace(selectedInversionName))
                {
                    // Without a selected inversion nothing is captured, and without Ctrl the
                    // selection stays empty.
                    return;
                }

                // Find closest inversion model for this line and inversion name
                var candidateModel = _temProjectService.InversionModels
                    .Where(im => im.LineNumber == selectedLine.LineNumber)
                    .Where(im => string.Equals(
                        (im.InversionName ?? string.Empty).Trim(),
                        (selectedInversionName ?? string.Empty).Trim(),
                        StringComparison.OrdinalIgnoreCase))
                    .OrderBy(im => Math.Abs(im.ProfileLocalDistance - clickedX))
                    .FirstOrDefault();

                // OrderBy over distance picks the nearest model; ties keep the first in source
                // order.
                if (candidateModel == null)
                {
                    return;
                }

                // Fetch the matching station stack data if available
                StationStackData? station = null;
                try
                {
                    var stations = _temProjectService.GetStationStackData(candidateModel.LineNumber);
                    // Station lookup is best effort; a failure still records the model with a null
                    // station.
                    station = stations?.FirstOrDefault(s => s.AveragedDataId == candidateModel.AverageDataID);
                }
                catch (Exception stationEx)
                {
                    Console.WriteLine($"Failed to fetch station for context selection: {stationEx.Message}");
                }

                var candidateKey = BuildModelSelectionKey(candidateModel);
                // Duplicates are detected by key, so a repeated Ctrl+right-click does not add the
                // same model twice.
                int existingIndex = _modelPlotContextSelections.FindIndex(sel => BuildModelSelectionKey(sel.Model) == candidateKey);
                if (existingIndex < 0)
                {
                    _modelPlotContextSelections.Add(new ContextModelSelection(candidateModel, station));
                }
                else if (station != null)
                {
                    // An existing entry is replaced only when a station was found, so a known
                    // station is never overwritten with null.
                    _modelPlotContextSelections[existingIndex] = new ContextModelSelection(candidateModel, station);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to capture model plot context: {ex.Message}");
                // With Ctrl held, earlier selections survive an error.
                if (!isCtrlHeld)
                {
                    _modelPlotContextSelections.Clear();
                }
            }
        }

        /// <summary>
        /// Left-click on the model plot: shows the data fitted by the nearest model of the selected
        /// inversion and sends it to open 1D preview windows.
        /// </summary>
        private void Modelplot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Direct cast: throws if wired to a sender other than a PlotView.
            var plotView = (PlotView)sender;
            var clickPosition = e.GetPosition(plotView);

            // Get the plot model and axes
            var plotModel = plotView.Model;
            var xAxis = plotModel?.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);

            if (xAxis == null) return;

            // Convert screen coordinates to data coordinates
            double clickedX = xAxis.InverseTransform(clickPosition.X);

            // Set true so selection handlers know the data plot now shows model-driven data, the
            // reverse of the flag set by the plotting methods.
            plotdatafwr = true;

            if (selectedDataPoints.Count > 0)
            {
                selectedDataPoints.Clear();
                ClearSelectedDataPointMarkers();
            }

            var DataPlotView = FindName("DataPlot") as PlotView;
            // The data plot is emptied before the lookup, so a click with no nearby model leaves
            // it blank.
            DataPlotView?.Model?.Series.Clear();

            // Find the correct model for this position 
            InversionModel? inversionModel = null;

            if (_temProjectService?.InversionModels != null && selectedLine != null)
            {
                // Get the currently selected inversion name from the ComboBox
                var selectedInversionName = GetSelectedInversionName();
                if (!string.IsNullOrWhiteSpace(selectedInversionName))
                {
                    inversionModel = _temProjectService.InversionModels
                        .Where(im => im.LineNumber == selectedLine.LineNumber)
                        .Where(im => string.Equals(
                            (im.InversionName ?? string.Empty).Trim(),
                            (selectedInversionName ?? string.Empty).Trim(),
                            StringComparison.OrdinalIgnoreCase))
                        .OrderBy(im => Math.Abs(im.ProfileLocalDistance - clickedX))
                        .FirstOrDefault();
                }
            }

            if (inversionModel != null && _temDataPlotService != null)
            {
                // Cleared so code reading closestModel does not reuse a model from an earlier
                // click.
                closestModel = null; // Reset closestModel to avoid stale data
                // Plot interpolated data for the nearest model
                _currentInversionModel = inversionModel;

                // Resolve station for magnetics overlay
                StationStackData? station = null;
                try
                {
                    var stations = _temProjectService?.GetStationStackData(selectedLine.LineNumber);
                    if (stations != null)
                    {
                        station = stations.FirstOrDefault(s => s.AveragedDataId == inversionModel.AverageDataID);
                    }
                }               
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to resolve station for 1D preview: {ex.Message}");
                }

                // Update preview windows via centralized helper
                try
                {
                    // Runs before the data plot is updated; a preview failure is logged and does
                    // not block plotting.
                    TEMImager.Views.Model1DPreviewWindow.AddModelToOpenWindows(inversionModel, station);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Model preview update failed: {ex.Message}");
                }
                
                // Show LM, HM, Rho by default; CV as black envelope
                bool showLM = (FindName("LM_CheckBox") as CheckBox)?.IsChecked ?? true;
                bool showHM = (FindName("HM_CheckBox") as CheckBox)?.IsChecked ?? true;
                bool showRho = (FindName("Rho_CheckBox") as CheckBox)?.IsChecked ?? false;

                // Plot interpolated data
                var DataPlot = FindName("DataPlot") as PlotView;
                if (DataPlot != null)
                {
                    // Argument order here is Rho, LM, HM, unlike the LM, HM, Rho order used by the
                    // other plot calls.
                    _temDataPlotService.PlotInversionData(DataPlot, inversionModel, showRho, showLM, showHM);
                }
            }
            else
            {
                Console.WriteLine("No InversionModel found for the clicked position");
            }
        }
    }
}
