/*
 * Keeps this document's Count equal to the number of algos in the provider cache that are running
 * and not archived. It does this by subscribing to the cache when the document is initialized. The
 * subscription is released when the document closes.
 */
using System;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Utilities.Attributes;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using DynamicData.Aggregation;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using MITEVEX.Models.EngineModels.Algos.Execution;
using DynamicData;

namespace MITEVEX.ViewModels.ViewModels.Algos;

public class AlgoManagerDocumentViewModel : CanTradeDocumentViewModel<AlgoManagerViewModel>
{
    private IDisposable? _titleDisposable;

    public AlgoManagerDocumentViewModel(
        DashboardManager dashboardManager,
        AlgoManagerViewModel content,
        [AutoPropertiesParameter] ITabManager tabManager)
        : base(dashboardManager, content, tabManager, AlgoManagerViewModel.Header, AlgoManagerViewModel.IconKey)
    {
    }

    protected override Task OnInitialized()
    {
        // Disposing any earlier subscription first means a repeated initialization leaves one live
        // pipeline writing Count rather than two.
        _titleDisposable?.Dispose();
        _titleDisposable = Content.AlgoGrid.AlgoProvider.Cache
            .Connect()
            .Filter(y => y.LastKnownState == AlgorithmState.Running && !y.Archived)
            .Count()
            .Do(x => Count = x)
            .Subscribe();


        return base.OnInitialized();
    }

    protected override async Task OnClosed()
    {
        await base.OnClosed();

        _titleDisposable?.Dispose();
    }
}
