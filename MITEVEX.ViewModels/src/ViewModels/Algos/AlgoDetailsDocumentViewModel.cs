/*
 * Presents the algo grid as a tradable dashboard document. Its header count tracks algos that are
 * Working and not archived, and a toggle on the table header can hide archived rows. The
 * constructor starts the count subscription and attaches the header view model. OnInitialized then
 * sets the columns, a newest-first start-time sort and the archive filter. OnClosed disposes the
 * count subscription.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Aggregation;
using ReactiveUI;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Algos.TableHeader;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Algos;

public class AlgoDetailsDocumentViewModel : CanTradeDocumentViewModel<AlgoGridViewModel>
{
    public static string Header = "Algo Details";
    public static string IconKey = "iconAlgoDetails";
    private readonly IDisposable _headerCountSubscription;
    private readonly AlgoDetailsTableHeaderViewModel _headerContent; //We need a reference for that hide box thing to work

    public AlgoDetailsDocumentViewModel(AlgoGridViewModel content, DashboardManager dashboardManager, ITabManager tabManager) : base(dashboardManager, content, tabManager, Header, IconKey)
    {
        // The count reads the provider cache, not the grid, so it ignores the grid filter: a
        // Working algo that is archived is never counted, even when HideArchived is off and the
        // row is shown.
        _headerCountSubscription = Content.AlgoProvider.Cache
            .Connect()
            .Filter(y => y.LastKnownState == MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Working && !y.Archived)
            .Count()
            .Do(x => base.Count = x).Subscribe();


        // This must be set in the constructor, because the filter in OnInitialized reads
        // _headerContent and subscribes to its HideArchived changes.
        _headerContent = new AlgoDetailsTableHeaderViewModel(Content);

        (Content.DataGrid).HeaderContent = _headerContent;
    }

    protected override async Task OnInitialized()
    {
        Content.DataGrid
            .WithColumns(UIAlgoRepresentationGridMetadata.Columns.All, UIAlgoRepresentationGridMetadata.Columns.Visible)
            .WithSort((UIAlgoRepresentationGridMetadata.Columns.StartTime, global::System.ComponentModel.ListSortDirection.Descending))
            .WithFilter(x => !x.Archived || !_headerContent.HideArchived, _headerContent.WhenAnyValue(x => x.HideArchived).Select(_ => Unit.Default));

        await base.OnInitialized();
    }

    protected override Task OnClosed()
    {
        _headerCountSubscription.Dispose();

        return base.OnClosed();
    }
}
