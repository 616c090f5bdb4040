/*
 * Avalonia dialog window bound to a DigitalElevationModelViewModel. It closes itself when the view
 * model raises RequestClose, and reports its own closing back through OnDialogClosed. The close
 * subscription is set up again on construction, on data-context change and on open, and each time
 * any earlier one is dropped first. On close, that subscription and the native taskbar style
 * registration are released. The window also caps its height to the owner's screen, sits higher on
 * short screens, and lifts itself whenever a resize would push its bottom past the working area.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TEMImage.Features.DigitalElevationModel.Presentation.ViewModels;
using TEMImage.Shared.UI.WIndowSizing;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.DigitalElevationModel.Presentation.Views;

public partial class DigitalElevationModelView : Window, IPreShowScreenConstrainable
{
    private readonly IDisposable _nativeWindowStylesRegistration;

    public DigitalElevationModelView(DigitalElevationModelViewModel viewModel)
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        DataContext = viewModel;

        HookCloseRequest();
    }

    public void ConstrainToOwnerScreen(Window owner)
    {
        var screen = owner.Screens.ScreenFromWindow(owner) ?? owner.Screens.Primary;
        if (screen == null)
            return;

        // WorkingArea is in physical pixels, so dividing by Scaling gives the units MaxHeight
        // uses: 1040 px at 1.25 gives 832. Min keeps any smaller existing limit.
        MaxHeight = Math.Min(MaxHeight, screen.WorkingArea.Height / screen.Scaling);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        HookCloseRequest();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ClientSizeProperty && IsVisible)
            KeepBottomOnScreen();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        RepositionForShortScreen();
        WindowChrome.EnsureModalAttention(this);

        HookCloseRequest();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Всегда сигналим во ВМ, что диалог закрыт.
        (DataContext as DigitalElevationModelViewModel)?.OnDialogClosed();

        // Снимаем обработчик RequestClose с ВМ, чтобы не было утечки ссылки на закрытое окно.
        UnhookViewModel();
        _nativeWindowStylesRegistration.Dispose();

        base.OnClosed(e);
    }

    private void HookCloseRequest()
    {
        UnhookViewModel();

        if (DataContext is DigitalElevationModelViewModel viewModel)
        {
            _hookedViewModel = viewModel;
            // Removing before adding prevents a double subscription when the same view model is
            // hooked again.
            viewModel.RequestClose -= OnVmRequestClose;
            viewModel.RequestClose += OnVmRequestClose;
        }
    }

    private DigitalElevationModelViewModel? _hookedViewModel;

    private void OnVmRequestClose()
    {
        // Post queues the close on the UI thread, so it runs after the raising code returns.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => WindowChrome.Close(this));
    }

    private void RepositionForShortScreen()
    {
        // Сдвигаем окно вниз только на экранах с рабочей областью ≤ 1080 пикселей.
        var screen = Screens.ScreenFromVisual(this) ?? Screens.Primary;
        if (screen == null || screen.WorkingArea.Height > 1080)
            return;

        var width = Bounds.Width * RenderScaling;
        var height = Bounds.Height * RenderScaling;

        var x = screen.WorkingArea.X + Math.Max(0, (screen.WorkingArea.Width - width) / 2);
        // A quarter of the free height places the window above centre: 1040 px free height with an
        // 800 px window gives an offset of 60.
        var y = screen.WorkingArea.Y + Math.Max(0, (screen.WorkingArea.Height - height) / 4);

        Position = new PixelPoint((int)x, (int)y);
    }

    private void KeepBottomOnScreen()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null)
            return;

        var workingArea = screen.WorkingArea;
        // FrameSize includes borders and title bar. Ceiling rounds up so the bottom edge is never
        // left past the working area.
        var frameHeight = (int)Math.Ceiling(
            (FrameSize ?? ClientSize).Height * RenderScaling);
        // Max keeps the top inside the working area when the window is taller than it: Bottom 1040
        // and frame 1100 give 0, not -60.
        var maxY = Math.Max(workingArea.Y, workingArea.Bottom - frameHeight);

        if (Position.Y > maxY)
            Position = new PixelPoint(Position.X, maxY);
    }

    private void UnhookViewModel()
    {
        if (_hookedViewModel == null)
            return;
        _hookedViewModel.RequestClose -= OnVmRequestClose;
        _hookedViewModel = null;
    }
}
