/*
 * Builds a compact watchlist widget around a grid. On initialization it registers the watchlist
 * columns and sets their labels and formats, hides the grid chrome, and sorts by 24-hour volume,
 * descending. Through ConfigureRow it hands each row the grid content, the favourites service and
 * the add menu item. When the selected instrument changes, the matching row is selected in the
 * grid. The header shows an add-item view model built on the same favourites service.
 */
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels.Watchlist;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.Utilities;

using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.Utils;

using System.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.Watchlist
{
    public class WatchlistWidgetViewModel : InstrumentAwareWidgetViewModel<WatchlistGridViewModel>
    {
        private readonly InstrumentSelectionService _dmaSelection;
        private readonly IFavouriteInstrumentsService _favouriteInstrumentsService;
        private IDisposable _selectionSubscription;

        /// <summary>
        /// ConfigureRow reads this property each time it runs, so each row receives whatever value
        /// it holds at that moment.
        /// </summary>
        public MenuItemViewModel AddNewDMAMenuItem { get; set; }

        public WatchlistWidgetViewModel(IServiceProvider provider, WatchlistGridViewModel content, 
            IFavouriteInstrumentsService favouriteInstrumentsService, InstrumentSelectionService dmaSelection) 
            : base(provider, content, dmaSelection, "Watchlist")
        {
            // Both are base-class settings: selection publishing is switched on and the link-state
            // overlay is switched off for this widget.
            PublishSelection = true;
            EnableLinkStateOverlay = false;
            _dmaSelection = dmaSelection;
            _favouriteInstrumentsService = favouriteInstrumentsService;
            HeaderContent = new WatchlistAddItemViewModel(favouriteInstrumentsService);
        }

        protected override async Task OnInitialized()
        {
            // Registers all watchlist columns together with a list of four of them. Each chained
            // call adds further settings, and the chain finishes before base initialization runs.
            Content.DataGrid.WithColumns(SWWatchlistGridMetadata.Columns.All,
                    [
                        SWWatchlistGridMetadata.Columns.SymbolDisplay,
                        SWWatchlistGridMetadata.Columns.LastPrice,
                        SWWatchlistGridMetadata.Columns.Change24H,
                        SWWatchlistGridMetadata.Columns.Volume24HInUserCurrency])
                .Configure(x =>
                    {
                        // Hides the header and toolbox and shrinks header and rows, leaving a grid
                        // of compact data rows only.
                        x.ShowHeader = false;
                        x.ShowToolbox = false; 
                        x.HeaderSize = GridElementSize.Tiny;
                        x.UserCanGroupColumns = false;
                        x.IsRowSmall = true;
                    })
                .ConfigureAllColumns(x => x.ColumnSettings.CanUserResize = false)
                .ConfigureColumn(SWWatchlistGridMetadata.Columns.SymbolDisplay, x =>
                    {
                        x.ColumnSettings.IsFullCellTradeStyle = true;
                    })
                .ConfigureColumn(SWWatchlistGridMetadata.Columns.OpenInterestInUserCurrency, x =>
                {
                    // Open-interest and volume columns get short labels and the adaptive
                    // zero-decimal numeric format.
                    x.Name = "OI";
                    x.ColumnSettings.IconVisible = false;
                    x.ColumnSettings.Format = ColumnFormatting.Numeric0Adaptive;
                })
                .ConfigureColumn(SWWatchlistGridMetadata.Columns.OpenInterestInDefaultQuantityCurrency, x =>
                {
                    x.Name = "OI (Exch)";
                    x.ColumnSettings.IconVisible = false;
                    x.ColumnSettings.Format = ColumnFormatting.Numeric0Adaptive;
                })
                .ConfigureColumn(SWWatchlistGridMetadata.Columns.OpenInterestInUserCurrency, x =>
                {
                    x.ColumnSettings.Format = ColumnFormatting.Numeric0Adaptive;
                })
                .ConfigureColumn(SWWatchlistGridMetadata.Columns.OpenInterestInDefaultQuantityCurrency, x =>
                {
                    x.ColumnSettings.Format = ColumnFormatting.Numeric0Adaptive;
                })
                .ConfigureColumn(SWWatchlistGridMetadata.Columns.Volume24HInUserCurrency, x => 
                {
                    // Hides the currency marker, so the cell shows only the adaptively formatted
                    // number.
                    x.Name = "Vol";
                    x.ColumnSettings.CurrencyVisible = false;
                    x.ColumnSettings.Format = ColumnFormatting.Numeric0Adaptive;
                })
                .ConfigureColumn(SWWatchlistGridMetadata.Columns.LastPrice, x =>
                {
                    x.Name = "Last Px";
                    x.ColumnSettings.CurrencyVisible = false;
                })
                .ConfigureColumn(SWWatchlistGridMetadata.Columns.SymbolDisplay, x =>
                    {
                        x.ColumnSettings.IconVisible = true;
                    })
                .ConfigureColumn(SWWatchlistGridMetadata.Columns.Change24H, x =>
                {
                    x.Name = "24H";
                })
                .WithSort((SWWatchlistGridMetadata.Columns.Volume24HInUserCurrency, ListSortDirection.Descending))
                .ConfigureRow(ConfigureRow);

            // Runs after the grid chain, so the grid is already configured when base
            // initialization starts.
            await base.OnInitialized();
        }

        private void ConfigureRow(WatchlistItemViewModel x)
        {
            // Content is passed in two parameter positions of SetServices, alongside the
            // favourites service and the menu item.
            x.SetServices(Content, _favouriteInstrumentsService, Content, AddNewDMAMenuItem);
        }

        protected override Task OnClosed()
        {
            // Disposes the selection subscription, if one is held, before base teardown.
            _selectionSubscription?.Dispose();
            
            return base.OnClosed();
        }

        protected override void OnInstrumentSelectionChanged(InstrumentViewModel instrument)
        {
            try
            {
                // Base handling runs before the null check, so a null instrument still reaches the
                // base class.
                base.OnInstrumentSelectionChanged(instrument);

                if (instrument == null)
                {
                    return;
                }

                // A row matches only when both SymbolSW and ExchangeName equal the instrument's,
                // and rows with a null Row are skipped. For example, one symbol listed on two
                // exchanges gives two rows, and only the row for the instrument's exchange is
                // chosen. If no row matches, the grid selection is left unchanged.
                WatchlistItemViewModel watchlistItem = Content.DataGrid.Rows.FirstOrDefault(r => r.Row != null && r.Row.SymbolSW == instrument.SymbolSW && r.Row.ExchangeName == instrument.ExchangeName);
                if (watchlistItem != null)
                {
                    // SelectSingle is called only when the matching row is not already selected.
                    if (!watchlistItem.Selected)
                    {
                        Content.DataGrid.SelectSingle(watchlistItem);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so it does not reach the code that
                // raised the selection change.
                GlobalServices.Logger.Error_UI(e, "OnInstrumentSelectionChanged");
            }
        }

        // Double-tapping a row does nothing in this widget. The widget base has no row
        // double-tap handler, so nothing needs to be overridden for that.
    }
}
