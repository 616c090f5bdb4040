/*
 * Avalonia user control whose content is defined by its paired XAML markup.
 */
using Avalonia.Controls;
using MITEVEX.Models.EngineModels;
using MITEVEX.Views.Behaviors;

namespace MITEVEX.Views.Views.Automations.Actions;

public partial class TradeActionParametersView : UserControl
{
    public TradeActionParametersView()
    {
        // Builds the XAML-defined content; named children exist only after this call.
        InitializeComponent();
    }
}
