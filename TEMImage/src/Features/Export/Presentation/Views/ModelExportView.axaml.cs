/*
 * Hosts the export view model in a window that closes itself when the view model raises
 * RequestClose. The subscription is renewed on each data context change and on open, always
 * releasing the previous view model first, and is removed on close along with the native taskbar
 * styles. Callers can cap the height to the owner's screen before showing.
 */
using System;
using Avalonia.Controls;
using TEMImage.Features.Export.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;
using TEMImage.Shared.UI.WIndowSizing;

namespace TEMImage.Features.Export.Presentation.Views;

public partial class ModelExportView : Window, IPreShowScreenConstrainable
{
    /// <summary>
    /// Disposed in OnClosed.
    /// </summary>
    private readonly IDisposable _nativeWindowStylesRegistration;
    /// <summary>
    /// Remembers which view model holds the handler, so unhooking still reaches it after
    /// DataContext has changed.
    /// </summary>
    private ModelExportViewModel? _hookedViewModel;

    public ModelExportView()
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
    }

    public ModelExportView(ModelExportViewModel modelExportViewModel) : this()
    {
        DataContext = modelExportViewModel;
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

    public void ConstrainToOwnerScreen(Window owner)
    {
        var screen = owner.Screens?.ScreenFromWindow(owner) ?? owner.Screens?.Primary;
        if (screen is null) { return; }
        // WorkingArea is in physical pixels; dividing by Scaling gives device-independent units,
        // e.g. 2160 / 1.5 = 1440.
        double bottomEdge = screen.WorkingArea.Height / screen.Scaling;
        // A smaller finite positive MaxHeight is kept; otherwise the screen bound replaces it.
        MaxHeight = double.IsFinite(MaxHeight) && MaxHeight > 0
            ? Math.Min(MaxHeight, bottomEdge)
            : bottomEdge;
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
        if (DataContext is ModelExportViewModel vm)
        {
            _hookedViewModel = vm;
            // Removing first prevents a double subscription when OnOpened hooks the same view
            // model again.
            vm.RequestClose -= OnVmRequestClose;
            vm.RequestClose += OnVmRequestClose;
        }
    }

    private void OnVmRequestClose() => WindowChrome.Close(this);

    private void UnhookViewModel()
    {
        if (_hookedViewModel is not null) { _hookedViewModel.RequestClose -= OnVmRequestClose; _hookedViewModel = null; }
    }
}
