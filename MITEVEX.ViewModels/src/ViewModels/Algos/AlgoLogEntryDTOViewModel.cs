/*
 * Exposes one algo log grid row, keyed by Guid, as four bindable properties. When the virtual grid
 * hands the row a projection, ApplyPresentationCore reads the Id, DateTime, AlgoEventType and
 * Entry values through cached column descriptors and stores them. Each Observe method returns an
 * observable over one of those properties, built from the property name and a getter.
 */
namespace MITEVEX.ViewModels.ViewModels.Algos;

using global::System;
using ReactiveUI.Binding;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels.Algos.Execution;
using VirtualGrid.Common;

public sealed class AlgoLogEntryDTOViewModel : VirtualizedRowViewModel<AlgoLogEntryDTO, Guid>
{
    /// <summary>
    /// Column descriptors are looked up once per type from the grid metadata and reused for every
    /// row, so each projection read is only a lookup by descriptor.
    /// </summary>
    private static readonly DisplayColumn<AlgoLogEntryDTO, Guid, Guid> __IdColumn =
        AlgoLogEntryDTOGridMetadata.Columns.Id;
    private static readonly DisplayColumn<AlgoLogEntryDTO, Guid, string> __DateTimeColumn =
        AlgoLogEntryDTOGridMetadata.Columns.DateTime;
    private static readonly DisplayColumn<AlgoLogEntryDTO, Guid, AlgoEventType?> __AlgoEventTypeColumn =
        AlgoLogEntryDTOGridMetadata.Columns.AlgoEventType;
    private static readonly DisplayColumn<AlgoLogEntryDTO, Guid, string> __EntryColumn =
        AlgoLogEntryDTOGridMetadata.Columns.Entry;

    public Guid Id { get; private set; }

    public string DateTime { get; private set; }

    public AlgoEventType? AlgoEventType { get; private set; }

    public string Entry { get; private set; }

    /// <summary>
    /// The static lambda casts the source back to this type, so the observable reads the current Id
    /// without capturing this instance in a closure.
    /// </summary>
    public IObservable<Guid> ObserveId()
        => new ReactiveUI.Binding.Observables.PropertyObservable<Guid>(
            this, nameof(Id), static source => ((AlgoLogEntryDTOViewModel)source).Id, true);

    public IObservable<string> ObserveDateTime()
        => new ReactiveUI.Binding.Observables.PropertyObservable<string>(
            this, nameof(DateTime), static source => ((AlgoLogEntryDTOViewModel)source).DateTime, true);

    public IObservable<AlgoEventType?> ObserveAlgoEventType()
        => new ReactiveUI.Binding.Observables.PropertyObservable<AlgoEventType?>(
            this, nameof(AlgoEventType), static source => ((AlgoLogEntryDTOViewModel)source).AlgoEventType, true);

    public IObservable<string> ObserveEntry()
        => new ReactiveUI.Binding.Observables.PropertyObservable<string>(
            this, nameof(Entry), static source => ((AlgoLogEntryDTOViewModel)source).Entry, true);

    /// <summary>
    /// replacedInstance is only forwarded to the base; this override reads every column regardless
    /// of its value.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<AlgoLogEntryDTO, Guid> projection, bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        Id = projection.GetProjectedValue(__IdColumn);
        DateTime = projection.GetProjectedValue(__DateTimeColumn);
        AlgoEventType = projection.GetProjectedValue(__AlgoEventTypeColumn);
        Entry = projection.GetProjectedValue(__EntryColumn);
    }
}
