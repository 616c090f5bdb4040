/*
 * Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia.Controls;

namespace TEMImage.Features.DigitalElevationModel.Presentation.Components.DemFiles;

public partial class DemFilesView : UserControl {
    /// <summary>
    /// Named child controls are available only after InitializeComponent returns.
    /// </summary>
    public DemFilesView() => InitializeComponent();
}
