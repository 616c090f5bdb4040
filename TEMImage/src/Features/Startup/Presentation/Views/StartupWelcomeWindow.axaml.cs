/*
 * Shows a startup welcome dialog and reports the user's choice as a bool task. The view model's
 * CloseRequested event completes that task with its argument and closes the window, while closing
 * by any other route completes it with false. Before showing, the window is sized from two
 * application resources against the owner's screen, and refresh calls go to the currently
 * subscribed view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TEMImage.Features.Startup.Presentation.ViewModels;
using TEMImage.Shared.UI.WIndowSizing;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.Startup.Presentation.Views;

public partial class StartupWelcomeWindow : Window, IStartupWelcomeDialog
{
    private const string DesiredWidthResourceKey = "Window.Width.Medium";
    private const string DesiredHeightResourceKey = "Window.Height.Medium";
    /// <summary>
    /// Continuations run asynchronously, so code awaiting WaitForDecisionAsync does not run inline
    /// inside the close handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> _decisionTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private StartupWelcomeViewModel? _subscribedViewModel;
    private readonly IDisposable _nativeWindowStylesRegistration;

    public StartupWelcomeWindow()
    {
        // Disposed in OnClosed.
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        AddResources();
    }

    public StartupWelcomeWindow(StartupWelcomeViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    public Task<bool> WaitForDecisionAsync()
    {
        return _decisionTcs.Task;
    }

    public Task ShowDialog(Window owner)
    {
        ConstrainToOwnerScreen(owner);
        // Without an owner the window opens modeless and the returned task completes at once, so
        // callers get the choice only from WaitForDecisionAsync.
        if (owner == null)
        {
            Show();
            return Task.CompletedTask;
        }

        return base.ShowDialog(owner);
    }

    private void ConstrainToOwnerScreen(Window owner)
    {
        double desiredWidth = GetDimensionResource(DesiredWidthResourceKey);
        double desiredHeight = GetDimensionResource(DesiredHeightResourceKey);
        this.ConstrainToScreenUniformly(desiredWidth, desiredHeight, owner);
        // Keeps minimums from exceeding the resulting size: MinWidth 800 with Width 640 becomes
        // 640.
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);
    }

    private static double GetDimensionResource(string resourceKey)
    {
        // Only a double resource is accepted; a missing or differently typed one throws.
        if (Avalonia.Application.Current?.FindResource(resourceKey) is double dimension)
        {
            return dimension;
        }

        throw new InvalidOperationException($"Missing window dimension resource: {resourceKey}");
    }

    public void RefreshLicenseInfo()
    {
        if (_subscribedViewModel == null)
            return;

        _subscribedViewModel.RefreshLicenseInfo();
    }

    public void RefreshUpdateStatus()
    {
        if (_subscribedViewModel == null)
            return;

        _subscribedViewModel.RefreshUpdateStatus();
    }

    protected override void OnDataContextChanged(EventArgs e)
        {
        // Unhooks the previous view model so a DataContext swap leaves no stale handler.
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.CloseRequested -= OnCloseRequested;
        }

        _subscribedViewModel = DataContext as StartupWelcomeViewModel;
        // No subscription in the designer, so design-time view models cannot close it.
        if (_subscribedViewModel != null && !Avalonia.Controls.Design.IsDesignMode)
        {
            _subscribedViewModel.CloseRequested += OnCloseRequested;
        }

        base.OnDataContextChanged(e);
    }

    private void OnCloseRequested(object? sender, bool continueToMainWindow)
    {
        // The first result wins; the later false from OnClosed is ignored.
        _decisionTcs.TrySetResult(continueToMainWindow);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.CloseRequested -= OnCloseRequested;
            _subscribedViewModel = null;
        }

        // A window closed without a request yields false.
        _decisionTcs.TrySetResult(false);
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    void IStartupWelcomeDialog.Close()
    {
        Close();
    }
}
