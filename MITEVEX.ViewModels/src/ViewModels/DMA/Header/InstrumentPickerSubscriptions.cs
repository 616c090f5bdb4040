/*
 * Wires one shared change stream into a loading flag and two bound lists. The constructor attaches
 * all three consumers first and connects the shared stream last, so the first change set reaches
 * every consumer. If any step throws, everything attached so far is disposed and the exception is
 * rethrown. Dispose tears down all subscriptions, including the connection.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Binding;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;

namespace MITEVEX.ViewModels.ViewModels.DMA.Header;

/// <summary>
/// Subscribes an observable ViewModel cache to a dropdown picker: publishes
/// loading state until the first batch of instruments arrives, binds the top
/// ranked instruments sharing the selected instrument's base currency to a
/// close-instruments list, and binds the filtered, sorted instruments to a
/// full instruments list.
/// </summary>
internal sealed class InstrumentPickerSubscriptions : IDisposable
{
    private readonly CompositeDisposable _subscriptions = [];

    public InstrumentPickerSubscriptions(
        IObservable<IChangeSet<InstrumentViewModel, int>> source,
        IObservable<InstrumentViewModel> selectedInstrument,
        IObservable<Func<InstrumentViewModel, bool>> filter,
        IComparer<InstrumentViewModel> comparer,
        IObservableCollection<InstrumentViewModel> instruments,
        IObservableCollection<InstrumentViewModel> closeInstruments,
        Action<bool> setLoading,
        IScheduler uiScheduler)
    {
        // Publish gives all three consumers a single upstream subscription on the UI scheduler.
        // Nothing flows until Connect is called.
        IConnectableObservable<IChangeSet<InstrumentViewModel, int>> changes =
            source.ObserveOn(uiScheduler).Publish();
        try
        {
            // StartWith(true) reports loading at once. IsEmpty emits false as soon as the first
            // change set arrives, and DistinctUntilChanged drops a repeated true.
            _subscriptions.Add(changes.IsEmpty().StartWith(true).DistinctUntilChanged()
                .Subscribe(setLoading));

            // Publishing the selection lets the filter and the sort read the same selected value.
            // Each new selection keeps only instruments with the same display base currency and
            // ranks them in descending order. The virtual request (0, 3) keeps at most the three
            // highest-ranked instruments. A null selection compares against a null base currency.
            _subscriptions.Add(selectedInstrument.ObserveOn(uiScheduler).Publish(selection =>
                    changes.Filter(selection.Select(selected =>
                            (Func<InstrumentViewModel, bool>)(instrument =>
                                instrument.Instrument.SWDisplayBaseCurrency ==
                                    selected?.Instrument.SWDisplayBaseCurrency)))
                        .SortAndVirtualize(selection.Select(selected =>
                            (IComparer<InstrumentViewModel>)SortExpressionComparer<InstrumentViewModel>
                                .Descending(instrument =>
                                    InstrumentSelectionService.RankInstrument(instrument, selected))),
                            Observable.Return((IVirtualRequest)new VirtualRequest(0, 3))))
                .Bind(closeInstruments)
                .Subscribe());

            // The filter predicate can change over time while the comparer stays fixed for the
            // full list.
            _subscriptions.Add(changes.Filter(filter.ObserveOn(uiScheduler))
                .SortAndBind(instruments, comparer)
                .Subscribe());

            // Connects last, after every consumer is attached.
            _subscriptions.Add(changes.Connect());
        }
        catch
        {
            // Releases the subscriptions already created before the exception propagates.
            _subscriptions.Dispose();
            throw;
        }
    }

    public void Dispose() => _subscriptions.Dispose();
}
