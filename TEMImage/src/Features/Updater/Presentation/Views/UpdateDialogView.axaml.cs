/*
 * Window code for an update dialog that subscribes to its view model's events and answers them
 * with further modal dialogs: an update decision prompt, a license renewal notice and release
 * notes. Subscriptions follow whichever view model is the DataContext. They are refreshed on
 * construction, on DataContext change and on open, and removed on close together with the native
 * taskbar style registration. The decision prompt can start on open, on an IsUpdateAvailable
 * change or on an explicit request, and the user's choice is passed to the view model's install
 * commands.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using TEMImage.Features.Updater.Presentation.ViewModels;
using TEMImage.Shared.UI.MessageDialogs;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.Updater.Presentation.Views;

public partial class UpdateDialogView : Window
{
    /// <summary>
    /// Created before InitializeComponent and disposed in OnClosed after the view model is
    /// unhooked.
    /// </summary>
    private readonly IDisposable _nativeWindowStylesRegistration;
    /// <summary>
    /// The view model whose events are currently subscribed, or null. Handlers read the view model
    /// from here rather than from DataContext.
    /// </summary>
    private UpdateDialogViewModel? _hookedViewModel;
    /// <summary>
    /// Set while the decision prompt is showing, so any trigger that fires meanwhile returns early
    /// instead of stacking a second prompt.
    /// </summary>
    private bool _isUpdateDecisionPromptOpen;
    /// <summary>
    /// Version last prompted for. An unforced prompt skips when the available version equals it, so
    /// a repeated IsUpdateAvailable change for the same version asks only once; a forced request
    /// still asks again.
    /// </summary>
    private string? _promptedUpdateVersion;

    public UpdateDialogView(UpdateDialogViewModel vm)
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        DataContext = vm;
        // HookCloseRequest unhooks first, so calling it again after the DataContext assignment
        // leaves one subscription per event.
        HookCloseRequest();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        HookCloseRequest();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowChrome.EnsureModalAttention(this);
        HookCloseRequest();
        // Started here rather than in the constructor because the prompt requires IsVisible; the
        // task is not awaited.
        _ = PromptForUpdateDecisionAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        UnhookViewModel();
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void HookCloseRequest()
    {
        // Detaching first leaves a replaced view model unsubscribed; each -= before += keeps a
        // single handler when the same view model is hooked again.
        UnhookViewModel();
        if (DataContext is UpdateDialogViewModel vm)
        {
            _hookedViewModel = vm;
            vm.RequestClose -= OnVmRequestClose;
            vm.RequestClose += OnVmRequestClose;
            vm.AvailableUpdateRequested -= OnAvailableUpdateRequested;
            vm.AvailableUpdateRequested += OnAvailableUpdateRequested;
            vm.UnavailableUpdateRequested -= OnUnavailableUpdateRequested;
            vm.UnavailableUpdateRequested += OnUnavailableUpdateRequested;
            vm.ReleaseNotesRequested -= OnReleaseNotesRequested;
            vm.ReleaseNotesRequested += OnReleaseNotesRequested;
            vm.ReleaseNotesVersionRequested -= OnReleaseNotesVersionRequested;
            vm.ReleaseNotesVersionRequested += OnReleaseNotesVersionRequested;
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnVmRequestClose()
    {
        WindowChrome.Close(this);
    }

    /// <summary>
    /// Only IsUpdateAvailable changes lead to a prompt; the prompt's own guards decide whether it
    /// actually shows.
    /// </summary>
    private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UpdateDialogViewModel.IsUpdateAvailable))
        {
            await PromptForUpdateDecisionAsync();
        }
    }

    private async void OnAvailableUpdateRequested()
    {
        // force skips only the already-prompted-version check; a missing update, an open prompt or
        // a hidden window still block it.
        await PromptForUpdateDecisionAsync(force: true);
    }

    private async void OnUnavailableUpdateRequested()
    {
        await ShowLicenseRenewalAsync();
    }

    private async void OnReleaseNotesRequested()
    {
        await ShowReleaseNotesAsync();
    }

    private async void OnReleaseNotesVersionRequested(string version)
    {
        await ShowReleaseNotesAsync(version);
    }

    /// <summary>
    /// A null version opens the notes with no preselection; a given version must have notes of its
    /// own or nothing opens.
    /// </summary>
    private async Task ShowReleaseNotesAsync(string? selectedVersion = null)
    {
        var vm = _hookedViewModel;
        if (vm == null || !vm.HasReleaseNotes)
        {
            return;
        }

        if (selectedVersion != null && !vm.HasReleaseNotesForVersion(selectedVersion))
        {
            return;
        }

        var dialog = new ReleaseNotesDialogView(vm.ReleaseHistory, selectedVersion);
        await dialog.ShowForResult(this);
    }

    private async Task PromptForUpdateDecisionAsync(bool force = false)
    {
        var vm = _hookedViewModel;
        if (vm == null
            || !vm.IsUpdateAvailable
            || _isUpdateDecisionPromptOpen
            || !IsVisible
            || (!force && _promptedUpdateVersion == vm.AvailableUpdateVersion))
        {
            return;
        }

        _isUpdateDecisionPromptOpen = true;
        // Recorded before the await, so triggers arriving while the prompt is open see this
        // version as already handled.
        _promptedUpdateVersion = vm.AvailableUpdateVersion;

        var message = string.Format(Lang.Resources.Updater_UpdateDecisionMessage, vm.AvailableUpdateVersion);
        if (vm.HasInstallFailure)
        {
            // Any install failure text is placed above the question, separated by a blank line.
            message = vm.InstallFailureMessage + Environment.NewLine + Environment.NewLine + message;
        }

        var messageBlock = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };

        var dialog = MessageDialog.CreateCustom(
            Lang.Resources.Updater_UpdateAvailable,
            messageBlock,
            [
                new Shared.UI.MessageDialogs.ViewModels.MessageDialogButtonViewModel(
                    Lang.Resources.Updater_UpdateOnExitButton,
                    DialogButtonEnum.No,
                    isPrimary: false),
                new Shared.UI.MessageDialogs.ViewModels.MessageDialogButtonViewModel(
                    Lang.Resources.Updater_UpdateNowButton,
                    DialogButtonEnum.Yes,
                    isPrimary: false)
            ]);

        // The theme width is used only when the resource resolves to a double; otherwise the
        // dialog keeps its default width.
        if (Avalonia.Application.Current?.TryFindResource("Window.Width.Small", ActualThemeVariant, out var smallModalWidth) == true && smallModalWidth is double smallWidth)
            dialog.Width = smallWidth;

        var result = await dialog.ShowForResult(this);
        // Cleared before a command runs, so a later forced request can prompt again even while
        // installation proceeds.
        _isUpdateDecisionPromptOpen = false;

        // Yes installs now and No installs on restart, each only if its command can execute; any
        // other result, such as closing the dialog, changes nothing.
        if (result == DialogButtonEnum.Yes && vm.DownloadAndInstallCommand.CanExecute(null))
        {
            await vm.DownloadAndInstallCommand.ExecuteAsync(null);
        }
        else if (result == DialogButtonEnum.No && vm.InstallOnRestartCommand.CanExecute(null))
        {
            await vm.InstallOnRestartCommand.ExecuteAsync(null);
        }
    }

    private async Task ShowLicenseRenewalAsync()
    {
        var vm = _hookedViewModel;
        // The renewal notice is shown only when the view model reports an update the user cannot
        // install.
        if (vm == null || !vm.HasUnavailableUpdate)
        {
            return;
        }

        var result = await MessageDialog.Show(
            this,
            Lang.Resources.ResourceManager.GetString("Startup_UnsupportedUpdateTitle")!,
            string.Format(Lang.Resources.ResourceManager.GetString("Startup_UnsupportedUpdateMessage")!, vm.LatestPublishedVersion),
            [
                new Shared.UI.MessageDialogs.ViewModels.MessageDialogButtonViewModel(
                    Lang.Resources.ResourceManager.GetString("Startup_ContactSales")!,
                    DialogButtonEnum.Yes),
                new Shared.UI.MessageDialogs.ViewModels.MessageDialogButtonViewModel(
                    Lang.Resources.Button_Close,
                    DialogButtonEnum.Cancel)
            ]);

        // Only the contact button acts; Cancel or dismissing the dialog does nothing.
        if (result == DialogButtonEnum.Yes)
        {
            vm.ContactSalesCommand.Execute(null);
        }
    }

    private void UnhookViewModel()
    {
        if (_hookedViewModel == null)
        {
            return;
        }

        _hookedViewModel.RequestClose -= OnVmRequestClose;
        _hookedViewModel.AvailableUpdateRequested -= OnAvailableUpdateRequested;
        _hookedViewModel.UnavailableUpdateRequested -= OnUnavailableUpdateRequested;
        _hookedViewModel.ReleaseNotesRequested -= OnReleaseNotesRequested;
        _hookedViewModel.ReleaseNotesVersionRequested -= OnReleaseNotesVersionRequested;
        _hookedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        // Clearing the field makes a second call return at the null check.
        _hookedViewModel = null;
    }
}
