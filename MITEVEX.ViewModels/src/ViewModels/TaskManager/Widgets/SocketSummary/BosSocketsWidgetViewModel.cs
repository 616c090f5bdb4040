/*
 * Presents the socket summary grid as a dashboard widget titled "Socket Summary" and sets its grid
 * up for a compact layout when initialized.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.SocketSummary;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;


namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.SocketSummary
{
    public class BosSocketsWidgetViewModel : WidgetViewModel<BosSocketsGridViewModel>
    {
        public BosSocketsWidgetViewModel(BosSocketsGridViewModel content) : base(content, "Socket Summary") { }

        /// <summary>
        /// Before base initialization runs, the header and toolbox are hidden, rows are made small,
        /// and only the grid's visible column set is shown.
        /// </summary>
        protected override async Task OnInitialized()
        {
            Content.DataGrid.Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
                x.IsRowSmall = true;
            }).WithColumns(BosSocketGridMetaData.Columns.All, BosSocketGridMetaData.Columns.Visible);
            await base.OnInitialized();
        }
    }
}
