/*
 * Runs the desktop application's lifecycle: the login window comes first, then the main window (or
 * a chart benchmark window), and finally an orderly shutdown. Startup applies the user's UI
 * settings and keeps them subscribed for changes, warms up the native chart engine in the
 * background, and starts loading the main view model's layout while the user logs in. Each
 * window's position, size, state and screen are saved as JSON on close and restored on open,
 * scaled to the current screen's working area. Closing the main window is always cancelled first.
 * After any confirmation, a posted sequence saves state, shuts down managers, deletes unreferenced
 * layout files, marks the session as cleanly ended and only then shuts the application down. On
 * the next start a session that lacks that mark triggers an issue-report dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ReactiveUI;
using VirtualGrid.Avalonia.Views.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.TreeDataGridSupport;
using VirtualGrid.Avalonia.TreeDataGridSupport.Columns;
using MITEVEX.Views.Authentication;
using MITEVEX.Core.Views.Services.Platform;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Docking;
using MITEVEX.ViewModels.ViewModels.Help;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;
using MITEVEX.Engine.PC;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;

namespace BriveZa
{
    /// <summary>
    /// Each instance receives its services through the constructor, and every service it uses is
    /// resolved from that provider, from Ioc.Default, or from the static DesktopServices and
    /// GlobalServices holders.
    /// </summary>
    public class App : Application
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Evaluated once, when the type is first used; a non-null value puts the whole process
        /// into chart-benchmark mode.
        /// </summary>
        private static readonly MultiChartBenchmarkOptions? ChartBenchmark = MultiChartBenchmarkOptions.TryCreate();

        private static bool IsChartBenchmark => ChartBenchmark != null;
        /// <summary>
        /// True only in benchmark mode when the variable is exactly "1" (ordinal comparison), in
        /// which case the main view model's Initialize is skipped after login.
        /// </summary>
        private static bool SkipBenchmarkMainLayout =>
            IsChartBenchmark &&
            string.Equals(Environment.GetEnvironmentVariable("IXNOREN_CHART_BENCHMARK_SKIP_MAIN_LAYOUT"), "1", StringComparison.Ordinal);

        /// <summary>
        /// Holds the login window until the swap to the main window closes it and sets this to
        /// null; shutdown handlers compare against it with ReferenceEquals to tell whether the user
        /// is still on the login screen.
        /// </summary>
        private AuthenticationWindow _authenticationWindow;

        /// <summary>
        /// When we are shutting down the app 'correctly', this bool will be set to true.
        /// </summary>
        private bool _isInShutdown = false;

        /// <summary>
        /// Set once the user has confirmed closing the main window; further close requests are cancelled
        /// while the shutdown sequence runs. It is reset if the shutdown sequence fails.
        /// </summary>
        private bool _isShutdownInProgress = false;

        /// <summary>
        /// Started before login so the layout loads while the user types; the authentication view
        /// model receives it and waits on it.
        /// </summary>
        private Task _initialisationTask;
        private MainViewModel _mainViewModel;

        /// <summary>
        /// Snapshot taken at startup and not refreshed by later settings changes, so its
        /// SafeShutDown value still describes how the previous session ended when the main window
        /// opens.
        /// </summary>
        private UISettingsDTO _uiSettingsClone;
        private Task _tradingViewPrewarmTask = Task.CompletedTask;
        private RenderingCapabilityStartup _renderingCapabilityStartup;
        /// <summary>
        /// Completed with SetResult once the main view model has initialised after login; a
        /// TaskCompletionSource throws if SetResult is called a second time.
        /// </summary>
        private readonly TaskCompletionSource _init = new ();

        public App(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public override void Initialize()
        {
            // The XAML must be loaded first because InitializeColumnMappings reads its mappings
            // from the resources that this load creates.
            AvaloniaXamlLoader.Load(this);

            // Initialize column-to-view mappings (from XAML resources)
            InitializeColumnMappings();
            
            // Initialize single column display (code-behind)
            RegisterColumnPresentations();
        }

        /// <summary>
        /// Shows the authentication window as the main window. The main view model is created and
        /// starts loading the saved layout at once; the login waits for that load, and
        /// Authentication_AuthenticatedEvent then swaps in the main window.
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // The authentication window is closed only after the main window is shown, so the
                // program ends when the user closes the last window, not on the swap.
                desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
                // Lets a platform quit request pass through DesktopOnShutdownRequested, which can
                // cancel it or turn it into a main-window close.
                desktop.ShutdownRequested += DesktopOnShutdownRequested;

                IUISettingsService uiSettingsService = _serviceProvider.GetRequiredService<IUISettingsService>();
                _uiSettingsClone = uiSettingsService.GetUISettingsClone();
                UpdateSettingsFromUserSettings(_uiSettingsClone);
                // The current settings are applied once straight away, and the same handler then
                // runs on every later change, so theme and toast options are right before any
                // window is shown.
                uiSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, UpdateSettingsFromUserSettings);

                MITEVEX.Views.Views.DMA.Chart.TradingViewProductRuntime.ConfigureDiagnostics(new TradingViewDiagnosticService(_serviceProvider.GetRequiredService<ILogger>()));
                // Runs in the background with every exception swallowed, so a failing chart engine
                // never blocks or breaks startup.
                _tradingViewPrewarmTask = TryPrewarmTradingViewNativeEngineAsync();

                _mainViewModel = _serviceProvider.GetRequiredService<MainViewModel>();
                // Must be started before the authentication view model is built, because that view
                // model receives this task and waits for it to finish.
                _initialisationTask = _mainViewModel.PreInitializeAsync();

                AuthenticationViewModel authenticationViewModel = _serviceProvider.GetRequiredService<AuthenticationViewModel>();
                authenticationViewModel.WaitForInitialise = _initialisationTask;
                authenticationViewModel.AuthenticatedEvent += Authentication_AuthenticatedEvent;

                _authenticationWindow = new AuthenticationWindow { DataContext = authenticationViewModel };
                // The login window is not maximised by default; with no usable saved settings it
                // is centred on the primary screen at its XAML size.
                SetWindowSettings(_authenticationWindow, FilePathService.GetAuthenticationWindowSettingsFilePath(), defaultToMaximised: false);
                _authenticationWindow.Closing += AuthenticationWindowOnClosing;
                desktop.MainWindow = _authenticationWindow;
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Awaits the chart runtime start and discards any failure, so the task stored by the
        /// caller always completes successfully.
        /// </summary>
        private static async Task TryPrewarmTradingViewNativeEngineAsync()
        {
            try
            {
                await MITEVEX.Views.Views.DMA.Chart.TradingViewProductRuntime.StartAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Saves the login window geometry whenever it closes, including the programmatic close
        /// during the swap after login, so its last position is stored on every successful login.
        /// Logging failures in this handler are swallowed as well.
        /// </summary>
        private async void AuthenticationWindowOnClosing(object sender, WindowClosingEventArgs e)
        {
            try
            {
                this.TrySaveWindowSettings(_authenticationWindow, FilePathService.GetAuthenticationWindowSettingsFilePath());
            }
            catch (Exception ex)
            {
                try
                {
                    await GlobalServices.Logger.Error_UI(ex, "AuthenticationWindowOnClosing");
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Called once the user has authenticated.
        /// Cleans up the authentication view model and swaps the authentication window for the main window.
        /// </summary>

        private void Authentication_AuthenticatedEvent()
        {
            try
            {
                if (IsChartBenchmark)
                {
                    Console.WriteLine("BENCHMARK_AUTHENTICATED");
                }

                // The swap runs only under the classic desktop lifetime; in any other lifetime the
                // event does nothing.
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    //Clean up Authentication Window resources
                    if (desktop.MainWindow is AuthenticationWindow window)
                    {
                        // The registered email is copied to the main view model before the
                        // authentication view model is disposed, because it cannot be read after
                        // disposal.
                        if (window.DataContext is AuthenticationViewModel authenticationViewModel)
                        {
                            if (_mainViewModel != null)
                            {
                                _mainViewModel.SuccessfullRegisteredEmail = authenticationViewModel.SuccessfullRegisteredEmail;
                            }

                            // Unsubscribing before disposal means a later raise of this event from
                            // the same view model will not run the swap again.
                            authenticationViewModel.AuthenticatedEvent -= Authentication_AuthenticatedEvent;
                            authenticationViewModel.Dispose();
                        }
                    }

                    // Switch the desktop ShutdownMode to OnMainWindowClose, which we have when we log in and load the main window.
                    desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    // Load our main window if we've logged in
                    desktop.MainWindow = IsChartBenchmark
                        ? new MultiChartBenchmarkWindow(_serviceProvider, ChartBenchmark!)
                        : new MainWindow()
                        {
                            DataContext = this._mainViewModel
                        };

                    // The benchmark window gets no saved geometry and no close or open handlers,
                    // so benchmark runs skip the confirmation, save and crash-detection logic.
                    if (!IsChartBenchmark)
                    {
                        SetWindowSettings(desktop.MainWindow, FilePathService.GetMainWindowSettingsFilePath());
                        desktop.MainWindow.Closing += MainWindowOnClosing;
                        desktop.MainWindow.Opened += MainWindowOnOpened;
                    }

                    if (_mainViewModel != null && _initialisationTask != null)
                    {
                        // Posted so that the main view model initialises and the windows switch on
                        // a later pass of the UI thread, after this event handler has returned.
                        Dispatcher.UIThread.Post(() =>
                        {
                            try
                            {
                                if (!SkipBenchmarkMainLayout)
                                {
                                    _mainViewModel.Initialize();
                                }

                                // Completed before any window is shown and even when the benchmark
                                // skip flag leaves the layout uninitialised.
                                _init.SetResult();

                                // The new window is already MainWindow and ShutdownMode is
                                // OnMainWindowClose, so closing the login window here does not end
                                // the application.
                                if (_authenticationWindow != null)
                                {
                                    _authenticationWindow.Close();
                                    _authenticationWindow = null;
                                }

                                desktop.MainWindow.Show();
                            }
                            catch (Exception ex)
                            {
                                GlobalServices.Logger.Error(ex, "Authentication_AuthenticatedEvent");
                                // The exception is logged and then rethrown from the posted
                                // callback, where the outer try below no longer surrounds it.
                                throw;
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex, "Authentication_AuthenticatedEvent");
            }
        }

        /// <summary>
        /// Positions and sizes a window in physical pixels on the saved screen, or on the last
        /// screen when the saved index is out of range. If the settings are missing or unusable it
        /// maximises the window, or centres it when defaultToMaximised is false. Avalonia screen
        /// bounds and positions are in pixels while Width, Height and MinWidth are in
        /// device-independent units, so values are multiplied or divided by the screen Scaling when
        /// moving between the two.
        /// </summary>
        private void SetWindowSettings(Window window, string settingsPath, bool defaultToMaximised = true)
        {
            WindowSettings settings = TryGetWindowSettings(settingsPath);
            Screen relevantScreen = null;

            // A negative ScreenIndex, which TrySaveWindowSettings writes when the window's screen
            // could not be found, gives no screen, so the default branch runs.
            if (settings != null && settings.ScreenIndex >= 0 && settings.ScreenIndex < window.Screens.All.Count)
            {
                relevantScreen = window.Screens.All[settings.ScreenIndex];
            }
            else if (settings != null && settings.ScreenIndex >= 0 && window.Screens.All.Count > 0)
            {
                // Example: index 2 was saved but only two screens remain, so the window goes on
                // the last one, All[1].
                relevantScreen = window.Screens.All[^1];
            }

            // A saved Minimized state is ignored so the window never starts hidden; it follows the
            // default path instead.
            if (settings != null && relevantScreen != null && settings.WindowState != WindowState.Minimized)
            {
                // A saved FullScreen state is restored as Maximized.
                if (settings.WindowState == WindowState.FullScreen)
                {
                    window.WindowState = WindowState.Maximized;
                }
                else
                {
                    window.WindowState = settings.WindowState;
                }

                // A maximised window only needs to be moved to its screen; the saved edge
                // distances are not used.
                if (window.WindowState == WindowState.Maximized)
                {
                    window.Position = relevantScreen.Bounds.TopLeft;
                    return;
                }

                if (relevantScreen.Scaling != 0)
                {
                    WindowRelativeToScreenInfo distances = settings.WindowRelativeToScreenInfo;

                    if (distances != null && (distances.ScreenWidth != 0) && (distances.ScreenHeight != 0)) 
                    {
                        // Each saved distance is scaled by the ratio of the current working area
                        // to the saved one; for example, with a saved width of 1920 and a current
                        // width of 3840, a saved left distance of 300 becomes 600.
                        double scaleX = relevantScreen.WorkingArea.Width / distances.ScreenWidth;
                        double scaleY = relevantScreen.WorkingArea.Height / distances.ScreenHeight;

                        // Window distances to screen edges (right, left, bottom, top)
                        double distanceR = distances.DistanceToRight * scaleX;
                        double distanceL = distances.DistanceToLeft * scaleX;
                        double distanceB = distances.DistanceToBottom * scaleY;
                        double distanceT = distances.DistanceToTop * scaleY;
                        // Converts the XAML minimum size into pixels for comparison with the pixel
                        // distances; at Scaling 1.5 a MinWidth of 400 becomes 600.
                        double minWidth = window.MinWidth * relevantScreen.Scaling;
                        double minHeight = window.MinHeight * relevantScreen.Scaling;

                        int positionX = (int)distanceL;
                        double width = relevantScreen.WorkingArea.Width - distanceL - distanceR;
                        if (width < minWidth)
                        {
                            double adjustable = minWidth - width;
                            // Spreads the missing width over both sides in proportion to their
                            // distances. Example: working width 1000, left 400, right 400, so
                            // width 200 against a minimum of 300; the 100 shortfall moves the left
                            // edge by 100*(400/800)=50 to 350, so the right gap also shrinks by
                            // 50.
                            positionX = (int)(distanceL - adjustable * (distanceL / (distanceL + distanceR)));
                            width = minWidth;
                        }

                        int positionY = (int)distanceT;
                        double height = relevantScreen.WorkingArea.Height - distanceT - distanceB;
                        if (height < minHeight)
                        {
                            double adjustable = minHeight - height;
                            positionY = (int)(distanceT - adjustable * (distanceT / (distanceT + distanceB)));
                            height = minHeight;
                        }

                        // If even the minimum size does not fit the working area, the window is
                        // maximised instead.
                        if ((relevantScreen.WorkingArea.Width < width || relevantScreen.WorkingArea.Height < height))
                        {
                            window.WindowState = WindowState.Maximized;
                            window.Position = relevantScreen.Bounds.TopLeft;
                            return;
                        }

                        // Converted back from pixels to device-independent units for the Width and
                        // Height properties.
                        window.Width = width / relevantScreen.Scaling;
                        window.Height = height / relevantScreen.Scaling;

                        // Shifts the window back inside the working area. If its right edge sticks
                        // out by 30 pixels, xAdjustment is -30; if positionX is -20, xAdjustment
                        // is +20. The vertical adjustment below works the same way.
                        int xAdjustment = 0;
                        if (positionX + width > relevantScreen.WorkingArea.Width)
                        {
                            xAdjustment = (int)(relevantScreen.WorkingArea.Width - positionX - width);
                        }
                        else if (positionX < 0)
                        {
                            xAdjustment -= positionX;
                        }

                        int yAdjustment = 0;
                        if (positionY + height > relevantScreen.WorkingArea.Height)
                        {
                            yAdjustment = (int)(relevantScreen.WorkingArea.Height - positionY - height);
                        }
                        else if (positionY < 0)
                        {
                            yAdjustment -= positionY;
                        }

                        // The working-area origin is added because the distances are relative to
                        // that area, while Position is in global screen coordinates.
                        window.Position = new PixelPoint(relevantScreen.WorkingArea.X + positionX + xAdjustment, relevantScreen.WorkingArea.Y + positionY + yAdjustment);

                        return;
                    }
                }

                // Reached when the screen reports zero scaling or the saved relative info is
                // missing or has a zero screen size.
                window.WindowState = WindowState.Maximized;
                window.Position = relevantScreen.Bounds.TopLeft;
            }
            else
            {
                Screen currentScreen = window.Screens.Primary;

                // With no primary screen the window is maximised and keeps its position, because
                // there are no bounds to move it to.
                if (defaultToMaximised || currentScreen == null)
                {
                    window.WindowState = WindowState.Maximized;
                    if (currentScreen != null) window.Position = currentScreen.Bounds.TopLeft;
                    return;
                }

                double windowWidth = window.Width * currentScreen.Scaling;
                double windowHeight = window.Height * currentScreen.Scaling;

                if (currentScreen.WorkingArea.Width < windowWidth || currentScreen.WorkingArea.Height < windowHeight)
                {
                    window.WindowState = WindowState.Maximized;
                    window.Position = currentScreen.Bounds.TopLeft;
                    return;
                }

                // Centres the window's pixel size on the primary working area; a window that does
                // not fit was maximised just above.
                int positionX = (int)(currentScreen.WorkingArea.Center.X - windowWidth / 2);
                int positionY = (int)(currentScreen.WorkingArea.Center.Y - windowHeight / 2);

                window.Position = new PixelPoint(positionX, positionY);
            }
        }

        /// <summary>
        /// Returns null when the file is missing or its JSON cannot be deserialised, and logs
        /// either case. The read itself sits outside the try, so an I/O error while reading
        /// propagates to the caller.
        /// </summary>
        private WindowSettings TryGetWindowSettings(string path)
        {
            WindowSettings windowSettings = null;

            if (File.Exists(path))
            {
                string text = File.ReadAllText(path);
                try
                {
                    windowSettings = JsonConvert.DeserializeObject<WindowSettings>(text);
                }
                catch (Exception e)
                {
                    GlobalServices.Logger.Error("There was an error derserialising " + Path.GetFileNameWithoutExtension(path) + ". Default window settings will be applied.", nameof (TryGetWindowSettings));
                }
                
            }
            else
            {
                GlobalServices.Logger.Debug("Could not find window settings file at " + path);
            }

            return windowSettings;
        }

        /// <summary>
        /// Handles every close request for the main window. Unless the shutdown sequence has
        /// already finished, the close is cancelled, the user may be asked to confirm, and the real
        /// teardown is posted to the UI thread. The window finally closes through desktop.Shutdown,
        /// once _isInShutdown lets this handler return without cancelling.
        /// </summary>
        private async void MainWindowOnClosing(object sender, WindowClosingEventArgs e)
        {
            if (this._isInShutdown)
            {
                return;
            }

            // Further close clicks during the teardown are cancelled so that the sequence does not
            // start twice.
            if (_isShutdownInProgress)
            {
                e.Cancel = true;
                return;
            }

            try
            {
                var uiSettingsDTO = DesktopServices.UISettingsService!.GetUISettingsClone();
                var dataGridConfigurationManager = _serviceProvider.GetService<DataGridConfigurationManager>();
                var layoutManager = _serviceProvider.GetService<DockLayoutManager>();
                var dashboardManager = _serviceProvider.GetService<DashboardManager>();

                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    // Cancel must be set before the first await: the closing event reads it when
                    // the handler yields, and setting it after an await would have no effect.
                    e.Cancel = true;

                    // Only live algos count here: not historical, and last known to be running.
                    // Null entries are skipped.
                    var runningAlgos = Ioc.Default.GetRequiredService<MITEVEX.ViewModels.Services.UIAlgoRepresentationSource>()
                        .Cache.Items
                        .Where(x => x != null && !x.IsHistorical && x.LastKnownState == AlgorithmState.Running)
                        .ToList();

                    if (runningAlgos.Count > 0)
                    {
                        var algoCount = runningAlgos.Count;
                        string message =
                            (algoCount == 1)
                            ? $"There is 1 algo still running.{Environment.NewLine}This"
                            : $"There are {algoCount} algos still running.{Environment.NewLine}These";

                        string algoCancellationMessage = $"{message} will stop running if you close Ixnoren."
                            + $"{Environment.NewLine}{Environment.NewLine}Are you sure you want to close Ixnoren?";

                        // Anything other than the primary choice leaves the close cancelled and
                        // the app running. When no algos are running, the plain confirmation below
                        // is shown only if the user has not turned it off.
                        if (await DesktopServices.WindowDialogService!.ShowDialog("Algo Cancellation", algoCancellationMessage, "Close Ixnoren", "Cancel") != DialogResult.Primary) return;
                    }
                    else if (uiSettingsDTO.ShowConfirmationOnAppClose)
                    {
                        var result = await DesktopServices.WindowDialogService!.ShowOptionalConfirmationDialog(String.Empty, "Close application?",
                            nameof(uiSettingsDTO.ShowConfirmationOnAppClose), "Don't show again");

                        if (result != DialogResult.Primary) return;

                        // Re-read after the dialog so that the clone saved at the end of the
                        // shutdown picks up any setting the dialog changed, rather than
                        // overwriting it with the copy taken before.
                        uiSettingsDTO = DesktopServices.UISettingsService!.GetUISettingsClone();
                    }

                    _isShutdownInProgress = true;
                    // Geometry is saved now, while the window is still open and its screen and
                    // position can still be read.
                    this.TrySaveWindowSettings(desktop.MainWindow, FilePathService.GetMainWindowSettingsFilePath());

                    Dispatcher.UIThread.Post(
                        async () =>
                        {
                            try
                            {
                                // The teardown runs only when the main window's DataContext is
                                // disposable; the benchmark window path, for example, goes
                                // straight to marking the shutdown.
                                if (desktop.MainWindow?.DataContext is IDisposable mainViewModel)
                                {
                                    MainViewModel.IsAppInShutdownProcess = true;
                                    // Templates and layout are saved before any manager shuts down
                                    // or is disposed, so the state they write is still complete.
                                    await Ioc.Default.GetRequiredService<DashboardTemplateManager>().SaveTemplatesCollectionToFile();
                                    _mainViewModel?.SaveLayout();

                                    if (layoutManager != null)
                                    {
                                        await layoutManager.ShutdownAsync();
                                    }

                                    mainViewModel.Dispose();

                                    if (dashboardManager != null) { await dashboardManager.ShutdownAsync(); }
                                    if (dataGridConfigurationManager != null) { await dataGridConfigurationManager.DisposeAsync(); }
                                    if (layoutManager != null) { await layoutManager.DisposeAsync(); }

                                    // Runs after the managers have shut down, using the dashboard
                                    // and template lists they still hold to decide which layout
                                    // files are referenced.
                                    await RemoveUnusedLayoutFiles();
                                }

                                // Set before desktop.Shutdown so that the resulting close of the
                                // main window passes through MainWindowOnClosing without being
                                // cancelled again.
                                this._isInShutdown = true;

                                if (uiSettingsDTO is not null)
                                {
                                    // Marks the session as cleanly ended; MainWindowOnOpened on
                                    // the next start reads this flag, and its absence triggers the
                                    // issue-report dialog.
                                    uiSettingsDTO.SafeShutDown = true;
                                    await DesktopServices.UISettingsService!.UpdateTo(uiSettingsDTO);
                                }

                                await MITEVEX.Views.Views.DMA.Chart.TradingViewProductRuntime.FlushDiagnosticsAsync();

                                desktop.Shutdown();

                                await GlobalServices.Logger.Info("Life cycle: App Ended. ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
                            }
                            catch (Exception ex)
                            {
                                // On failure both flags are reset so the user can try closing
                                // again; the window stays open because the close was cancelled.
                                _isShutdownInProgress = false;
                                MainViewModel.IsAppInShutdownProcess = false;
                                await GlobalServices.Logger.Error(ex, nameof(MainWindowOnClosing));
                            }
                        }
                    );
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await GlobalServices.Logger.Error_UI(ex, nameof(MainWindowOnClosing));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Records the window state, the index of the screen it is on (-1 if none is found) and,
        /// when the screen scaling is non-zero, its pixel distances to each working-area edge, then
        /// writes them as JSON. Serialisation and write failures are logged, not thrown.
        /// </summary>
        private void TrySaveWindowSettings(Window window, string path)
        {
            if (window is null)
            {
                return;
            }

            int screenIndex = -1;
            Screen screen = window.Screens.ScreenFromWindow(window);

            if (screen is not null)
            {
                screenIndex = window.Screens.All.IndexOf(screen);
            }

            WindowRelativeToScreenInfo info = null;
            if (screen is not null && screen.Scaling != 0)
            {
                // Right gap equals the working-area right edge minus the window's right edge in
                // pixels. Example: area X 0, width 1920, window X 100 and 800 wide at Scaling 1.25
                // (1000 px) gives 1920-1100=820.
                double distanceRight = screen.WorkingArea.TopLeft.X + screen.WorkingArea.Width - (window.Position.X + window.Bounds.Width * screen.Scaling);
                double distanceLeft = window.Position.X - screen.WorkingArea.TopLeft.X;
                double distanceBottom = screen.WorkingArea.TopLeft.Y + screen.WorkingArea.Height - (window.Position.Y + window.Bounds.Bottom * screen.Scaling);
                double distanceTop = window.Position.Y - screen.WorkingArea.TopLeft.Y;

                info = new WindowRelativeToScreenInfo()
                {
                    ScreenWidth = screen.WorkingArea.Width,
                    ScreenHeight = screen.WorkingArea.Height,
                    DistanceToRight = distanceRight,
                    DistanceToLeft = distanceLeft,
                    DistanceToBottom = distanceBottom,
                    DistanceToTop = distanceTop
                };
            }

            // WindowState is saved as it is, so a minimised or full-screen window stores that
            // state; SetWindowSettings later ignores Minimized and turns FullScreen into
            // Maximized.
            WindowSettings settings = new ()
            {
                WindowState = window.WindowState,
                WindowRelativeToScreenInfo = info,
                ScreenIndex = screenIndex
            };

            try
            {
                string text = JsonConvert.SerializeObject(settings);
                File.WriteAllText(path, text);
            }
            catch (Exception e)
            {
                GlobalServices.Logger.Error("There was an error serialising " + Path.GetFileNameWithoutExtension(path) + ".", nameof (TrySaveWindowSettings));
            }
        }

        /// <summary>
        /// Runs once the main window is shown. It attaches the render-thread CPU probe, offers an
        /// issue report if the previous session did not end cleanly, sets the clean-shutdown flag
        /// back to false for this session, and offers the algo manager when an unarchived
        /// historical algo may have unfilled orders.
        /// </summary>
        private async void MainWindowOnOpened(object sender, EventArgs e)
        {
            try
            {
                if (sender is Window window)
                {
                    RenderThreadCpuProbe.Attach(
                        window,
                        _serviceProvider.GetRequiredService<PCHealthMonitor>());
                }

                if (_uiSettingsClone is not null && !_uiSettingsClone.SafeShutDown)
                {
                    // In debug builds this return ends the whole handler, so the flag reset and
                    // the algo check below do not run after an unclean previous session.
                    if (BuildConfigStatics.IsDebug) return;

                    try
                    {
                        await GlobalServices.Logger.Info("Life cycle: Previous session was not marked as a SafeShutDown");
                        await _serviceProvider.GetRequiredService<HelpViewModel>().ReportAnIssueDialog(true);
                    }
                    catch (Exception ex)
                    {
                        await GlobalServices.Logger.Error_UI(ex, "MainWindowOnOpened");
                    }
                }

                // Clearing the flag at startup means a crash in this session leaves it false,
                // because only a completed shutdown sequence sets it back to true.
                if (_uiSettingsClone is not null)
                {
                    _uiSettingsClone.SafeShutDown = false;
                    _ = await DesktopServices.UISettingsService!.UpdateTo(_uiSettingsClone);
                }

                // Null entries are skipped; a single unarchived algo flagged as possibly having
                // unfilled orders is enough to show the prompt.
                var historicalAlgos = await Ioc.Default.GetRequiredService<IExecutionAlgoManager>().GetCachedHistoricalAlgos();
                if (historicalAlgos.Any(algo => algo is not null && algo.MayHaveUnfilledOrders && !algo.IsArchived))
                {
                    string message = "It appears as though Ixnoren closed while there was an algo running that had unfilled orders."
                        + $"{Environment.NewLine}{Environment.NewLine}Would you like to go to the Algo Manager to view/close any unwanted orders?";

                    if (await DesktopServices.WindowDialogService!.ShowDialog("Potential of Unfilled Orders", message, "Open Algo Manager", "Cancel") == DialogResult.Primary)
                    {
                        _mainViewModel?.OpenOrSelectMainWindowTab(typeof(AlgoManagerDocumentViewModel));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await GlobalServices.Logger.Error(ex, "MainWindowOnOpened");
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Used both for the first apply at startup and as the settings-changed callback. The work
        /// is scheduled on the ReactiveUI main-thread scheduler and the method returns a completed
        /// task at once, so the returned task finishing does not mean the settings have been
        /// applied.
        /// </summary>
        private Task UpdateSettingsFromUserSettings(UISettingsDTO settings)
        {
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                try
                {
                    PrivacyMode.PrivacyModeEnabled = settings.PrivacyMode;

                    var toastOptions = _serviceProvider.GetService<MITEVEX.Core.ViewModels.Services.Toasts.ToastOptions>();
                    if (toastOptions is not null)
                    {
                        // The visible toast count is kept between 1 and 8: a stored 0 becomes 1
                        // and a stored 12 becomes 8. Placement is always bottom-right, whatever
                        // the settings say.
                        toastOptions.MaxVisible = Math.Clamp(settings.MaxToastNotificationCount, 1, 8);
                        toastOptions.DoNotDisturbEnabled = settings.ToastNotificationDoNotDisturb;
                        toastOptions.Placement = MITEVEX.Core.ViewModels.Services.Toasts.ToastPlacement.BottomRight;
                    }

                    // Dark is the default, so any value other than DarkTheme being false gives the
                    // dark theme.
                    ThemeVariant themeVariant = ThemeVariant.Dark; // Reset it first
                    if (!settings.DarkTheme) themeVariant = ThemeVariant.Light;
                    base.RequestedThemeVariant = themeVariant;
                }
                catch (Exception ex)
                {
                    try
                    {
                        GlobalServices.Logger.Error_UI(ex, "UpdateSettingsFromUserSettings");
                    }
                    catch (Exception) { }
                }
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles application-level shutdown requests. Requests are ignored once the teardown has
        /// finished and cancelled while it is running. On macOS, while a non-login window is main,
        /// the request is cancelled and replaced by a close of that window, so the same
        /// confirmation and save path as a window close runs.
        /// </summary>
        private async void DesktopOnShutdownRequested(object sender, ShutdownRequestedEventArgs e)
        {
            try
            {
                if (sender is not IClassicDesktopStyleApplicationLifetime desktop) return;
                if (_isInShutdown) return;
                if (_isShutdownInProgress)
                {
                    e.Cancel = true;
                    return;
                }

                if (OperatingSystem.IsMacOS() &&
                    desktop.MainWindow is not null &&
                    !ReferenceEquals(desktop.MainWindow, _authenticationWindow))
                {
                    e.Cancel = true;
                    // Posted at Send priority so the close runs as soon as possible, outside this
                    // handler that has just cancelled the request.
                    Dispatcher.UIThread.Post(desktop.MainWindow.Close, DispatcherPriority.Send);
                    return;
                }

                // From the login screen the shutdown is allowed and only logged. All exceptions in
                // this handler are swallowed.
                if (ReferenceEquals(desktop.MainWindow, _authenticationWindow))
                {
                    await GlobalServices.Logger.Info("Life cycle: App Ended from Authentication screen. ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes files inside the users app-data Layouts directory that are not referenced
        /// by any loaded dashboard or template.
        ///
        /// A file is kept only if its base name is one of:
        ///   - the main layout id
        ///   - the dashboard and template storage files
        ///   - the main and authentication window settings files
        ///   - the layout id of a loaded dashboard or the id of a loaded template
        /// </summary>
        private async Task RemoveUnusedLayoutFiles()
        {
            DashboardTemplateManager templateManager = _serviceProvider.GetService<DashboardTemplateManager>();
            DashboardManager dashboardManager = _serviceProvider.GetService<DashboardManager>();
            IFilePathService filePathService = _serviceProvider.GetService<IFilePathService>();

            // Nothing is deleted if any required service is missing or the layout folder does not
            // exist.
            if (dashboardManager == null || filePathService == null || templateManager == null)
                return;

            string layoutFolder = filePathService.GetLayoutFolder();
            if (!Directory.Exists(layoutFolder))
                return;

            // Names are compared without their extensions and ignoring case, so any file whose
            // base name matches an entry is kept whatever its extension.
            HashSet<string> knownLayoutFiles = new(StringComparer.OrdinalIgnoreCase)
            {
                ".DS_Store",
                DockFactory.MainLayoutId.ToString(),
                Path.GetFileNameWithoutExtension(dashboardManager.StorageFileName),
                Path.GetFileNameWithoutExtension(templateManager.TemplatesFileName),
                Path.GetFileNameWithoutExtension(filePathService.GetMainWindowSettingsFilePath()),
                Path.GetFileNameWithoutExtension(filePathService.GetAuthenticationWindowSettingsFilePath()),
            };

            foreach (DashboardInfo dashboard in dashboardManager.Dashboards)
            {
                knownLayoutFiles.Add(dashboard.LayoutId.ToString());
            }

            foreach (DashboardTemplateViewModelItem template in templateManager.Templates)
            {
                knownLayoutFiles.Add(template.Id.ToString());
            }

            // Only files directly in the layout folder are considered; subfolders and their
            // contents are left alone.
            string[] files = Directory.GetFiles(layoutFolder);

            foreach (string fullFileName in files)
            {
                // Compare only the base name (without extension).
                string layoutName = Path.GetFileNameWithoutExtension(fullFileName);

                if (knownLayoutFiles.Any(knownFile => string.Equals(knownFile, layoutName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                await GlobalServices.Logger.Info("Deleting file: " + fullFileName + " as it isn't a known dashboard or layout file.");
                try
                {
                    // A failed delete is logged and the loop moves on to the next file.
                    File.Delete(fullFileName);
                }
                catch (Exception e)
                {
                    await GlobalServices.Logger.Error_UI(e, nameof(this.RemoveUnusedLayoutFiles));
                }
            }
        }

        /// <summary>
        /// Initializes column-to-view mappings from XAML resources into the hub.
        /// This should be called once during application startup.
        /// </summary>
        private void InitializeColumnMappings()
        {
            // Does nothing unless the application resources contain this key and hold a
            // ColumnViewMappingCollection.
            if (this.Resources.TryGetResource("CustomColumnMappings", null, out var resource) 
                && resource is ColumnViewMappingCollection mappings)
            {
                VirtualGrid.Avalonia.Views.DataGrid.ColumnMappingsRegistration.Initialize(mappings);
            }
        }

        /// <summary>
        /// Registers reusable column presentations.
        /// This should be called once during application startup.
        /// </summary>
        private static void RegisterColumnPresentations()
        {
            // Register keyed column types for GenericDefinitionGroup
            // This allows GenericDefinitionGroup<...> (ad-hoc generated classes) to retrieve these column types
            ColumnPresentationRegistry.Register<CurrencyValue>(() => new KeyedColumnType<CurrencyColumn>());
            ColumnPresentationRegistry.Register<MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue>(() => new KeyedColumnType<SymbolColumn>());
            ColumnPresentationRegistry.Register<MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolDisplayValue>(() => new KeyedColumnType<SymbolDisplayColumn>());
            // Decimal-typed properties in generated definition groups get the decimal column
            // presentation; the three registrations above map the currency, symbol and
            // symbol-display value types in the same way.
            ColumnPresentationRegistry.Register<decimal>(() => new KeyedColumnType<DecimalColumn>());
        }
    }
}
