/*
 * A window that closes itself when its GpsExportViewModel raises RequestClose. It re-subscribes on
 * every DataContext change and on open, dropping the prior subscription first. On close it
 * unsubscribes and disposes the native taskbar-style registration made in the constructor.
 */
using System;
using Avalonia.Controls;
using TEMImage.Features.Export.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.Export.Presentation.Views;

/// <summary>
/// Dialog for exporting GPS trace data.
/// </summary>
public partial class GpsExportView : Window
{
    private readonly IDisposable _nativeWindowStylesRegistration;
    /// <summary>
    /// Remembers the view model actually subscribed, so a later DataContext swap unsubscribes the
    /// old one rather than the new.
    /// </summary>
    private GpsExportViewModel? _hookedViewModel;

    public GpsExportView()
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
    }

    public GpsExportView(GpsExportViewModel gpsExportViewModel) : this()
    {
        DataContext = gpsExportViewModel;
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
    }

    protected override void OnClosed(EventArgs e)
    {
        UnhookViewModel();
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void HookCloseRequest()
    {
        UnhookViewModel();

        if (DataContext is GpsExportViewModel ViewModel)
        {
            _hookedViewModel = ViewModel;
            // Removing before adding means hooking the same view model twice, such as on
            // DataContext set then open, leaves one handler.
            ViewModel.RequestClose -= OnVmRequestClose;
            ViewModel.RequestClose += OnVmRequestClose;
        }
    }

    private void OnVmRequestClose()
    {
        WindowChrome.Close(this);
    }

    private void UnhookViewModel()
    {
        if (_hookedViewModel is null) return;

        _hookedViewModel.RequestClose -= OnVmRequestClose;
        _hookedViewModel = null;
    }
}
