/*
 * Shows a progress window that keeps the rest of the desktop app unusable until the caller closes
 * it through CompleteAndClose. On opening it records the IsEnabled state of each other window,
 * disables those windows, shows the main window's processing overlay and watches the desktop
 * window list so that windows opened later are disabled too. Deactivation runs the sweep again.
 * Close requests made before CompleteAndClose are cancelled, and OnClosed unhooks the events and
 * restores the recorded states.
 */
using Avalonia.Controls;

using Avalonia.Controls.ApplicationLifetimes;
using System.Collections.Specialized;
using System.Linq;
using TEMImage.Features.LineIntervals.Presentation.ViewModels;
using TEMImage.Shared.UI.Pages.Main;

namespace TEMImage.Features.LineIntervals.Presentation.Views;

/// <summary>
/// Modal progress window shown while sampled images are being divided into lines.
/// </summary>
public partial class LineDivisionProgressWindow : Window
{
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private INotifyCollectionChanged? _windowsCollection;
    private MainWindow? _mainWindow;
    /// <summary>
    /// Set only by CompleteAndClose; while false, OnClosing cancels every close request, including
    /// ones from the user.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Stops input from being blocked twice and stops release from running when nothing was
    /// blocked.
    /// </summary>
    private bool _isApplicationBlocked;
    /// <summary>
    /// Keeps each window's IsEnabled value from before its first block, so later sweeps cannot
    /// record false over it.
    /// </summary>
    private readonly Dictionary<Window, bool> _previousWindowEnabledStates = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="LineDivisionProgressWindow"/> class.
    /// </summary>
    public LineDivisionProgressWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Initializes a progress window for a line-division progress view model.
    /// </summary>
    /// <param name="viewModel">Progress view model.</param>
    public LineDivisionProgressWindow(LineDivisionProgressViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    /// <inheritdoc />
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        BlockApplicationInput();
        Deactivated += OnDeactivated;
        Topmost = true;
        Activate();
    }

    /// <summary>
    /// Allows the window to close after division has completed.
    /// </summary>
    internal void CompleteAndClose()
    {
        _allowClose = true;
        Topmost = false;
        Close();
    }

    /// <inheritdoc />
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    /// <inheritdoc />
    protected override void OnClosed(EventArgs e)
    {
        Deactivated -= OnDeactivated;
        ReleaseApplicationInput();
        base.OnClosed(e);
    }

    private void BlockApplicationInput()
    {
        if (_isApplicationBlocked)
            return;

        _isApplicationBlocked = true;
        // The flag is set before this check, so without a classic desktop lifetime nothing is
        // disabled and release has nothing to restore.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        _desktop = desktop;
        // Owner comes first and the desktop main window is the fallback; if neither is a
        // MainWindow, no overlay is shown.
        _mainWindow = Owner as MainWindow ?? desktop.MainWindow as MainWindow;
        _mainWindow?.SetProcessingOverlayVisible(true);
        _windowsCollection = desktop.Windows as INotifyCollectionChanged;

        if (_windowsCollection is not null)
            _windowsCollection.CollectionChanged += OnWindowsCollectionChanged;

        BlockOpenWindows();
    }

    private void BlockOpenWindows()
    {
        if (_desktop is null)
            return;

        // ToList takes a copy of the window list before the loop disables windows.
        foreach (var window in _desktop.Windows.ToList())
            BlockWindow(window);
    }

    private void BlockWindow(Window window)
    {
        // The owner is skipped, so it stays enabled while the rest are blocked.
        if (ReferenceEquals(window, this) || ReferenceEquals(window, Owner))
            return;

        // Example: an enabled window is blocked, so true is stored; a second sweep leaves that
        // entry alone, so release re-enables the window.
        if (!_previousWindowEnabledStates.ContainsKey(window))
            _previousWindowEnabledStates[window] = window.IsEnabled;

        window.IsEnabled = false;
    }

    private void OnWindowsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removal events have no new items and are ignored.
        if (e.NewItems is null)
            return;

        foreach (var window in e.NewItems.OfType<Window>())
            BlockWindow(window);
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        BlockOpenWindows();
    }

    private void ReleaseApplicationInput()
    {
        if (!_isApplicationBlocked)
            return;

        _isApplicationBlocked = false;
        if (_windowsCollection is not null)
        {
            _windowsCollection.CollectionChanged -= OnWindowsCollectionChanged;
            _windowsCollection = null;
        }

        _mainWindow?.SetProcessingOverlayVisible(false);
        _mainWindow = null;

        // Restores the recorded values, so a window that was already disabled stays disabled.
        foreach (var (window, enabled) in _previousWindowEnabledStates)
            window.IsEnabled = enabled;

        _previousWindowEnabledStates.Clear();
        _desktop = null;
    }
}
