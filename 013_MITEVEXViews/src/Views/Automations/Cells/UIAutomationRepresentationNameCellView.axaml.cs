using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Views.Automations.Converters;
using VirtualGrid.Common;

namespace MITEVEX.Views.Views.Automations.Cells;

/// <summary>
/// The markup reads Value.LoadState, Value.State and Value.StateUpdatedAt from the data context.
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
