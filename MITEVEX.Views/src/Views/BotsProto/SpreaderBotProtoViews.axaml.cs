/*
 * Document view that loads its XAML, plus a SpreadCandleChartView that fixes ChartView to
 * SpreadCandleChartViewModel and adds no members.
 */
using Avalonia.Layout;
using MITEVEX.ViewModels.ViewModels.BotsProto;
using MITEVEX.Core.Views.Views;
using VirtualGrid.Avalonia.Views;

namespace MITEVEX.Views.Views.BotsProto;

public partial class SpreaderBotProtoDocumentView : DocumentView
{
    public SpreaderBotProtoDocumentView()
    {
        InitializeComponent();
    }
}

public partial class SpreadCandleChartView : ChartView<ViewModels.ViewModels.BotsProto.SpreadCandleChartViewModel>
{
}
