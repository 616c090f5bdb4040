using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Views.Automations.Converters;
using VirtualGrid.Common;

namespace MITEVEX.Views.Views.Automations.Cells;

/// <summary>
/// The markup reads the row's Name, IsLoading and State from the cell's Value (the row view model).
/// </summary>
public partial class UIAutomationRepresentationNameCellView : UserControl
{
    public UIAutomationRepresentationNameCellView()
    {
        // Loads the markup, which holds all content and bindings; without this call the cell stays
        // empty.
        InitializeComponent();
    }
}
