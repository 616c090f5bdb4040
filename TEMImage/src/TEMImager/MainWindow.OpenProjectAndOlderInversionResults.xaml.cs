/*
 * Opens a project folder chosen by the user and builds a database service over the project.db file
 * inside it, then loads settings, fills the line dropdown, plots the first survey line and sets up
 * the plotting services. Separately, it turns an inversion output into InversionModel records by
 * matching each model position to station stack data on its line. It saves those records, reloads
 * project data and then calls RefreshUIAfterInversion. That refresh selects an inverted line and
 * the new inversion, and invokes their selection handlers directly while suppression flags are
 * set. Opening errors go to a message box, processing errors are logged and rethrown, and refresh
 * errors fall back to re-plotting the current line.
 */
using Mapsui.UI.Wpf;
using Ookii.Dialogs.Wpf;
using OxyPlot.SkiaSharp.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using TEMImager.Helper;
using TEMImager.Services;
using ComboBox = System.Windows.Controls.ComboBox;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using Window = System.Windows.Window;
namespace TEMImager
{
    public partial class MainWindow : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
    {
        private async void OpenProject_Click(object sender, RoutedEventArgs e)
        {
            // Clearing and resetting happen before the dialog opens, so cancelling the dialog
            // still leaves the previous project's data cleared and the UI reset.
            ClearProjectData();
            ResetUiForFreshProject();
            VistaFolderBrowserDialog fol = new VistaFolderBrowserDialog();
            fol.Description = "Select the Project Folder";
            fol.UseDescriptionForTitle = true;
            bool? result = fol.ShowDialog();
            // ShowDialog returns a nullable bool; both null and false mean no folder was chosen.
            if (result != true)
            {
                return;
            }
            string projectFolder = fol.SelectedPath;
            project.ProjectPath = projectFolder;
            // The project name is the last segment of the folder path, e.g. a folder Surveys/SiteA
            // gives the name "SiteA".
            project.ProjectName = Path.GetFileName(projectFolder);
            try
            {
                // The database file has a fixed name inside the chosen folder, so every project
                // folder is expected to hold its own project.db.
                string dbPath = Path.Combine(projectFolder, "project.db");
                this.project.DbPath = dbPath;
                this._temDatabaseService = new TEMImager.Services.TEMDataBaseService(dbPath, false);
                // Error handlers are attached right after the service is created and before the
                // database is initialised.
                this.AttachDatabaseErrorHandlers();
                // Each awaited delay returns control to the dispatcher between stages; together
                // they add 1.5 seconds to every successful open (five waits of 200 ms and one of
                // 500 ms).
                await Task.Delay(200);
                await this._temDatabaseService.InitializeTemDatabaseAsync();
                this.LoadUserSettings();
                // The field is taken from UserSettings.Instance only after LoadUserSettings has
                // run.
                this.userSettings = UserSettings.Instance;
                await Task.Delay(200);
                // ProjectPath was set from the dialog's selected path above, so this branch is
                // skipped only when that path is empty.
                if (!string.IsNullOrEmpty(project.ProjectPath))
                {
                    SetProjectNameDisplay(project.ProjectName);
                    this.UpdateLineDropdown();
                }
                await Task.Delay(200);
                // _temProjectService is not assigned in this method, so the first line is plotted
                // only if the service already exists, has at least one survey line, and the
                // dropdown has items.
                if (_temProjectService != null && _temProjectService.SurveyLines.Any())
                {
                    if (this.FindName("LineDropdown") is ComboBox lineComboBox && lineComboBox.Items.Count > 0)
                    {
                        lineComboBox.SelectedIndex = 0;
                        plotline_data(_temProjectService.SurveyLines.First());
                    }
                }
                await Task.Delay(200);
                if (!string.IsNullOrEmpty(project.ProjectName) && _temDatabaseService != null)
                {
                    // The plotting services are built from the same database path and project name
                    // as the database service.
                    InitializeNewPlottingServices(dbPath, project.ProjectName);
                }
                CheckInstrumentTypeAndUpdateUI();
                await Task.Delay(200);
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception from leaving this async void handler, where it
                // would be rethrown on the dispatcher rather than reach any caller.
                MessageBox.Show($"Error loading project: {ex.Message}", "Loading Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }
        /// <summary>
        /// Each model position must carry at least three XYZ values and a non-null Model_result;
        /// lineNumbers is used only for logging and for choosing which line to show afterwards.
        /// </summary>
        private async Task ProcessInversionResults(Lupus_Output inversionResult, bool copyRunFolderSelected, List<int> lineNumbers)
        {
            // A null or empty position list ends the method with a warning, before any inversion
            // settings are recorded.
            if (inversionResult?.Inversion_Result?.Model_position == null || !inversionResult.Inversion_Result.Model_position.Any())
            {
                MessageBox.Show("No inversion results received.", "No Results", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                string constraint = UserSettings.Instance?.InverseSettings?.InversionConstraint;
                string prefix = InversionNameHelper.DeterminePrefix(constraint);
                string manualNameRaw = UserSettings.Instance?.InverseSettings?.LastInversionName?.Trim();
                string manualName = manualNameRaw;
                // An invalid manual name is blanked, so the timestamped name below is used
                // instead.
                if (!InversionNameHelper.IsValidManualName(manualName, false))
                {
                    manualName = string.Empty;
                }
                List<InversionModel> newInversionModels = new List<InversionModel>();
                // Without a valid manual name the name is the prefix, an underscore and a local
                // timestamp, e.g. prefix P gives P_ followed by eight date digits, an underscore
                // and six time digits.
                string inversionName = string.IsNullOrWhiteSpace(manualName) ? $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}" : manualName;
                // Persist the settings used for this run before moving on (ensures UI edits travel with the results)
                try
                {
                    // The settings snapshot is recorded under the final inversion name; a failure
                    // here is only logged, so the results are still stored.
                    UserSettings.Instance.RecordInversionSettings(inversionName, copyRunFolderSelected);
                    this.SaveUserSettings();
                }
                catch (Exception settingsEx)
                {
                    Console.WriteLine($"Failed to persist inversion settings snapshot: {settingsEx.Message}");
                }
                new LatLngUTMConverter("WGS 84");
                foreach (var modelPosition in inversionResult.Inversion_Result.Model_position)
                {
                    // If there is no project service, every position is skipped and nothing is
                    // saved, without any message to the user.
                    if (this._temProjectService != null)
                    {
                        // StaNum is matched against AveragedDataId within the position's line;
                        // positions with no match are logged and skipped, so fewer models than
                        // positions may be stored.
                        var correspondingStationData = this._temProjectService.GetStationStackData(modelPosition.LineNum).FirstOrDefault(s => s.AveragedDataId == modelPosition.StaNum);
                        if (correspondingStationData == null)
                        {
                            Console.WriteLine($"Warning: No station data found for line {modelPosition.LineNum}, station {modelPosition.StaNum}. Skipping.");
                            continue;
                        }
                        // UTMz and Elevation both take the third XYZ value, missing latitude or
                        // longitude become 0, and null resistivity or thickness lists become empty
                        // arrays.
                        InversionModel inversionModel = new InversionModel
                        {
                            InversionName = inversionName,
                            LineNumber = modelPosition.LineNum,
                            AverageDataID = correspondingStationData.AveragedDataId,
                            UTMx = modelPosition.XYZ[0],
                            UTMy = modelPosition.XYZ[1],
                            UTMz = modelPosition.XYZ[2],
                            Elevation = modelPosition.XYZ[2],
                            Latitude = correspondingStationData.Latitude ?? 0,
                            Longitude = correspondingStationData.Longitude ?? 0,
                            DOI = modelPosition.DOI,
                            DataFit = modelPosition.DataFit,
                            ProfileLocalDistance = correspondingStationData.ProfileDistance,
                            Datasets = CreateInvertedDatasets(modelPosition.DataSet),
                            Resistivity = modelPosition.Model_result.Res?.ToArray() ?? Array.Empty<double>(),
                            Thickness = modelPosition.Model_result.Thk?.ToArray() ?? Array.Empty<double>()
                        };
                        newInversionModels.Add(inversionModel);
                    }
                }
                if (this._temProjectService != null && newInversionModels.Any())
                {
                    // Models are added to the service in memory first and then persisted; a failed
                    // save only warns, and the reload and UI refresh still run.
                    this._temProjectService.AddInversionModelRange(newInversionModels);
                    var saved = await this._temProjectService.SaveInversionModelsToDatabaseAsync();
                    if (!saved)
                    {
                        MessageBox.Show("Inversion finished but saving models to the database failed. If this is a new project, please ensure the database was initialized.", "Inversion Save Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    Console.WriteLine($"Stored {newInversionModels.Count} inversion models for lines: {string.Join(", ", lineNumbers)}");
                    // Project data is reloaded after the save so that the dropdowns and plots
                    // rebuilt in RefreshUIAfterInversion read the freshly loaded data.
                    await this._temProjectService.LoadProjectDataAsync(this._temProjectService.ProjectName);
                    Console.WriteLine("Inversion models saved to database and project data refreshed");
                    await this.RefreshUIAfterInversion(inversionName, lineNumbers);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing inversion results: {ex.Message}");
                // The exception is logged and rethrown, so the caller sees the failure.
                throw;
            }
        }
        /// <summary>
        /// Steps are wrapped in their own try blocks so that one failing control does not stop the
        /// rest; anything that escapes goes to the fallback at the end.
        /// </summary>
        private async Task RefreshUIAfterInversion(string inversionName, List<int> lineNumbers)
        {
            try
            {
                Console.WriteLine($"Starting comprehensive UI refresh after inversion: {inversionName}");
                try
                {
                    // Ensure plotview is visible and in the correct mode
                    RadioButton auxRadio = FindName("AuxModeRadio") as RadioButton;
                    RadioButton modelRadio = FindName("ModelModeRadio") as RadioButton;

                    // If aux mode is active, checking the model radio button hands the switch to
                    // that button's handlers; when the button is not found, the flag and the panel
                    // visibilities are set by hand instead.
                    if (this._isAuxMode || (auxRadio != null && auxRadio.IsChecked == true))
                    {
                        if (modelRadio != null)
                        {
                            modelRadio.IsChecked = true;
                        }
                        else
                        {
                            // Fallback manually toggle visibility
                            this._isAuxMode = false;
                            StackPanel auxP = FindName("AuxToolbarPanel") as StackPanel;
                            if (auxP != null) auxP.Visibility = Visibility.Collapsed;
                            PlotView plotV = FindName("colorbarplot") as PlotView;
                            if (plotV != null) plotV.Visibility = Visibility.Visible;
                        }
                    }
                }
                catch { }

                // First, update the inversion dropdown with new inversions
                UpdateInversionDropdown(showAll: false);
                // Ensure line dropdown shows an inverted line
                var lineComboBox = FindName("LineDropdown") as ComboBox;
                if (lineComboBox != null && !(this.selectedLine != null && lineNumbers.Contains(this.selectedLine.LineNumber)) && lineNumbers != null && lineNumbers.Count > 0)
                {
                    // Temporarily suppress the line selection handler while we set the dropdown programmatically
                    try { this._suppressLineSelectionChanged = true; } catch { }
                    int newLineNum = lineNumbers[0];
                    // Items are matched as strings, so the dropdown is expected to hold line
                    // numbers as text.
                    lineComboBox.SelectedItem = newLineNum.ToString();
                    // Ensure selectedLine matches the newly chosen dropdown item (do not rely on SelectionChanged)
                    try { this.selectedLine = this._temProjectService?.SurveyLines?.FirstOrDefault(l => l.LineNumber == newLineNum); } catch { }
                    try
                    {
                        // Manually invoke the existing handler so it performs same logic it would on a user selection
                        try
                        {
                            // The handler receives empty added and removed lists, so it must rely
                            // on selectedLine and the combo box state rather than on the event
                            // arguments.
                            this.LineDropdown_SelectionChanged(lineComboBox, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, new object[] { }, new object[] { }));
                        }
                        catch (Exception exHandler)
                        {
                            Console.WriteLine($"Error triggering LineDropdown_SelectionChanged: {exHandler.Message}");
                        }
                    }
                    finally { this._suppressLineSelectionChanged = false; }
                    Console.WriteLine($"Switched selection to inverted line {newLineNum}");
                }
                // Ensure inversion dropdown selects the newly created inversion and manually trigger the handler
                var invComboBox = FindName("InversionDropdown") as ComboBox;
                // The option lookup runs after the dropdown rebuild above; a null name skips the
                // lookup.
                InversionOption newInvOption = inversionName != null ? this.FindOptionByName(inversionName) : null;
                if (invComboBox != null && newInvOption != null)
                {
                    // The flag covers only the assignment; the handler call below runs with the
                    // flag cleared and receives the new option as the added item.
                    this._suppressInversionSelectionChanged = true;
                    invComboBox.SelectedItem = newInvOption;
                    this._suppressInversionSelectionChanged = false;
                    // Update the inversion label
                    Label inversionLabel = FindName("InversionName") as Label;
                    if (inversionLabel != null)
                    {
                        inversionLabel.Content = inversionName;
                    }
                    // MANUALLY TRIGGER the inversion selection changed handler
                    try
                    {
                        var args = new SelectionChangedEventArgs(
                            Selector.SelectionChangedEvent,
                            Array.Empty<object>(),
                            new object[] { newInvOption }
                        );
                        this.InversionDropdown_SelectionChanged(invComboBox, args);
                        Console.WriteLine($"Manually triggered InversionDropdown_SelectionChanged for '{inversionName}'");
                    }
                    catch (Exception handlerEx)
                    {
                        Console.WriteLine($"Error triggering InversionDropdown_SelectionChanged: {handlerEx.Message}");
                    }
                }
                // Refresh plot data for the current line with new inversion
                if (this.selectedLine != null && lineNumbers.Contains(this.selectedLine.LineNumber))
                {
                    if (this._temDataPlotService != null)
                    {
                        // Force refresh of profile plots as well
                        PlotView lmPlotView = FindName("LM_Plotview") as PlotView;
                        PlotView hmPlotView = FindName("HM_Plotview") as PlotView;
                        bool profileUpdated = false;
                        if (lmPlotView != null)
                        {
                            RefreshPane(lmPlotView);
                            profileUpdated = true;
                        }
                        if (hmPlotView != null)
                        {
                            RefreshPane(hmPlotView);
                            profileUpdated = true;
                        }
                        if (profileUpdated)
                        {
                            Console.WriteLine($"Profile plots refreshed for line {this.selectedLine.LineNumber}");
                        }
                    }
                    // Initialize the new model plot service if it doesn't exist
                    if (this._temModelPlotService == null && this._temProjectService != null)
                    {
                        this._temModelPlotService = new TEMImager.Services.TEMModelPlotService(this._temProjectService);
                    }
                    // Use the new TEM Model Plot Service
                    if (this._temModelPlotService != null)
                    {
                        try
                        {
                            Console.WriteLine($"Plotting model for inversion '{inversionName}' on line {this.selectedLine.LineNumber}");
                            // If this throws, the catch falls back to
                            // UpdateModelPlotWithCurrentSettings with the current auto Y-axis
                            // setting.
                            PlotModelWithTEMService(inversionName, this.selectedLine.LineNumber, "");
                        }
                        catch (Exception modelEx)
                        {
                            Console.WriteLine($"Error plotting model directly: {modelEx.Message}");
                            // Fallback to the standard approach
                            UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
                        }
                    }
                    else
                    {
                        // Standard approach
                        UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
                    }
                    // Highlight the current line's markers on the map
                    var mapControl = FindName("Map_window") as MapControl;
                    if (mapControl != null && this._temProjectService != null)
                    {
                        // zoomlevelset is passed by reference, so the helper can change the stored
                        // zoom state.
                        MapHelper.HighlightCurrentLineMarkers(mapControl, this.selectedLine, ref zoomlevelset, this._temProjectService, isAutoCentreEnabled);
                    }
                }
                // Initialize pane settings to ensure HM/LM are correctly configured
                try
                {
                    // Pane settings are reinitialised and both profile panes refreshed again
                    // whether or not the line branch above ran; errors here are ignored.
                    InitializePaneSettings();
                    // Refresh both plots to make sure they have proper settings
                    PlotView lmPlot = FindName("LM_Plotview") as PlotView;
                    PlotView hmPlot = FindName("HM_Plotview") as PlotView;
                    if (lmPlot != null) RefreshPane(lmPlot);
                    if (hmPlot != null) RefreshPane(hmPlot);
                }
                catch { }
                Console.WriteLine("UI refresh after inversion completed successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during UI refresh after inversion: {ex.Message}");
                // As a fallback, at least try to refresh the dropdown and current selection
                try
                {
                    // The fallback rebuilds the dropdown and replots whatever line is selected,
                    // without selecting the new inversion.
                    UpdateInversionDropdown(showAll: false);
                    if (selectedLine != null)
                    {
                        plotline_data(selectedLine);
                        UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
                    }
                }
                catch (Exception fallbackEx)
                {
                    Console.WriteLine($"Fallback refresh also failed: {fallbackEx.Message}");
                }
            }
        }
    }
}
