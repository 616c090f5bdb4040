using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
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
using MITEVEX.Utilities.DataManagement;
using MITEVEX.ViewModels.DataManagement.Data;
using MITEVEX.ViewModels.Modals;
using MITEVEX.ViewModels.ViewModels.Billing;
using MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;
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
    public partial class BillingPaymentsView : UserControl
    {
        /// <summary>
        /// A pure XAML view for the billing payments screen. All content arrives through bindings
        /// to the data context, so the constructor only loads the markup.
        /// </summary>
        public BillingPaymentsView()
        {
            // Named elements from the XAML exist only after this call, so any setup code belongs
            // below it.
            InitializeComponent();

        }
    }
}
