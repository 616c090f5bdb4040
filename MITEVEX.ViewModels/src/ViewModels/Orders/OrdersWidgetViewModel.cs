/*
 * Shows orders as a compact dashboard widget with a live row count in its title. The constructor
 * turns on selection publishing, turns off the link overlay and attaches a header that shares the
 * grid's source and data grid. `OnInitialized` hides the grid header and toolbox, uses small rows
 * with no column grouping, sets the columns, sorts newest first by creation time and filters out
 * orders listed in `OrdersDTOSource.ClearedFromOrders`. It then mirrors the grid's leaf count into
 * `Count` before running the base initialization, and `OnClosed` drops that count subscription.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.DMA;

namespace MITEVEX.ViewModels.ViewModels.Orders
{
    public class OrdersWidgetViewModel : InstrumentAwareWidgetViewModel<OrdersGridViewModel>
    {
        IDisposable? _titleCountSubscription;

        public OrdersWidgetViewModel(IServiceProvider provider, OrdersGridViewModel content, InstrumentSelectionService instrumentSelection, ISWFunnel sWFunnel)
            : base(provider, content, instrumentSelection, OrdersDocumentViewModel.Header)
        {
            PublishSelection = true;
            EnableLinkStateOverlay = false;
            // Passes the content's own source and data grid, so the header's cancel actions work
            // on the rows this widget shows.
            HeaderContent = new OrdersWidgetHeaderViewModel(content.Source, content.DataGrid, sWFunnel);
            HeaderVisible = true;
        }

        protected override async Task OnInitialized()
        {
            // `WithColumns` receives the complete column set and a list of thirteen columns.
            Content.DataGrid
                .Configure(x =>
                {
                    x.ShowHeader = false;
                    x.ShowToolbox = false;
                    x.HeaderSize = VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.GridElementSize.Normal;
                    x.UserCanGroupColumns = false;
                    x.IsRowSmall = true;
                })
                .WithColumns
                (
                    SWOrderGridMetadata.Columns.All,
                    [
                        SWOrderGridMetadata.Columns.SymbolDisplay,
                        SWOrderGridMetadata.Columns.AccountName,
                        SWOrderGridMetadata.Columns.OrderSide,
                        SWOrderGridMetadata.Columns.QuantityExchange,
                        SWOrderGridMetadata.Columns.Price,
                        SWOrderGridMetadata.Columns.AveragePrice,
                        SWOrderGridMetadata.Columns.FilledQuantity,
                        SWOrderGridMetadata.Columns.ExecutionAlgoOrder,
                        SWOrderGridMetadata.Columns.BotOrder,
                        SWOrderGridMetadata.Columns.OrderType,
                        SWOrderGridMetadata.Columns.PostOnly,
                        SWOrderGridMetadata.Columns.ActionText,
                        SWOrderGridMetadata.Columns.FilledPercentage,
                    ]
                )
                .WithSort((SWOrderGridMetadata.Columns.CreationTime, ListSortDirection.Descending))
                .WithFilter(x => !OrdersDTOSource.ClearedFromOrders.Contains(x.UniqueId));

            // Drops any count subscription left from an earlier initialization before creating a
            // new one, so only one stream updates `Count`.
            _titleCountSubscription?.Dispose();
            _titleCountSubscription = Content.DataGrid
                .ObserveLeafCount()
                .Do(x => Count = x).Subscribe();

            // The base initialization runs only after the grid is configured and the count
            // subscription exists.
            await base.OnInitialized();
        }

        protected override Task OnClosed()
        {
            _titleCountSubscription?.Dispose();
            // Cleared so that a later initialization or close does not dispose it again.
            _titleCountSubscription = null;
            return base.OnClosed();
        }
    }
}
