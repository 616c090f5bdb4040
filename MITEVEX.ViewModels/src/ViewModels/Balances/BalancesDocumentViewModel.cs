/*
 * Wraps the balances grid in a document titled "Balances" with the "iconBitcoin" icon. On
 * initialization it sets the grid's full and visible column lists and a descending sort on
 * user-currency NAV, then runs the base initialization.
 */
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.ViewModels.ViewModels.Balances;

/// <summary>
/// Document shell for the Balances view using the BalancesGridViewModel
/// </summary>
public class BalancesDocumentViewModel : DocumentViewModel<BalancesGridViewModel>
{

    public BalancesDocumentViewModel(BalancesGridViewModel content) 
        : base(content, "Balances", "iconBitcoin")
    {
    }

    protected override async Task OnInitialized()
    {
        // The column and sort setup finishes before base.OnInitialized is awaited.
        Content.DataGrid
            .WithColumns(SWBalanceGridMetadata.Columns.All, SWBalanceGridMetadata.Columns.Visible)
            .WithSort((SWBalanceGridMetadata.Columns.UserCurrencyNav, global::System.ComponentModel.ListSortDirection.Descending));

        await base.OnInitialized();
    }
}
