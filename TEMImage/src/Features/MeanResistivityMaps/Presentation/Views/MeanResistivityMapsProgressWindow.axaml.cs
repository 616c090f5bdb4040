/*
 * Shows a progress window that closes itself once its view model reports that the work completed
 * or was canceled. The constructor registers native taskbar styles, sets the view model as
 * DataContext and subscribes to its PropertyChanged. When the window closes, it unsubscribes and
 * releases the style registration. The cancel button asks for confirmation through a message
 * dialog before asking the view model to cancel.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.MeanResistivityMaps.Presentation.ViewModels;
using TEMImage.Lang;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.Windowing;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.MeanResistivityMaps.Presentation.Views;

public partial class MeanResistivityMapsProgressWindow : Window
{
    /// <summary>
    /// Created before InitializeComponent and disposed in OnClosed, so the native style hook is
    /// released when the window closes.
    /// </summary>
    private readonly IDisposable _nativeWindowStylesRegistration;
    private MeanResistivityMapsProgressWindowViewModel? _viewModel;

    public MeanResistivityMapsProgressWindow(MeanResistivityMapsProgressWindowViewModel viewModel)
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();

        // wire CloseCommand, no maximize support
        HeaderPanel.CloseCommand = new RelayCommand(Close);

        DataContext = viewModel;
        WireViewModel(viewModel);

        // Passing null detaches the PropertyChanged handler, so the view model stops referencing
        // the closed window.
        Closed += (_, _) => WireViewModel(null);
    }

    protected override void OnClosed(EventArgs e)
    {
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void WireViewModel(MeanResistivityMapsProgressWindowViewModel? viewModel)
    {
        // Wiring the same instance again returns early, so the handler is never subscribed twice.
        if (ReferenceEquals(_viewModel, viewModel))
        {
            return;
        }

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }

        _viewModel = viewModel;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;
            // If the view model is already completed or canceled when wired, the matching change
            // may have been raised already, so the window closes immediately instead of waiting.
            if (_viewModel.IsCompleted || _viewModel.IsCanceled)
            {
                Close();
            }
        }
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MeanResistivityMapsProgressWindowViewModel vm)
        {
            return;
        }

        if (e.PropertyName == nameof(vm.IsCompleted) && vm.IsCompleted)
        {
            // Close is posted to the UI thread because PropertyChanged may be raised from a worker
            // thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        }
        else if (e.PropertyName == nameof(vm.IsCanceled) && vm.IsCanceled)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        }
    }

    private void Close_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void Cancel_OnClick(object? sender, RoutedEventArgs e)
    {
        // Without a progress view model as DataContext there is nothing to cancel.
        if (DataContext is not MeanResistivityMapsProgressWindowViewModel vm)
        {
            return;
        }

        var dialog = ServiceLocator.Get<IMessageDialog>();
        var confirmed = await dialog.ShowConfirmAsync(
            Lang.Resources.MeanRes_CancelOperation,
            Lang.Resources.MeanRes_CancelConfirm,
            Lang.Resources.Button_Yes,
            Lang.Resources.Button_No);

        // Declining leaves the operation running and the window open.
        if (!confirmed)
        {
            return;
        }

        vm.RequestCancel();
    }
}
