/*
 * Avalonia window for the Single Sounding view: it loads its XAML, and the second constructor also
 * binds a given view model as DataContext.
 */
using Avalonia.Controls;
using TEMImage.Features.SingleSounding.Presentation.ViewModels;

namespace TEMImage.Features.SingleSounding.Presentation.Windows;

public partial class SingleSoundingWindow : Window
{
    public SingleSoundingWindow()
    {
        InitializeComponent();
    }

    public SingleSoundingWindow(SingleSoundingViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
