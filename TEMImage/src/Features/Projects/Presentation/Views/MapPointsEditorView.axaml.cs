/*
 * Hosts the map points editor view model as a window, keeps the result it sends when asking to
 * close, and holds a native taskbar style registration while open.
 */
using System;
using Avalonia.Controls;
using TEMImage.Features.Projects.Presentation.Dialogs;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.Projects.Presentation.Views;

public partial class MapPointsEditorView : Window
{
    private readonly IDisposable _nativeWindowStylesRegistration;

    public MapPointsEditorResult? Result { get; private set; }

    public MapPointsEditorView(MapPointsEditorViewModel viewModel)
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += result =>
        {
            // Result stays null if the window is closed without this event firing.
            Result = result;
            WindowChrome.Close(this);
        };
        Title = viewModel.Title;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases the registration taken in the constructor.
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }
}
