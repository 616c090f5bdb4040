/*
 * Runs a license dialog window bound to a LicenseDialogViewModel and turns that view model's close
 * and exit requests into window and application actions. The events are hooked when the data
 * context changes or the window opens, and unhooked on close or dispose, so at most one view model
 * stays subscribed. Expanding the details switches the height between two resources, and a button
 * copies support text.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Microsoft.Extensions.Logging;
using TEMImage.Features.License.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.License.Presentation.Views;

public partial class LicenseDialogView : Window, System.IDisposable
{
    /// <summary>
    /// Taken in the constructor and disposed in OnClosed.
    /// </summary>
    private readonly System.IDisposable _nativeWindowStylesRegistration;
    private readonly ILogger<LicenseDialogView> _logger;
    /// <summary>
    /// Kept so UnhookViewModel can detach the old view model after DataContext has changed.
    /// </summary>
    private LicenseDialogViewModel _hookedViewModel;
    /// <summary>
    /// Counts copy clicks so that only the latest one restores the button label.
    /// </summary>
    private int _copySupportRequestFeedbackVersion;

    public LicenseDialogView(LicenseDialogViewModel vm, ILogger<LicenseDialogView> logger)
    {
        _logger = logger;
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        LicenseDetailsExpander.PropertyChanged += OnLicenseDetailsExpanderPropertyChanged;
        DataContext = vm;
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        HookViewModel();
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        WindowChrome.EnsureModalAttention(this);
        HookViewModel();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (DataContext is LicenseDialogViewModel vm) vm.OnWindowClosing();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        UnhookViewModel();
        LicenseDetailsExpander.PropertyChanged -= OnLicenseDetailsExpanderPropertyChanged;
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void OnLicenseDetailsExpanderPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Expander.IsExpandedProperty)
            return;

        // Expanded details use the wide minimum height, and collapsed details use the small
        // height.
        Height = GetDialogHeightResource(LicenseDetailsExpander.IsExpanded
            ? "Window.MinHeight.Wide"
            : "Window.Height.Small");
    }

    private static double GetDialogHeightResource(string resourceKey)
    {
        // The key must resolve to a double, or the cast throws.
        return (double)Application.Current!.FindResource(resourceKey)!;
    }

    private void HookViewModel()
    {
        // Detaching first stops a replaced view model from still closing this window.
        UnhookViewModel();
        if (DataContext is LicenseDialogViewModel vm)
        {
            _hookedViewModel = vm;
            vm.RequestClose -= OnVmRequestClose;
            vm.RequestClose += OnVmRequestClose;
            vm.RequestApplicationExit -= ExitApplication;
            vm.RequestApplicationExit += ExitApplication;
        }
    }

    private void OnVmRequestClose()
    {
        WindowChrome.Close(this);
    }

    private void ExitApplication()
    {
        WindowChrome.Close(this);
        // Shutdown runs only under a classic desktop lifetime; otherwise only the window closes.
        if (Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    private async void CopySupportRequestButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseDialogViewModel vm) return;
        if (Clipboard == null) return;

        try
        {
            await Clipboard.SetTextAsync(vm.BuildRemoteCheckinRequestText());
            // For example, clicks one and two within a second take versions 1 and 2; when the
            // first delay ends, 1 no longer matches 2, so only the second click resets the label.
            var feedbackVersion = ++_copySupportRequestFeedbackVersion;
            CopySupportRequestButton.Content = TEMImage.Lang.Resources.License_Copied;
            await Task.Delay(1000);
            if (feedbackVersion == _copySupportRequestFeedbackVersion)
                CopySupportRequestButton.Content = TEMImage.Lang.Resources.License_CopySupportRequest;
        }
        catch (System.Exception ex)
        {
            // The handler is async void, so failures are logged here instead of escaping, and the
            // label is restored.
            _logger.LogWarning(ex, "Could not copy license support information");
            CopySupportRequestButton.Content = TEMImage.Lang.Resources.License_CopySupportRequest;
        }
    }

    public void Dispose()
    {
        UnhookViewModel();
        // Clearing DataContext triggers OnDataContextChanged, which finds no view model and hooks
        // nothing.
        DataContext = null;
    }

    private void UnhookViewModel()
    {
        if (_hookedViewModel == null) return;
        _hookedViewModel.RequestClose -= OnVmRequestClose;
        _hookedViewModel.RequestApplicationExit -= ExitApplication;
        _hookedViewModel = null;
    }
}
