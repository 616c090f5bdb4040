using Avalonia.Controls;
using MITEVEX.Core.Views.Converters;

namespace MITEVEX.Views.Views.Algos.Cells;

public partial class UIAlgoRepresentationActionTextCellView : UserControl
{
    /// <summary>
    /// Colour, visibility and wrapping all come from bindings in the AXAML, so the constructor only
    /// loads it.
    /// </summary>
    public UIAlgoRepresentationActionTextCellView()
    {
        InitializeComponent(true); // <---- to avoid "No precompiled XAML found for MITEVEX.Views.Views.Algos.Cells.UIAlgoRepresentationActionTextCellView, make sure to specify x:Class and include the XAML file as AvaloniaResource" !!!!!!!!!!!!!!!!!
    }
}
