/*
 * Hosts the socket summary grid as a document titled "Socket Summary". On initialization it gives
 * the grid every defined column, shows the visible subset and sorts ascending by exchange, all
 * before base initialization runs.
 */
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.ViewModels.Models;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using System.ComponentModel;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.SocketSummary;

public class BosSocketsDocumentViewModel : DocumentViewModel<BosSocketsGridViewModel>
{
    public BosSocketsDocumentViewModel(BosSocketsGridViewModel content) : base(content, "Socket Summary", "iconWebSocketSummary")
    {
    }

    protected override async Task OnInitialized()
    {
        Content.DataGrid.WithColumns(BosSocketGridMetaData.Columns.All, BosSocketGridMetaData.Columns.Visible)
            .WithSort((BosSocketGridMetaData.Columns.Exchange, ListSortDirection.Ascending));
        
        await base.OnInitialized();
    }
}
