/*
 * Three user controls that each only load their XAML. This BotsProtoDocumentView is in the
 * BotsProto namespace and is a separate class from the Billing one.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MITEVEX.Core.Views.Views;
using MITEVEX.ViewModels.ViewModels.BotsProto;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using MITEVEX.TradingView;

namespace MITEVEX.Views.Views.BotsProto;

public partial class BotsProtoDocumentView : UserControl
{
    public BotsProtoDocumentView()
    {
        InitializeComponent();
    }
}

public partial class BotFeedbackView : UserControl
{
    public BotFeedbackView()
    {
        InitializeComponent();
    }
}

public partial class BotProtoTableHeaderView : UserControl
{
    public BotProtoTableHeaderView()
    {
        InitializeComponent();
    }
}
