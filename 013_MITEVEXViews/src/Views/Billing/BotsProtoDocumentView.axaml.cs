using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Core;
using LoadingIndicators.Avalonia;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.Utilities.Events;
using MITEVEX.Core.Utilities.SWTimers;
using MITEVEX.Core.Utilities.Utilities;
using MITEVEX.Core.ViewModels.Base;
using MITEVEX.Core.ViewModels.TradingView;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Grids;
using MITEVEX.Core.ViewModels.ViewModels.Trading;
using MITEVEX.Core.Views.Tabs;
using MITEVEX.Core.Views.Views;
using MITEVEX.Core.Views.Views.CanvasCharts;
using MITEVEX.Core.Views.Views.Grids;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Public.ExchangeInformation;
using MITEVEX.Models.EngineModels.DTO.ExchangeStreamingDTO;
using MITEVEX.Models.EngineModels.Messaging.ResponseMessages;
using MITEVEX.Models.EngineModels.RTT;
using MITEVEX.Models.EngineModels.RTT.Candles;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Orders;
using MITEVEX.Models.Orders.OrderTypes;
using MITEVEX.Models.Trading;
using MITEVEX.Models.Trading.StrategyBot;
using MITEVEX.Utilities.DataManagement;
using MITEVEX.ViewModels.DataManagement.Data;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.Crosshair;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.Grid;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.Views;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.WaterWall;
using MITEVEX.ViewModels.ViewModels.Crypto_Control;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using MITEVEX.ViewModels.ViewModels.Fixed_Income;
using MITEVEX.ViewModels.ViewModels.Forex;
using MITEVEX.ViewModels.ViewModels.Options_Chain;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.OrderTicket;
using MITEVEX.ViewModels.ViewModels.ResearchTabs.Charts.History;
using MITEVEX.ViewModels.ViewModels.ResearchTabs.Charts.TileCharts.ChartPages.TheBigTile;
using MITEVEX.ViewModels.ViewModels.ResearchTabs.Scanner;
using MITEVEX.ViewModels.ViewModels.Trade_Tabs.OrdersGrid;
using MITEVEX.ViewModels.ViewModels.VirtualGridHelpers;
using MITEVEX.ViewModels.ViewModels.Watchlist;

namespace MITEVEX.Views.Views.Billing
{
    public partial class BotsProtoDocumentView : UserControl
    {
        public BotsProtoDocumentView()
        {
            InitializeComponent();

            // Wired on every data context change rather than once, so a new document view model
            // assigned to this view also gets its grid pointed at this view's border. A context
            // assigned before this subscription, such as one set in the markup, does not raise the
            // handler.
            DataContextChanged += (sender, e) =>
            {
                // Only a document wrapping BotFatherProtoViewModel is handled; any other context,
                // including null, leaves the grid untouched.
                if (DataContext is Core.ViewModels.ViewModels.Documents.DocumentViewModel<ViewModels.ViewModels.BotsProto.BotFatherProtoViewModel> dataContext)
                {
                    // The data grid must be this concrete view type to accept the border; other
                    // implementations are skipped without notice.
                    if (dataContext.Content.BotProtoGrid.DataGrid is BotProtoGridView grid)
                    {
                        // MainBorder is a named element from this view's XAML and exists here
                        // because InitializeComponent ran before the handler was attached.
                        grid.DataGridBorder = MainBorder;
                    }
                }
            };
        }
    }
}
