/*
 * Window that loads its markup layout; the manager sets its DataContext.
 */
namespace TEMImage.Shared.UI.Views.ProcessingSection;

public partial class PlottingSectionWindow : Avalonia.Controls.Window
{
    public PlottingSectionWindow()
    {
        InitializeComponent();
    }
}
