using Avalonia.Controls;

namespace TEMImage.Features.ProfilePlot.Presentation.Views;

/// <summary>
/// Profile Plot plugin main window (ModelPlotView direct usage).
/// The display mode (1D / Interpolated / Both) and the colour scale are bound to the ViewModel.
/// </summary>
public partial class ProfilePlotWindow : Window
{
    /// <summary>
    /// Static Constructor: ContextMenu pattern registration
    /// </summary>
    static ProfilePlotWindow()
    {
        // Runs once before any instance exists, so the "ProfileModels" context menu key used by
        // the plot in XAML resolves when the window loads.
        Shared.UI.ContextMenu.ModelsContextMenu.EnsureRegistered();
    }

    /// <summary>
    /// constructor
    /// </summary>
    public ProfilePlotWindow()
    {
        // Loads the XAML layout; the ViewModel is supplied from outside as DataContext.
        InitializeComponent();
    }
}
