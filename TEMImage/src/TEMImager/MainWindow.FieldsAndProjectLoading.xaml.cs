/*
 * Holds the main window's shared state and runs its startup and project lifecycle: construction,
 * the license gate, the title version, loading a project from a SQLite file, creating a new
 * project file and saving. The constructor builds services, sets the DataContext, builds the XAML
 * and then wires handlers to the named controls, which exist only after InitializeComponent.
 * Loaded runs the license check once; later license status changes are marshalled to the UI thread
 * and may reopen the license dialog or shut the application down. Loading swaps in a new database
 * service, verifies the schema and project, then clears and rebuilds the UI. Saving can first
 * reprocess the lines recorded in ChangedLineNumbers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Data.SQLite;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.EventArgsConverters;
using OxyPlot.Series;
using OxyPlot.Wpf;
using TEMImager.Commands;
using TEMImager.Helper;
using TEMImager.Services;
using TEMImage_Beta.Processing;
using TEMImager.Views;
using System.ComponentModel;
using OxyPlot.Axes;
using TEMImager.Managers;

using Path = System.IO.Path;
using OxyPlot.SkiaSharp.Wpf;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.Projections;
using Mapsui.UI.Wpf;
using Mapsui.Providers;
using Mapsui.Tiling.Layers;
using Mapsui.Tiling.Fetcher;
using Mapsui.Tiling;
using Mapsui.Styles.Thematics;
using NetTopologySuite.Geometries;
using BruTile;
using BruTile.Cache;
using BruTile.Predefined;
using BruTile.Web;
using BruTile.Wms;
using BruTile.Web.StyleParser;
using BruTile.Extensions;
using BruTile.MbTiles;
using BruTile.FileSystem;
using TEMImage_Beta;
using MapProviders;
using Mapsui.Fetcher;
using static System.Runtime.InteropServices.JavaScript.JSType;
using System.Security.Cryptography;
using static System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Color = OxyPlot.OxyColor;    // maps the unqualified identifier `Color` → OxyColor
using Size = System.Windows.Size;   // since you want WPF’s Size in that case

using LinearAxis = OxyPlot.Axes.LinearAxis;

using DashStyle = OxyPlot.GraphStyles.DashStyle;
using Brushes = System.Windows.Media.Brushes;
using FontStyle = OxyPlot.FontStyle;
using Image = System.Drawing.Image;
using System.Windows.Media.TextFormatting;
using Mapsui.Logging;
using OxyPlot.Axes;
using System.Net.Http;
using System.Security;
using System.Security.Policy;
using SkiaSharp;
using static Mapsui.UI.Wpf.MapControl;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using TEMImager.Views.Recent;
using System.Text.Json;
using System.Windows.Forms;
using Cursors = System.Windows.Input.Cursors;
using RadioButton = System.Windows.Controls.RadioButton;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using TreeView = System.Windows.Controls.TreeView;
using Application = System.Windows.Application;
using ListView = System.Windows.Controls.ListView;
using MenuItem = System.Windows.Controls.MenuItem;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TEMImage_Beta.Properties;
using System.Windows.Media.Effects;
using TEMImager.Dialogs;
using Mapsui.UI;
using Ookii.Dialogs.Wpf;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.IO.CoordinateSystems;
using BruTile.Predefined;
using OxyPlot.Wpf.Shared;
using TEMImager.Commands.Processing;
using System.Net.Http.Json;

namespace TEMImager
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The constructor replaces this initial instance, and its MapProviders collection becomes
        /// MapProvidersList.
        /// </summary>
        public MapProviders.MapProviderManager mapProviderManager = new MapProviders.MapProviderManager();

        /// <summary>
        /// Auto-property with no change notification. The constructor assigns it before
        /// InitializeComponent, so the XAML bindings see the manager's collection when they first
        /// resolve.
        /// </summary>
        public ObservableCollection<MapProviderEntry> MapProvidersList { get; set; } =
            new ObservableCollection<MapProviderEntry>();
        private RouteHelper routeHelper = new RouteHelper();
        private bool isAutoCentreEnabled = true; // kept in sync with the View menu check

        //all our Globals        
        private readonly IDemService _demService = new DemService();
        /// <summary>
        /// Online elevation lookups. Their samples are cached per survey line number in the
        /// dictionary below, and the line numbers are also kept in the list after it.
        /// </summary>
        private readonly ElevationService _onlineElevationService = new ElevationService();
        private readonly Dictionary<int, List<AuxOnlineDemSample>> _onlineDemSamplesByLine = new();
        private readonly List<int> _onlineDemLineList = new();
        /// <summary>
        /// Placeholder project until a database load or a project creation replaces it with one
        /// built from the chosen file.
        /// </summary>
        private Project project = new Project { ProjectName = "Imported Project" };
        private bool isautoModelYaxis = true;
        /// <summary>
        /// Line numbers whose raw data changed but has not been reprocessed. The set collapses
        /// duplicates, so Count is the number of distinct lines reported by the save prompt.
        /// </summary>
        private HashSet<int> ChangedLineNumbers = new HashSet<int>();
        /// <summary>
        /// The manual Y-axis flag and its min and max are kept per PlotView instance, so each plot
        /// pane keeps its own axis range.
        /// </summary>
        private readonly Dictionary<PlotView, bool> _isDataYAxisManualPerPlot = new();
        private readonly Dictionary<PlotView, double> _dataYAxisMinPerPlot = new();
        private readonly Dictionary<PlotView, double> _dataYAxisMaxPerPlot = new();
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp.
        /// </summary>
        private DateTime lastUpdate = DateTime.MinValue;
        /// <summary>
        /// Readonly and bound to InversionDropdown in the constructor, so the dropdown follows
        /// changes to this same collection's contents.
        /// </summary>
        private readonly ObservableCollection<InversionOption> _inversionOptions = new();
        /// <summary>
        /// Rectangle annotations of the last selection, grouped per PlotModel.
        /// </summary>
        private readonly Dictionary<PlotModel, List<RectangleAnnotation>> lastSelectionRectangles = new Dictionary<PlotModel, List<RectangleAnnotation>>();
        /// <summary>
        /// Selection overlays are tracked per PlotView. Each entry links a canvas and its drawn
        /// rectangle to that view's selection bounds in data coordinates.
        /// </summary>
        private readonly Dictionary<PlotView, Rectangle> _selectionCanvasRectangles = new();
        private readonly Dictionary<PlotView, Canvas> _selectionCanvases = new();
        private readonly Dictionary<PlotView, (double MinX, double MaxX, double MinY, double MaxY)> _selectionCoordinates = new();
        private readonly Dictionary<PlotView, List<(double MinX, double MaxX, double MinY, double MaxY)>> _selectionBoundsByView = new();
        /// <summary>
        /// Plot service built with its default configuration when the window is constructed.
        /// </summary>
        TEMDataPlotService _temDataPlotService = TEMDataPlotService.CreateDefault();
        bool _useNewPlottingSystem = true; // Enable new plotting system
        List<ScatterPoint> selectedDataPoints = new List<ScatterPoint>();
        /// <summary>
        /// Selected scatter points per PlotView, separate from the shared selectedDataPoints list
        /// above.
        /// </summary>
        private readonly Dictionary<PlotView, List<ScatterPoint>> _selectedPointsByPlot = new();
        List<ScatterPoint> _lastSoundingPoints = new();
        /// <summary>
        /// Captures the settings singleton. The database load path reads it again after
        /// LoadUserSettings.
        /// </summary>
        private UserSettings userSettings = UserSettings.Instance;

        // Context-menu state for Model Plot - holds the bounds of the last left-click selection
        private readonly List<ContextModelSelection> _modelPlotContextSelections = new();

        // Recent databases persistence
        private readonly RecentDatabasesManager _recentDbManager = new RecentDatabasesManager();

        // Raw data cache, keyed by line number
        private Dictionary<int, RawLineData> _rawLineDataCache = new();

        // Per-pane manual Y-axis settings
        private readonly Dictionary<PlotView, PaneSettings> _paneSettings = new();

        // Per-Aux-Data-pane manual Y-axis overrides (right-click -> Manually Control Axis Scales)
        private readonly Dictionary<int, (double Min, double Max)> _auxYAxisOverrides = new();

        /// <summary>
        /// Backing field for the UI-enabled state, true at construction.
        /// </summary>
        private bool _isUiEnabled = true;

        /// <summary>
        /// Backing field for the busy text, empty while no operation is running.
        /// </summary>
        private string _busyMessage = string.Empty;

        /// <summary>
        /// Order matters here: services and DataContext come before InitializeComponent, and every
        /// handler on a named control (InversionDropdown, modelplot, DataPlot, Map_window,
        /// MapDataTabControl) is attached after it, when those elements exist.
        /// </summary>
        public MainWindow()
        {
            _plottingService = new PlottingService();
            // Reads the persisted recent-database list before any UI is built.
            _recentDbManager.Load();

            // License bootstrap runs after the window has rendered so it can own its prompt correctly.
            _licenseManager = new LicenseManager();
            // StatusChanged may be raised from a non-UI thread. The handler marshals it before
            // touching controls.
            _licenseManager.StatusChanged += LicenseManager_StatusChanged;
            // OnClosingAsync runs when the window starts to close.
            Closing += OnClosingAsync;

            // Default TEM services are set up before the map providers and the XAML.
            InitializeDefaultTEMServices();

            mapProviderManager = new MapProviders.MapProviderManager();
            // The window exposes the manager's own collection rather than a copy of its entries.
            MapProvidersList = mapProviderManager.MapProviders;

            // Set before InitializeComponent so bindings created while the XAML loads resolve
            // against this window.
            DataContext = this; // Set DataContext for data binding

            // Builds the XAML tree. Named controls used below are null before this call.
            InitializeComponent();

            // Static bus events. The window also subscribes to its own Closed event just after.
            TEMImager.Helper.PlotDisplaySettingsBus.SettingsChanged += OnPlotDisplaySettingsChanged;
            TEMImager.Helper.PlotDisplaySettingsBus.PersistRequested += OnPlotDisplayPersistRequested;
            Closed += MainWindow_Closed;

            // Puts the entry assembly's version into the title bar.
            InitializeMainWindowTitle();
            // Refreshes import availability. Loaded and the license handlers call it again once
            // the license state is known.
            UpdateImportDataAvailability();

            // Initialize data collections and bind Inversion dropdown
            
            if (InversionDropdown != null)
            {
                // Null-checked, so a layout without InversionDropdown still constructs.
                InversionDropdown.ItemsSource = _inversionOptions;
            }

            // Sets up per-pane settings before the plot models are created further down.
            InitializePaneSettings();

            // The docking service works on MapDataTabControl, which exists only after
            // InitializeComponent. Its three events are routed to this window.
            this._windowDockingService = new WindowDockingService(this.MapDataTabControl);
            _windowDockingService.WindowStateChanged += OnWindowStateChanged;
            _windowDockingService.WindowDocked += OnWindowDocked;
            _windowDockingService.WindowUndocked += OnWindowUndocked;

            // The Mapsui map is initialised before the handlers that read Map_window are attached
            // below.
            InitializeMapsuiMap();
            // An empty SurveyLine gives the mouse and key handlers a non-null line before any data
            // is loaded.
            selectedLine = new SurveyLine();
            // Attach mouse event handlers
            modelplot.MouseMove += Modelplot_MouseMove;
            // modelplot reuses the live-GPS mouse-leave handler rather than a handler of its own.
            modelplot.MouseLeave += LiveGpsSourcePlot_MouseLeave;
            // The right-button handler uses the tunnelling Preview event, so it runs before the
            // PlotView's own bubbling handling of that click.
            modelplot.MouseLeftButtonDown += Modelplot_MouseLeftButtonDown;
            modelplot.PreviewMouseRightButtonDown += Modelplot_PreviewMouseRightButtonDown;

            // Attach key event handler to main window
            PreviewKeyDown += MainWindow_KeyDown;

            // Hide Live-GPS flash marker when user leaves the field/app
            Deactivated += Window_Deactivated_HideLiveGps;
            // Both losing activation and losing keyboard focus hide the live-GPS marker.
            LostKeyboardFocus += Window_LostKeyboardFocus_HideLiveGps;


            // Attach event handlers for PlotView double-click     
            DataPlot.MouseDoubleClick += DataPlot_MouseDoubleClick;
            // Both profile plots share one double-click handler, which tells them apart by its
            // sender.
            LM_Plotview.MouseDoubleClick += ProfilePlot_MouseDoubleClick;
            HM_Plotview.MouseDoubleClick += ProfilePlot_MouseDoubleClick;
            // Initialize the plot models
            InitializePlotModels();
            // Runs after InitializePlotModels.
            InitializeVerticalLineCanvas();

            // Map clicks and Mapsui Info events are handled separately.
            Map_window.MouseLeftButtonDown += Map_window_MouseLeftButtonDown;
            Map_window.Info += Map_window_Info;

            // Any failure subscribing to the provider bus or applying its current provider is
            // swallowed, so startup continues with the map's default provider.
            try
            {
                MapProviderBus.ProviderChanged += OnGlobalMapProviderChanged;
                // Current is nullable. When it has a value, that provider and style are applied
                // quietly, without user-facing notices.
                var cur = MapProviderBus.Current;
                if (cur.HasValue)
                    TrySetMapsuiProvider(cur.Value.Provider, cur.Value.Style, quiet: true);
            }
            catch { /* optional */ }

            // Button states are set once all controls and services above exist.
            UpdateButtonStates();
            // The window starts with no pending raw changes, whatever the setup calls above may
            // have recorded.
            ChangedLineNumbers.Clear();
            HasPendingRawDataChanges = false;
            // Subscribed last, so Loaded sees a fully wired window.
            this.Loaded += MainWindow_Loaded;
            
        }

        /// <summary>
        /// Async void event handler. WPF can raise Loaded more than once, so the flag makes the
        /// license check run only the first time.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // A second Loaded event does nothing.
            if (_licenseStartupCheckStarted)
            {
                return;
            }

            // Set before the await, so a Loaded raised while the check is pending returns at the
            // guard instead of starting a second check.
            _licenseStartupCheckStarted = true;

            // A false result means no valid license was obtained, and the application shuts down
            // without the menu refreshes below.
            if (!await _licenseManager.EnsureLicenseForStartupAsync(this))
            {
                Application.Current.Shutdown();
                return;
            }

            // Import availability, menu checks and legend sizes are refreshed only after the
            // license gate passes.
            UpdateImportDataAvailability();
            UpdateDataDisplayMenuItems(); // ensure Data Display mode is reflected in View menu
            UpdateAutoCentreMenuItems();  // reflect current auto-centre state in View menu
            UpdateMapLegendSizes();       // make legend swatches match the global font
        }

        /// <summary>
        /// Dispatcher.CheckAccess is false off the UI thread. BeginInvoke then queues the handler
        /// asynchronously rather than blocking the raising thread.
        /// </summary>
        private void LicenseManager_StatusChanged(object? sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)HandleLicenseStatusChanged);
                return;
            }

            HandleLicenseStatusChanged();
        }

        /// <summary>
        /// Reopens the license dialog only when the license has become invalid after startup. It
        /// returns early when the license is valid, when the dialog is already being shown from
        /// here, or before the startup check in MainWindow_Loaded has begun.
        /// </summary>
        private void HandleLicenseStatusChanged()
        {
            UpdateImportDataAvailability();

            if (_licenseManager.CurrentValidationResult.IsValid ||
                _licenseReactivationDialogActive ||
                !_licenseStartupCheckStarted)
            {
                return;
            }

            // A visible LicenseWindow opened elsewhere, such as by the startup check, already
            // covers this, so no second dialog is opened.
            if (Application.Current.Windows.OfType<LicenseWindow>().Any(window => window.IsVisible))
            {
                return;
            }

            // Guards re-entry while the modal dialog is open. The finally block resets it even if
            // the dialog throws.
            _licenseReactivationDialogActive = true;
            try
            {
                // isStartupGate: true makes this a gate. If the dialog does not report activation,
                // the application shuts down.
                var activated = _licenseManager.ShowLicenseDialog(this, isStartupGate: true);
                // Runs before the activation check, so the import state reflects the dialog's
                // outcome either way.
                UpdateImportDataAvailability();
                if (!activated)
                {
                    System.Windows.Application.Current.Shutdown();
                }
            }
            finally
            {
                _licenseReactivationDialogActive = false;
            }
        }

        /// <summary>
        /// Builds "TEMimage 1.4.2" from the assembly version, or plain "TEMimage" when no version
        /// resolves or resolving it throws.
        /// </summary>
        private void InitializeMainWindowTitle()
        {
            string? version = null;
            try
            {
                // GetEntryAssembly can return null when the process was not started from a managed
                // entry point. The executing assembly is then used instead.
                version = ResolveDisplayVersion(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());
            }
            catch
            {
                // Keep startup resilient; fallback title stays usable.
            }

            // A whitespace-only or null version gives the bare title.
            Title = string.IsNullOrWhiteSpace(version)
                ? "TEMimage"
                : $"TEMimage {version}";
        }

        /// <summary>
        /// Prefers the informational version attribute. Only when it is missing or unparsable does
        /// it fall back to the assembly Version. Example: an assembly version 2.1 with no build
        /// part has Build = -1, so it yields "2.1.0".
        /// </summary>
        private static string? ResolveDisplayVersion(Assembly? assembly)
        {
            if (assembly == null)
                return null;

            var informational = NormalizeDisplayVersion(
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
            if (!string.IsNullOrWhiteSpace(informational))
                return informational;

            var version = assembly.GetName().Version;
            if (version == null)
                return null;

            var major = Math.Max(0, version.Major);
            var minor = Math.Max(0, version.Minor);
            // Version.Build is -1 when the version string had no build part, so it is shown as 0.
            var build = version.Build >= 0 ? version.Build : 0;
            return $"{major}.{minor}.{build}";
        }

        /// <summary>
        /// Turns an informational version into "major.minor.build". Example: "1.4.2-beta+abc123"
        /// loses "+abc123", then "-beta", parses as 1.4.2 and returns "1.4.2". "1.4" becomes
        /// "1.4.0". A fourth (revision) part is dropped. Text that does not parse returns null, so
        /// the caller falls back to the assembly version.
        /// </summary>
        private static string? NormalizeDisplayVersion(string? rawVersion)
        {
            if (string.IsNullOrWhiteSpace(rawVersion))
                return null;

            var normalized = rawVersion.Trim();

            // Build metadata after '+' is cut first, so a '-' inside the metadata cannot affect
            // the next cut.
            var plusIndex = normalized.IndexOf('+');
            if (plusIndex >= 0)
                normalized = normalized.Substring(0, plusIndex);

            var dashIndex = normalized.IndexOf('-');
            if (dashIndex >= 0)
                normalized = normalized.Substring(0, dashIndex);

            // TryParse needs at least major.minor. A single number like "3" fails and gives null.
            if (!Version.TryParse(normalized, out var v))
                return null;

            var major = Math.Max(0, v.Major);
            var minor = Math.Max(0, v.Minor);
            var build = v.Build >= 0 ? v.Build : 0;
            return $"{major}.{minor}.{build}";
        }

        /// <summary>
        /// Loads a project from a chosen or forced .db file. It opens the database, checks the
        /// schema, reads the project name, aligns it with the file name, verifies the project, then
        /// clears the current data and rebuilds plots and dropdowns. importingORLoadinginProgress
        /// is true throughout and is reset in finally on every exit path.
        /// </summary>
        private async void Database_ClicLoadFromk(object sender, RoutedEventArgs e)
        {
            importingORLoadinginProgress = true;
            // The progress window is shown before the file picker, so it is already on screen
            // while the user chooses a file.
            SimpleProgressWindow? _SimpleProgressWindow = null;

            // Create progress window FIRST thing
            _SimpleProgressWindow = new SimpleProgressWindow
            {
                Title = "Loading TEM Database"
            };
            _SimpleProgressWindow.Show();

            try
            {
                // Zoom state is reset before any file is chosen, so it stays reset even if the
                // load is later cancelled.
                zoomlevelset = false;

                string selectedDbPath;
                string databaseFileName;

                // A forced path is used only if it exists, and it is consumed so later loads show
                // the picker again. A forced path whose file is missing falls through to the
                // picker and is kept.
                if (!string.IsNullOrEmpty(_forcedDatabasePath) && System.IO.File.Exists(_forcedDatabasePath))
                {
                    selectedDbPath = _forcedDatabasePath;
                    _forcedDatabasePath = null;
                }
                else
                {
                    // -- File picker --
                    var fileDialog = new OpenFileDialog
                    {
                        Title = "Select TEM Database File",
                        Filter = "TEM Database files (*.db)|*.db|All files (*.*)|*.*",
                        DefaultExt = ".db",
                        CheckFileExists = true,
                        Multiselect = false
                    };

                    // Cancelling closes the progress window. The finally block still clears the
                    // in-progress flag.
                    if (fileDialog.ShowDialog() != true)
                    {
                        _SimpleProgressWindow.Close();
                        return;
                    }

                    selectedDbPath = fileDialog.FileName;
                }
                // GetDirectoryName returns null for a root path, so an empty string is used
                // instead.
                string projectPath = Path.GetDirectoryName(selectedDbPath) ?? "";
                databaseFileName = Path.GetFileNameWithoutExtension(selectedDbPath);
                // The file joins the recent list and is saved as soon as it is chosen, before its
                // schema or project has been checked.
                _recentDbManager.AddRecent(selectedDbPath);
                _recentDbManager.Save();

                // The previous service and path are kept so the schema-failure branch can restore
                // them.
                var previousDbService = _temDatabaseService;
                var previousDbPath = project.DbPath;
                project.DbPath = selectedDbPath;

                // Connect to database
                _SimpleProgressWindow.ShowProgress("Connecting to database...", indeterminate: false);
                // Values passed to UpdateLoadProgressAsync rise from 5 to 100 across the steps
                // that follow.
                await UpdateLoadProgressAsync(5, "Connecting to database...");

                // The service is replaced before the schema check; a failing file restores the
                // previous service and path, since the previous project data has not been cleared yet.
                _temDatabaseService = new TEMDataBaseService(selectedDbPath, false);
                // Called after the swap so the error handlers follow the new service. It is called
                // again after a rollback.
                AttachDatabaseErrorHandlers();

                try
                {
                    // Schema initialisation is the first real access to the file, so a file that
                    // is not a usable database fails here.
                    await _temDatabaseService.InitializeTemDatabaseAsync();
                }
                catch (Exception schemaEx)
                {
                    _temDatabaseService = previousDbService;
                    project.DbPath = previousDbPath;
                    AttachDatabaseErrorHandlers();
                    MessageBox.Show($"Failed to initialize database schema:\n{schemaEx}",
                        "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // This failure only hides the progress window instead of closing it.
                    _SimpleProgressWindow.HideProgress();
                    return;
                }

                await UpdateLoadProgressAsync(12, "Opening database file...");

                // Get project list
                await UpdateLoadProgressAsync(15, "Reading project list...");
                // Reads project names on the thread pool to keep the UI responsive. Only the first
                // name is used below.
                var projectNames = await Task.Run(() => GetProjectNamesFromDatabase());

                await UpdateLoadProgressAsync(18, $"Found {projectNames.Count} project name(s)");

                // An empty database offers a new project named after the file. That branch clears
                // the current project, writes the project record and hands over to
                // Import_Data_Click. Choosing No leaves the new service and DbPath in place.
                if (projectNames.Count == 0)
                {
                    _SimpleProgressWindow.HideProgress();
                    var createNew = MessageBox.Show(
                        "No projects found in the selected database.\n\n" +
                        "Would you like to initialize a new project and import data into this database now?",
                        "Empty Database", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (createNew == MessageBoxResult.Yes)
                    {
                        ClearProjectData();
                        ResetUiForFreshProject();
                        project = new Project
                        {
                            ProjectName = databaseFileName,
                            ProjectPath = projectPath,
                            DbPath = selectedDbPath
                        };
                        await _temDatabaseService.InitializeTemDatabaseAsync();
                        // A project service is created and its handlers attached only if none
                        // exists yet. Otherwise the existing one is reused and only renamed.
                        if (_temProjectService == null)
                        {
                            _temProjectService = new TEMProjectService(_temDatabaseService);
                            AttachProjectServiceHandlers();
                        }
                        _temProjectService.ProjectName = project.ProjectName;
                        await _temDatabaseService.UpdateProjectInfoAsync(project.ProjectName, "", "");
                        _SimpleProgressWindow.Close();
                        // Import runs after the progress window is closed, with the same sender
                        // and arguments.
                        Import_Data_Click(sender, e);
                    }
                    return;
                }

                // Check if database file name matches the project name in the database
                string selectedProjectName = projectNames[0];

                // The comparison ignores case. A file "Block7.db" holding project "block7" counts
                // as a match and is not renamed.
                if (!string.Equals(databaseFileName, selectedProjectName, StringComparison.OrdinalIgnoreCase))
                {
                    // Update the database to use the file name as project name
                    // This ensures consistency between UI and database
                    _SimpleProgressWindow.UpdateStatus($"Database filename '{databaseFileName}' doesn't match project name '{selectedProjectName}'. Updating project name...");
                    _SimpleProgressWindow.UpdateProgress(20);

                    // A failed rename is only logged. selectedProjectName then keeps the stored
                    // name, and the lookup below uses that name.
                    try
                    {
                        // Update project name in database to match file name
                        await Task.Run(async () =>
                        {
                            return await _temDatabaseService.UpdateProjectInfoAsync(databaseFileName, "Project name updated to match file name", "");
                        });

                        // Update our local project name
                        selectedProjectName = databaseFileName;
                        // projectNames[0] still holds the old name here, so the log shows both
                        // names.
                        Console.WriteLine($"Project name updated from '{projectNames[0]}' to '{selectedProjectName}' to match database filename.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Warning: Could not update project name in database: {ex.Message}");
                        // Continue with the database project even if update failed
                    }
                }

                _SimpleProgressWindow.UpdateStatus($"Verifying project '{selectedProjectName}'...");
                await UpdateLoadProgressAsync(22, $"Selecting project '{selectedProjectName}'...");

                await UpdateLoadProgressAsync(25, $"Verifying project '{selectedProjectName}'...");
                // GetProjectInfoAsync returns a Task. Task.Run unwraps it, so projectInfo is the
                // project info itself, looked up by name and the "TEM" type.
                var projectInfo = await Task.Run(() =>
                    _temDatabaseService.GetProjectInfoAsync(selectedProjectName, "TEM"));

                if (projectInfo != null)
                {
                    await UpdateLoadProgressAsync(28, $"Project stats: Raw {projectInfo.TotalRawDataStations}, Soundings {projectInfo.TotalStationStackData}");
                   
                }

                // A missing project gets the same create-and-import offer as an empty database,
                // under the resolved name rather than the file name.
                if (projectInfo == null)
                {
                    _SimpleProgressWindow.HideProgress();
                    var createOption = MessageBox.Show(
                        $"Project '{selectedProjectName}' not found in database.\n\n" +
                        "Would you like to initialize a new project with this name and import data now?",
                        "Project Not Found", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (createOption == MessageBoxResult.Yes)
                    {
                        ClearProjectData();
                        ResetUiForFreshProject();
                        project = new Project
                        {
                            ProjectName = selectedProjectName,
                            ProjectPath = projectPath,
                            DbPath = selectedDbPath
                        };
                        await _temDatabaseService.InitializeTemDatabaseAsync();
                        if (_temProjectService == null)
                        {
                            _temProjectService = new TEMProjectService(_temDatabaseService);
                            AttachProjectServiceHandlers();
                        }
                        _temProjectService.ProjectName = project.ProjectName;
                        await _temDatabaseService.UpdateProjectInfoAsync(project.ProjectName, "", "");
                        _SimpleProgressWindow.Close();
                        Import_Data_Click(sender, e);
                    }
                    return;
                }

                // Current data is cleared only after the file, schema and project have all been
                // verified, so every earlier return leaves the previous project's data loaded.
                _SimpleProgressWindow.UpdateStatus($"Clearing existing project data...");
                await UpdateLoadProgressAsync(32, $"Clearing existing project data...");
                _SimpleProgressWindow.UpdateProgress(35);

                ClearProjectData();
                ResetUiForFreshProject();
                await UpdateLoadProgressAsync(38, "Project data cleared");

                // The project object is rebuilt after clearing, so ClearProjectData acts on the
                // old project before the new one is assigned.
                project = new Project
                {
                    ProjectName = selectedProjectName,
                    ProjectPath = projectPath,
                    DbPath = selectedDbPath
                };

                // Show project stats from DB while loading
                string projectStats = $"Raw records: {projectInfo.TotalRawDataStations}, " +
                                      $"Total Soundings: {projectInfo.TotalStationStackData}";

                _SimpleProgressWindow.UpdateStatus($"Loading survey lines... ({projectStats})");
                await UpdateLoadProgressAsync(42, $"Loading survey lines... ({projectStats})");

                // Survey lines are read on the thread pool. Their count feeds the progress
                // messages that follow.
                var surveyLines = await Task.Run(async () =>
                {
                    return await _temDatabaseService.GetSurveyLinesAsync();
                });

                await UpdateLoadProgressAsync(48, $"Loaded {surveyLines.Count} survey line(s)");
                _SimpleProgressWindow.UpdateStatus($"Processing {surveyLines.Count} survey lines...");
                await UpdateLoadProgressAsync(52, $"Processing {surveyLines.Count} survey lines...");
                _SimpleProgressWindow.UpdateStatus(" Data Loaded, activating Project...");

                await UpdateLoadProgressAsync(60, "Data loaded, activating project context...");

                _SimpleProgressWindow.UpdateStatus("Updating project display...");
                await UpdateLoadProgressAsync(70, "Updating project display...");
                // The project name appears in the UI once the data has loaded.
                SetProjectNameDisplay($"Project: {project.ProjectName}");

                _SimpleProgressWindow.UpdateStatus("Loading user settings...");
                await UpdateLoadProgressAsync(76, "Loading user settings...");
                // The singleton is read again after loading so userSettings refers to the instance
                // LoadUserSettings populated.
                LoadUserSettings();
                userSettings = UserSettings.Instance;
                await UpdateLoadProgressAsync(79, "User settings loaded");
                _SimpleProgressWindow.UpdateStatus("Setting up display...");
                await UpdateLoadProgressAsync(82, "Setting up display components...");

                _SimpleProgressWindow.UpdateStatus("Initializing plotting system...");
                await UpdateLoadProgressAsync(86, "Initializing plotting system...");

                // The line dropdown is filled before the plotting services start and before the
                // first line is auto-selected.
                UpdateLineDropdown();

                await UpdateLoadProgressAsync(88, "Initializing Data processing...");
                if (!string.IsNullOrEmpty(selectedProjectName))
                {
                    // Plotting services are bound to this database path and project name before
                    // the UI is harmonised.
                    await InitializeNewPlottingServicesAsync(selectedDbPath, selectedProjectName);
                    Console.WriteLine("Plotting services initialized for LoadFromDatabase");
                }

                _SimpleProgressWindow.UpdateStatus("Setting up initial display...");
                await UpdateLoadProgressAsync(92, "Setting up initial display...");
                // Harmonize the UI state after loading (dropdown, first line, plots)
                await HarmonizeUIAfterDataOperation("LoadFromDatabase", autoSelectFirstLine: true);
                // trigger active instrument check now
                CheckInstrumentTypeAndUpdateUI();

                // The half-second delay keeps "Load complete!" on screen before the window closes.
                _SimpleProgressWindow.UpdateStatus("Load complete!");
                await UpdateLoadProgressAsync(100, "Load complete!", false);
                await Task.Delay(500);
                _SimpleProgressWindow.HideProgress();

                // Close the progress window after showing completion
                _SimpleProgressWindow.Close();
                // Inversion options are refreshed after the first line has been selected.
                UpdateInversionDropdown(false); // Update inversion options based on current inversion type in current line.

            }
            catch (Exception ex)
            {
                // Close the progress window on error
                _SimpleProgressWindow?.HideProgress();
                // Only the exception message is shown. Any data cleared before the failure stays
                // cleared.
                MessageBox.Show($"Error loading project: {ex.Message}", "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs for every exit, including cancellations and early returns. The Data Display
                // menu is then brought in line with the settings.
                importingORLoadinginProgress = false;
                UpdateDataDisplayMenuItems(); // ensure Data Display mode is reflected in View menu post load
            }
        }

        // Add this method to handle the "Load from Database" menu item click

        private void LoadFromDatabase_Click(object sender, RoutedEventArgs e)
        {
            // Call your existing method
            Database_ClicLoadFromk(sender, e);
        }

        /// <summary>
        /// Create Project - Create a New Database and import data
        /// </summary>
        private async void Create_Project_Click(object sender, RoutedEventArgs e)
        {
            // Creates a new SQLite project database and then starts an import. The project name
            // comes from the file name, so "Block7.db" gives project "Block7" in its folder.
            try
            {
                // Step 1: Open save file dialog to create a new database file
                var saveFileDialog = new SaveFileDialog
                {
                    Title = "Create New Project Database",
                    Filter = "SQLite Database files (*.db)|*.db",
                    DefaultExt = ".db",
                    AddExtension = true,
                    FileName = "project.db", // Default filename
                    CheckPathExists = true
                };

                // Cancelling leaves the current project and database untouched.
                if (saveFileDialog.ShowDialog() != true)
                {
                    return; // User cancelled
                }

                string newDbPath = saveFileDialog.FileName;
                string projectName = Path.GetFileNameWithoutExtension(newDbPath);
                string projectPath = Path.GetDirectoryName(newDbPath) ?? "";

                // Step 2: If file already exists, ask for confirmation
                if (File.Exists(newDbPath))
                {
                    var overwrite = MessageBox.Show(
                        $"Database file '{Path.GetFileName(newDbPath)}' already exists.\n\n" +
                        $"Do you want to overwrite it?",
                        "File Exists",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Declining the overwrite also leaves everything unchanged. Confirming deletes
                    // the file before anything else happens, so a later failure leaves no file at
                    // that path.
                    if (overwrite != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    // Delete existing file
                    File.Delete(newDbPath);
                }

                // Step 3: Create project object
                project = new Project
                {
                    ProjectName = projectName,
                    ProjectPath = projectPath,
                    DbPath = newDbPath
                };

                // Step 4: Use the new database (don't clear the working database yet)
                _temDatabaseService = new TEMDataBaseService(newDbPath, false);
                // Builds the schema in the new, empty file.
                await _temDatabaseService.InitializeTemDatabaseAsync();

                // The project service is replaced with one bound to the new database, and
                // ClearAllData runs on it before any import.
                _temProjectService = new TEMProjectService(_temDatabaseService);
                _temProjectService.ClearAllData();

                // Step 5: Create project record in the new database
                await _temDatabaseService.GetProjectInfoAsync(projectName, "TEM");

                // Step 6: Save project info to database
                await _temDatabaseService.UpdateProjectInfoAsync(
                    projectName,
                    "New TEM project created",
                    "Survey Area TBD"
                );

                // Step 7: Reset UI but keep project name
                ResetUiForFreshProject();

                // The display switches to the new name only after the database record is written.
                SetProjectNameDisplay($"Project: {project.ProjectName}");
                LoadUserSettings();

                // Step 8: Immediately open the file dialog to select data files for import
                Import_Data_Click(sender, e);
            }
            catch (Exception ex)
            {
                // Shown for any failure above, including a failed delete or schema creation, which
                // may leave the current project object already replaced.
                MessageBox.Show(
                    $"Failed to create project database: {ex.Message}\n\n" +
                    "Please check:\n" +
                    "� Write permissions to the selected location\n" +
                    "� Available disk space\n" +
                    "� File is not in use by another application",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Save Project - Saves all unsaved changes to the project database, including pending raw data changes
        /// </summary>
        private void Save_Project_Click(object sender, RoutedEventArgs e)
        {
            // Check if there are pending raw data changes that need to be reprocessed first
            if (ChangedLineNumbers.Count > 0)
            {
                // ONLY prompt to reprocess if data display is set to Raw
                if (UserSettings.Instance.DataDisplayMode == DataDisplayMode.Raw)
                {
                    // Shown only when ChangedLineNumbers is non-empty and the display mode is Raw.
                    // Yes reprocesses then saves, No asks a second confirmation, and Cancel or
                    // closing the box aborts.
                    var result = MessageBox.Show(
                        $"You have pending raw data changes on {ChangedLineNumbers.Count} line(s) that haven't been processed yet.\n\n" +
                        "These changes need to be updated (reprocessed into station data) before saving to ensure the database contains the latest data.\n\n" +
                        "Do you want to update the data now before saving?",
                        "Pending Changes Found",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // User wants to update the data first
                        try
                        {
                            // The set is copied to an array before the loop, and the set itself is
                            // cleared only after every line succeeds.
                            int[] changedLines = [.. ChangedLineNumbers]; // Make a copy
                            int totalStationsProcessed = 0;
                            List<int> successfullyProcessed = new List<int>();

                            // The first failing line throws, which skips the save entirely. Lines
                            // reprocessed before it stay reprocessed but also remain in
                            // ChangedLineNumbers.
                            foreach (int lineNumber in changedLines)
                            {
                                // Reprocesses both channels of the line from raw data through the
                                // project service and returns a success flag, a station count and
                                // a message.
                                var (success, stationsProcessed, message) = TEMImage_Beta.Processing.Processing.ReprocessLineAuto(lineNumber, _temProjectService!, TEMImage_Beta.Processing.ChannelToProcess.Both);
                                if (success)
                                {
                                    successfullyProcessed.Add(lineNumber);
                                    totalStationsProcessed += stationsProcessed;
                                }
                                else
                                {
                                    throw new Exception($"Line {lineNumber} failed: {message}");
                                }
                            }

                            // Clear the changed lines since they've been processed
                            ChangedLineNumbers.Clear();
                            // Pending state is cleared before the plots refresh and the data is
                            // saved.
                            HasPendingRawDataChanges = false;

                            // Refresh all plots since we've reprocessed
                            RefreshCurrentPlots();

                            // Now save the process data
                            savedata(true);
                            // UnsavedDataFlag is cleared only after savedata(true) returns.
                            UnsavedDataFlag = false;


                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error during reprocessing before save: {ex.Message}",
                                "Save Cancelled", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        // User wants to save without updating - give warning
                        var warningResult = MessageBox.Show(
                            "Warning: You are saving without updating the pending changes.\n\n" +
                            "This means your database will not contain the latest processed data from your raw data modifications.\n\n" +
                            "Are you sure you want to proceed with saving?",
                            "Confirm Save Without Update",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        // Only an explicit Yes continues. ChangedLineNumbers is left intact, so
                        // the prompt appears again on the next save.
                        if (warningResult != MessageBoxResult.Yes)
                        {
                            return; // User cancelled
                        }

                        // User confirmed saving without updating - proceed with save
                        savedata(true);
                        UnsavedDataFlag = false;
                    }
                    else
                    {
                        return; // User cancelled
                    }
                }
                else
                {
                    // Data Display mode is Soundings - save without prompting about raw data changes
                    savedata(true);
                    // Every display mode other than Raw saves directly. ChangedLineNumbers is
                    // kept, so the reprocess prompt can still appear after switching back to Raw.
                    UnsavedDataFlag = false;
                    return;
                }
            }
            else
            {
                // With no pending lines, the save needs no prompt.
                savedata(true);
                UnsavedDataFlag = false;

            }
        }
    }
}
