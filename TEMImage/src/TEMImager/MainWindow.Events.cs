/*
 * Import_Click runs a TEM data import from start to finish, beginning with the license gate. It
 * then validates the loaded project and creates any missing database, project and model-plot
 * services, in that order, because each one is built on the one before. It runs
 * InputOutPut.ImportDataWithDialog and sorts the outcome by matching text in the result message.
 * On success it rebuilds the plotting services, refreshes and harmonizes the UI, and records the
 * database in the recent list. The importingORLoadinginProgress flag and the service fields are
 * shared with the rest of MainWindow, and every exit path has to clear the flag.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices.JavaScript;
using System.Runtime.InteropServices.ObjectiveC;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Ookii.Dialogs.Wpf;
using OxyPlot.Axes;
using System.Text.Json.Serialization;
using TEMImager.Views;

namespace TEMImager
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Import data from a selected directory (TEM, CSAMT, FDEM, or MT)
        /// </summary>
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            // License check + disable UI
            if (!_licenseManager.CurrentValidationResult.IsValid ||
                _licenseManager.GetAllowedImportDataTypes().Count == 0)
            {
                // This gate runs before the in-progress flag is set and before the progress window
                // exists, so returning here leaves nothing to clean up.
                UpdateImportDataAvailability();

                MessageBox.Show(
                    _licenseManager.GetImportPermissionMessage(),
                    "Import Disabled",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }
            // Prevent overlapping imports
            importingORLoadinginProgress = true;

            // Create and show the progress window
            SimpleProgressWindow? progressWindow = null;
            // The window is created before the try block, so the outer finally closes it on every
            // path that enters the try, including the early returns.
            progressWindow = new SimpleProgressWindow
            {
                Title = "Importing TEM Data"
            };
            progressWindow.Show();

            // When yieldToUi is true, awaiting Dispatcher.Yield at Background priority lets the
            // progress window repaint before the next step continues on the UI thread.
            async Task ReportProgressAsync(int percentage, string status, bool yieldToUi)
            {
                progressWindow?.Report(percentage, status);
                if (yieldToUi)
                {
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
            }

            try
            {
                // 1) Project presence check – use and populate the project.DbPath (do not hardcode a filename).
                // Report early progress so the UI reflects start
                await ReportProgressAsync(0, "Validating project...", true);
                // A project named "Imported Project" is treated the same as no project. A return
                // inside the try still runs the outer finally but skips the flag reset after it,
                // so each early return clears importingORLoadinginProgress itself.
                if (project == null || string.IsNullOrEmpty(project.ProjectName) || project.ProjectName == "Imported Project" || string.IsNullOrEmpty(project.ProjectPath))
                {
                    progressWindow?.HideProgress();
                    importingORLoadinginProgress = false;
                    UpdateDataDisplayMenuItems();
                    if (MessageBox.Show(
                        "No project is currently loaded. You must load an existing project or create a new project before importing data.\n\nOptions:\nNew Project: Create a new project\n\nWould you like to Create a NEW project now?",
                        "No Project Loaded - Import Data",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // The import does not resume after the new-project flow; the user has to
                        // start the import again.
                        Create_Project_Click(sender, e);
                    }
                    return;
                }

                if (!Directory.Exists(project.ProjectPath))
                {
                    progressWindow?.HideProgress();
                    importingORLoadinginProgress = false;
                    UpdateDataDisplayMenuItems();
                    if (MessageBox.Show(
                        $"Project directory not found: {project.ProjectPath}\n\nThe project path appears to be invalid. Please load a valid project or create a new one.\n\nWould you like to load a different project?",
                        "Invalid Project Path - Import Data",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // As with project creation, the import ends here whatever the load dialog
                        // does.
                        LoadFromDatabase_Click(sender, e);
                    }
                    return;
                }

                // 2) Ensure a database exists and is initialized before import
                await ReportProgressAsync(10, "Initializing database...", true);
                if (!string.IsNullOrEmpty(project?.ProjectPath))
                {
                    // An existing database service is reused; it is only created when none exists
                    // yet.
                    if (_temDatabaseService == null)
                    {
                        // An empty DbPath falls back to the project folder plus the project name
                        // with ".db". For example, ProjectPath D:\Survey and ProjectName Line5
                        // give D:\Survey\Line5.db. The chosen path is then written back to
                        // project.DbPath.
                        var dbPath = !string.IsNullOrEmpty(project.DbPath)
                            ? project.DbPath
                            : Path.Combine(project.ProjectPath ?? string.Empty, (project.ProjectName ?? string.Empty) + ".db");

                        // If DB file doesn't exist, InitializeTemDatabaseAsync will create schema (guarded)
                        project.DbPath = dbPath;
                        _temDatabaseService = new TEMImager.Services.TEMDataBaseService(dbPath);
                        // The handlers are attached before initialization runs, so the new
                        // instance has them from its first operation.
                        AttachDatabaseErrorHandlers();

                        // Task.Run with an async lambda returns the inner task, so awaiting it
                        // waits for schema setup to finish off the UI thread before the project
                        // service is built on top of it.
                        await Task.Run(() => _temDatabaseService.InitializeTemDatabaseAsync());
                    }

                    // 3) Ensure project service is initialized BEFORE import
                    await ReportProgressAsync(15, "Preparing import context...", true);
                    if (_temProjectService == null)
                    {
                        // This relies on _temDatabaseService being non-null, which the step above
                        // guarantees.
                        _temProjectService = new TEMImager.Services.TEMProjectService(_temDatabaseService);
                        AttachProjectServiceHandlers();

                        var existingInfo = await Task.Run(() =>
                            _temDatabaseService.GetProjectInfoAsync(project.ProjectName ?? "Unknown", "TEM"));

                        // Either count above zero means the database already holds data, so that
                        // data is loaded into the project service. Otherwise only ProjectName is
                        // set and the load is skipped.
                        if (existingInfo != null && (existingInfo.TotalRawDataStations > 0 || existingInfo.TotalStationStackData > 0))
                        {
                            //this next block is for the scenario where there may already be data in the db, we need to load that data into the project service
                            await ReportProgressAsync(18, $"Loading existing data: {existingInfo.TotalRawDataStations} raw, {existingInfo.TotalStationStackData} averaged...", true);
                            Console.WriteLine($"Loading existing project data - Raw: {existingInfo.TotalRawDataStations}, Station: {existingInfo.TotalStationStackData}");

                            await Task.Run(() =>
                               _temProjectService.LoadProjectDataAsync(project.ProjectName));
                        }
                        else
                        {
                            Console.WriteLine("Fresh database detected - skipping LoadProjectDataAsync to preserve import tracking");
                            _temProjectService.ProjectName = project.ProjectName;
                        }
                    }
                    //IMPORTANT: Initialize the model plot service when the project service has been initialized
                    if (_temModelPlotService == null && _temProjectService != null)
                    {
                        // The model plot service wraps the current project service and is only
                        // created if none exists.
                        _temModelPlotService = new TEMImager.Services.TEMModelPlotService(_temProjectService);
                        await ReportProgressAsync(22, "Model plotting service initialized", true);
                    }
                }

                await ReportProgressAsync(25, "Starting data import...", true);
                // Import TEM data with progress reporting
                if (_temDatabaseService == null || _temProjectService == null)
                {
                    // This throw is caught by the outer catch, which hides the progress bar and
                    // shows the message.
                    throw new InvalidOperationException("Database or Project service not initialized before import.");
                }

                // The Progress instance is created on the UI thread, so its callback is marshalled
                // back to that thread and can touch progressWindow directly.
                var inputOutput = new InputOutPut(_temDatabaseService, _temProjectService, _licenseManager);
                var progress = new Progress<(int Percentage, string Status)>(update =>
                {
                    progressWindow.Report(update.Percentage, update.Status);
                });

                var importResult = await inputOutput.ImportDataWithDialog(project, null, progress);

                // Show "Finalizing" while we wrap up
                await ReportProgressAsync(40, "Import completed, validating results...", false);

                // Handle different result types
                if (importResult.Message.Contains("No .stb files found"))
                {
                    MessageBox.Show(
                        "No STB file found in the project directory. Please ensure you have a valid STB file for import.",
                        "STB File Not Found",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    importingORLoadinginProgress = false;
                    return;
                }

                if (importResult.Message.Contains("Import cancelled by user"))
                {
                    importingORLoadinginProgress = false;
                    return;
                }

                if (importResult.Message.Contains("Line file contains errors"))
                {
                    MessageBox.Show(
                        importResult.Message,
                        "Line File Errors",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    importingORLoadinginProgress = false;
                    return;
                }

                // The prefix is stripped for display. For example, "wrong instrument type: MT" is
                // shown as "wrong instrument type: MT. Import aborted, Select correct instrument
                // type."
                if (importResult.Message.StartsWith("wrong instrument type"))
                {
                    importingORLoadinginProgress = false;
                    MessageBox.Show(
                        $"wrong instrument type: {importResult.Message.Replace("wrong instrument type: ", "")}. Import aborted, Select correct instrument type.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    progressWindow?.HideProgress();
                    progressWindow?.CloseProgress();
                    return;
                }

                // Here the window is hidden and closed before return; the outer finally then calls
                // CloseProgress again.
                if (importResult.Message.StartsWith("Inconsistent data"))
                {
                    MessageBox.Show(
                        $"Inconsistent data found: {importResult.Message.Replace("Inconsistent data: ", "")}. Import aborted.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    progressWindow?.HideProgress();
                    progressWindow?.CloseProgress();
                    importingORLoadinginProgress = false;
                    UpdateDataDisplayMenuItems();
                    return;
                }

                int importedRecords = importResult.ImportedStationCount;

                // RequiresProjectSetup is checked before Success, so it takes precedence even if
                // Success is also set.
                if (importResult.RequiresProjectSetup)
                {
                    importingORLoadinginProgress = false;
                    UpdateDataDisplayMenuItems();
                    if (MessageBox.Show(
                        $"{importResult.Message}\n\nWould you like to load an existing project now?",
                        "Project Required - Import Data",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Load_Project_Click(sender, e);
                    }
                    return;
                }

                if (importResult.Success)
                {
                    // Post-import processing + final UI sync
                    await ReportProgressAsync(45, "Processing imported data...", true);

                    // Whether the steps in this try succeed or throw, the finally below still
                    // refreshes the data, resets the UI and saves the recent list. An exception
                    // then carries on to the outer catch.
                    try
                    {
                        UpdateLineDropdown();

                        await ReportProgressAsync(55, "Processing data automatically...", true);

                        await ReportProgressAsync(60, "Updating maps and plots...", true);

                        if (!UserSettings.Instance.IsmanualMode)
                        {
                            var temStationCount = project.StationDataList.Count;
                        }

                        await ReportProgressAsync(70, "Saving imported data to database...", true);

                        await ReportProgressAsync(80, "Initializing plotting system...", true);

                        //let's get the plotting system set up after the data is in position
                        if (!string.IsNullOrEmpty(project.DbPath) && !string.IsNullOrEmpty(project.ProjectName))
                        {
                            await InitializeNewPlottingServicesAsync(project.DbPath, project.ProjectName);
                            Console.WriteLine("NEW PLOTTING: Initialized new plotting system after import");
                        }

                        await ReportProgressAsync(95, "Finalizing import...", true);
                    }
                    finally
                    {
                        await ReportProgressAsync(94, "Refreshing project data...", true);

                        // --- FINAL SYNC: recalc & rebuild all displayed data from DB and reset UI ---
                        if (!string.IsNullOrWhiteSpace(project.ProjectName))
                        {
                            // RefreshProjectDataAfterImport rebuilds the displayed data from the
                            // database, after the plotting services have been rebuilt above.
                            await RefreshProjectDataAfterImport(project.ProjectName);
                        }

                        // Reset all lead-dependent UI pieces and recalc flags so tabs show the fresh dataset
                        await HarmonizeUIAfterDataOperation("ImportData", requiresReset: true);

                        // Which instrument type loaded the project?
                        CheckInstrumentTypeAndUpdateUI();

                        await ReportProgressAsync(100, "Import finished", true);

                        // Persist last DB path to MRU on successful import
                        _recentDbManager.AddRecent(project.DbPath);
                        _recentDbManager.Save();

                        progressWindow?.HideProgress();
                    }

                    // Duplicate warnings are dropped and the rest are separated by blank lines.
                    // They are shown only after the progress bar has been hidden.
                    if (importResult.Warnings != null &&
                        importResult.Warnings.Count > 0)
                    {
                        var warningText = string.Join(
                            Environment.NewLine + Environment.NewLine,
                            importResult.Warnings.Distinct());

                        MessageBox.Show(
                            $"Import completed with warnings:{Environment.NewLine}{warningText}",
                            "Import Warnings",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }

                    // On the success path, a "DATA ALREADY IMPORTED" marker, matched
                    // case-insensitively, is shown as information rather than as an error.
                    if (!string.IsNullOrWhiteSpace(importResult.Message) &&
                        importResult.Message.IndexOf("DATA ALREADY IMPORTED", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        MessageBox.Show(
                            importResult.Message,
                            "Data Already Imported",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                else
                {
                    // Handle different result types
                    var details = importResult.Message ?? string.Empty;

                    // On failure, either marker replaces the raw message with fixed guidance text;
                    // any other failure shows the message itself.
                    if (details.IndexOf("DATA ALREADY IMPORTED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        details.IndexOf("No new lines to import", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        MessageBox.Show(
                            "Data already imported. No new lines were detected. " +
                            "If you expect additional data, confirm the line file includes new line numbers.",
                            "No New Data",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        // An empty or whitespace message is replaced with generic text, so the
                        // error dialog is never blank.
                        if (string.IsNullOrWhiteSpace(details))
                        {
                            details = "Import failed with no additional details. Please check the application logs for more information.";
                        }

                        if (importResult.Warnings != null && importResult.Warnings.Count > 0)
                        {
                            details += Environment.NewLine + Environment.NewLine + "Warnings:" + Environment.NewLine +
                                       string.Join(Environment.NewLine + Environment.NewLine, importResult.Warnings.Distinct());
                        }

                        MessageBox.Show(
                            details,
                            "Import Failed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch does not return, so the flag reset and menu refresh after the finally
                // still run after an exception.
                progressWindow?.HideProgress();
                MessageBox.Show($"An unexpected error occurred: {ex.Message}",
                              "Import Error",
                              MessageBoxButton.OK,
                              MessageBoxImage.Error);
            }
            finally
            {
                // CloseProgress runs on every exit from the try, including the early returns.
                progressWindow?.CloseProgress();
            }

            // Allow UI updates again
            importingORLoadinginProgress = false;
            // This is reached only by normal completion or after the catch; the early returns
            // reset the flag themselves.
            UpdateDataDisplayMenuItems();
        }

        /// <summary>
        /// An existing database service is kept only if its DatabasePath equals databasePath. The
        /// project, data-plot and model-plot services are always rebuilt before the project data is
        /// loaded. Any exception leaves all four service fields null instead of partly built.
        /// </summary>
        private async Task InitializeNewPlottingServicesAsync(string databasePath, string projectName)
        {
            //initializer new tem show project plotting services
            try
            {
                if (_temDatabaseService == null || _temDatabaseService.DatabasePath != databasePath)
                {
                    _temDatabaseService = new TEMImager.Services.TEMDataBaseService(databasePath);
                    AttachDatabaseErrorHandlers();
                }

                _temProjectService = new TEMImager.Services.TEMProjectService(_temDatabaseService);
                AttachProjectServiceHandlers();

                _temDataPlotService = new TEMImager.Services.TEMDataPlotService(_temProjectService);
                // IsChecked is a nullable bool, so a missing control or an indeterminate state
                // falls through: first to the checkbox, then to true.
                _temDataPlotService.ShowDisabledData = ShowDisabledMenuItem?.IsChecked ??
                                                       ShowDisabled_CheckBox?.IsChecked ?? true;

                _temModelPlotService = new TEMImager.Services.TEMModelPlotService(_temProjectService);

                // Data is loaded only after both plot services exist, so both share this same
                // project service instance.
                await _temProjectService.LoadProjectDataAsync(projectName);

                Console.WriteLine($"New plotting system initialized for project: {projectName}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to initialize new plotting services: {ex.Message}");
                _temDatabaseService = null;

                // Handlers are detached before the field is cleared, while the instance being
                // dropped can still be reached.
                DetachProjectServiceHandlers();
                _temProjectService = null;

                _temDataPlotService = null;
                _temModelPlotService = null;
            }
        }
    }
}
