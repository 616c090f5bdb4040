using Avalonia.Controls;

namespace TEMImage.Features.SingleSounding.Presentation.Views;

/// <summary>One sounding: the line, station and inversion pickers, its decay curves, its 1D model and its position.</summary>
public partial class SingleSoundingView : UserControl
{
    public SingleSoundingView()
    {
        InitializeComponent();
    }
}
