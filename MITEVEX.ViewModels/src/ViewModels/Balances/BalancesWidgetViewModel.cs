/*
 * Adapts the shared balances grid for a dashboard widget. The constructor hands the base the grid
 * content, the instrument selection service and a fixed title, and OnInitialized reshapes the grid
 * before base initialization runs.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Balances
{
    public class BalancesWidgetViewModel : InstrumentWidgetViewModel<BalancesGridViewModel>
    {
        /// <summary>
        /// Every instance passes the base the same title string, "Balances".
        /// </summary>
        public BalancesWidgetViewModel(BalancesGridViewModel content, InstrumentSelectionService instrumentSelection)
            : base(content, instrumentSelection, "Balances")
        {
        }

        /// <summary>
        /// Compact layout for the dashboard widget: no header or toolbox, small header and rows,
        /// and no column grouping.
        /// </summary>
        protected override async Task OnInitialized()
        {
            // The configuration, column and sort calls are chained on the same grid. WithColumns
            // gets the full column set and the eight columns used here. WithSort then orders rows
            // by the user-currency NAV column, largest first.
            Content.DataGrid
                .Configure(x =>
                {
                    // With the header and toolbox hidden, the widget shows only the rows.
                    x.ShowHeader = false;
                    x.ShowToolbox = false;
                    x.HeaderSize = GridElementSize.Small;
                    // Grouping is turned off along with the other compact settings.
                    x.UserCanGroupColumns = false;
                    x.IsRowSmall = true;
                })
                .WithColumns(SWBalanceGridMetadata.Columns.All,
                    new DisplayColumn<SWBalanceDTO, int>[]
                    {
                        SWBalanceGridMetadata.Columns.Coin,
                        SWBalanceGridMetadata.Columns.AssetType,
                        SWBalanceGridMetadata.Columns.PriceInUserCurrency,
                        SWBalanceGridMetadata.Columns.UserCurrencyNav,
                        SWBalanceGridMetadata.Columns.UserCurrencyUPnl,
                        SWBalanceGridMetadata.Columns.BaseCurrencyAvailable,
                        SWBalanceGridMetadata.Columns.BaseCurrencyWalletBalance,
                        SWBalanceGridMetadata.Columns.BaseCurrencyNav,
                    })
                .WithSort((SWBalanceGridMetadata.Columns.UserCurrencyNav, ListSortDirection.Descending));

            // The grid is configured before the base initialization runs.
            await base.OnInitialized();
        }
    }
}
