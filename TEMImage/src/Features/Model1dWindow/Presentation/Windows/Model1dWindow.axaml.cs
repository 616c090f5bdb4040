/*
 * Binds the injected view model as DataContext, keeps the window above other windows, and has the
 * view model detach from settings once the window closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TEMImage.Features.Model1dWindow.Presentation.ViewModels;

namespace TEMImage.Features.Model1dWindow.Presentation.Windows;

public partial class Model1dWindow : Window
{
    public Model1dWindow(Model1dWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Topmost = true;

        Closed += (_, _) =>
        {
            viewModel.DetachFromSettings();
        };

    }
}
