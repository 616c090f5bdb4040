/*
 * Shows the instrument service's live subscriptions in a developer grid. A nested source polls the
 * service once per second on the UI scheduler and reconciles a keyed cache with the result, adding
 * or updating the entries present and removing those that disappeared. The grid is connected to
 * that cache. Each row view model copies its column values out of the grid's projection whenever a
 * presentation is applied.
 */
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using InstrumentServiceSubcriptionType = MITEVEX.ViewModels.Services.InstrumentsService.InstrumentServiceSubcriptionType;
using MITEVEX.ViewModels.Helpers;

namespace MITEVEX.ViewModels.ViewModels.DevTools;

public class InstrumentServiceSubscriptionsGridViewModel : GridViewModelBase, IDisposable
{
    /// <summary>
    /// Inside this class, DataGrid resolves to the typed property below, which hides the base one.
    /// This override therefore hands the base class the concrete grid rather than calling back into
    /// itself.
    /// </summary>
    protected override DataGridViewModel DataGridBase => DataGrid;

    private readonly InstrumentServiceSubscriptionModelSource _source = new();

    /// <summary>
    /// Built once per instance from the shared grid metadata, with a column chooser added.
    /// </summary>
    public DataGridViewModel<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel> DataGrid { get; }
        = InstrumentServiceSubscriptionsGridMetaData
            .CreateDataGrid()
            .WithColumnChooser();


    public InstrumentServiceSubscriptionsGridViewModel()
    {
        DataGrid.Connect(_source.Cache);
    }

    /// <summary>
    /// Disposes the grid, then the polling source, which stops the timer and releases the cache.
    /// </summary>
    public void Dispose()
    {
        DataGrid.Dispose();
        _source.Dispose();
    }

    #region Nested type: InstrumentServiceSubscriptionModelSource

    private class InstrumentServiceSubscriptionModelSource : IDisposable
    {
        public ISourceCache<InstrumentServiceSubscriptionModel, string> Cache => _sourceCache;
        /// <summary>
        /// Entries are keyed by Id, so two subscriptions with the same Id collapse into a single
        /// row.
        /// </summary>
        private readonly SourceCache<InstrumentServiceSubscriptionModel, string> _sourceCache = new(model => model.Id);
        private readonly IDisposable _disposable;

        public InstrumentServiceSubscriptionModelSource()
        {
            // The interval ticks off the UI thread, so ObserveOn moves both the fetch and the
            // cache edits onto the main thread, where the grid sees the changes.
            _disposable = Observable.Interval(TimeSpan.FromSeconds(1))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(x => InstrumentsService.GetSubscriptions())
                .Do(x =>
                    {
                        // Every current key starts as a removal candidate and is struck out when
                        // it appears in the fresh result. For example, a cache holding A, B, C and
                        // a result of B, D leaves A and C to remove, ending with B and D. An empty
                        // result clears the cache.
                        var idsToBeRemoved = _sourceCache.Keys.ToList();

                        foreach (var item in x)
                        {
                            _sourceCache.AddOrUpdate(item);
                            idsToBeRemoved.Remove(_sourceCache.KeySelector(item));
                        }

                        _sourceCache.RemoveKeys(idsToBeRemoved);
                    }
                )
                .Subscribe();
        }

        public void Dispose()
        {
            _disposable.Dispose();
            _sourceCache.Dispose();
        }
    }
    #endregion
}

/// <summary>
/// Row view model whose read-only properties hold one subscription's projected column values. Each
/// Observe method emits its property's current value on subscription and then any later changes.
/// </summary>
public sealed class InstrumentServiceSubscriptionModelViewModel : VirtualizedRowViewModel<InstrumentServiceSubscriptionModel, string>
{
    public string Id { get; private set; }
    public string MethodName { get; private set; }
    public string DeclaringType { get; private set; }
    public InstrumentServiceSubcriptionType? SubcriptionType { get; private set; }
    public ExchangeName? Exchange { get; private set; }
    public SymbolValue SymbolSW { get; private set; }
    public SymbolValue SymbolExchange { get; private set; }
    public DateTime? Expiry { get; private set; }

    #region Observables

    public IObservable<string> ObserveId() => this.ObservePropertyChanged(source => source.Id, notifyOnInitialValue: true);
    public IObservable<string> ObserveMethodName() => this.ObservePropertyChanged(source => source.MethodName, notifyOnInitialValue: true);
    public IObservable<string> ObserveDeclaringType() => this.ObservePropertyChanged(source => source.DeclaringType, notifyOnInitialValue: true);
    public IObservable<InstrumentServiceSubcriptionType?> ObserveSubcriptionType()
        => this.ObservePropertyChanged(source => source.SubcriptionType, notifyOnInitialValue: true);
    public IObservable<ExchangeName?> ObserveExchange() => this.ObservePropertyChanged(source => source.Exchange, notifyOnInitialValue: true);
    public IObservable<SymbolValue> ObserveSymbolSW() => this.ObservePropertyChanged(source => source.SymbolSW, notifyOnInitialValue: true);
    public IObservable<SymbolValue> ObserveSymbolExchange() => this.ObservePropertyChanged(source => source.SymbolExchange, notifyOnInitialValue: true);
    public IObservable<DateTime?> ObserveExpiry() => this.ObservePropertyChanged(source => source.Expiry, notifyOnInitialValue: true);
    #endregion

    /// <summary>
    /// Lets the base apply the projection first, then copies each column's projected value into the
    /// matching property.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<InstrumentServiceSubscriptionModel, string> projection, bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);

        Id = projection.GetProjectedValue(__IdColumn);
        MethodName = projection.GetProjectedValue(__MethodNameColumn);
        DeclaringType = projection.GetProjectedValue(__DeclaringTypeColumn);
        SubcriptionType = projection.GetProjectedValue(__SubcriptionTypeColumn);
        Exchange = projection.GetProjectedValue(__ExchangeColumn);
        SymbolSW = projection.GetProjectedValue(__SymbolSWColumn);
        SymbolExchange = projection.GetProjectedValue(__SymbolExchangeColumn);
        Expiry = projection.GetProjectedValue(__ExpiryColumn);
    }

    #region Column Definitions

    /// <summary>
    /// Column definitions are read once from the grid metadata, so every row projects through the
    /// same column instances the grid was built with.
    /// </summary>
    private static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, string>
        __IdColumn = InstrumentServiceSubscriptionsGridMetaData.Columns.Id;

    private static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, string>
        __MethodNameColumn = InstrumentServiceSubscriptionsGridMetaData.Columns.MethodName;

    private static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, string>
        __DeclaringTypeColumn = InstrumentServiceSubscriptionsGridMetaData.Columns.DeclaringType;

    private static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubcriptionType?>
        __SubcriptionTypeColumn = InstrumentServiceSubscriptionsGridMetaData.Columns.SubcriptionType;

    private static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, ExchangeName?>
        __ExchangeColumn = InstrumentServiceSubscriptionsGridMetaData.Columns.Exchange;

    private static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, SymbolValue>
        __SymbolSWColumn = InstrumentServiceSubscriptionsGridMetaData.Columns.SymbolSW;

    private static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, SymbolValue>
        __SymbolExchangeColumn = InstrumentServiceSubscriptionsGridMetaData.Columns.SymbolExchange;

    private static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, DateTime?>
        __ExpiryColumn = InstrumentServiceSubscriptionsGridMetaData.Columns.Expiry;
    #endregion
}
