/*
 * Code-behind for the trade user control, which does nothing beyond loading its paired XAML layout
 * when constructed.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Core.Views.Controls;
using MITEVEX.ViewModels.ViewModels.Trade;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.Views.Views.Dashboards;
using Avalonia.Media.TextFormatting;

namespace MITEVEX.Views.Views.Trade;

public partial class TradeView : UserControl
{
    public TradeView()
    {
        // Builds the controls declared in the matching markup, so any code that touches them must
        // run after this call.
        InitializeComponent();
    }
}
