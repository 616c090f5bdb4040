/*
 * Turns one endpoint health row of a virtualized grid into bindable properties. The grid base
 * class passes a row presentation to ApplyPresentationCore, which runs the base logic and then
 * copies each column's projected value into the matching property, using column descriptors cached
 * in static fields. The Observe methods let a view subscribe to one property by name instead of
 * the whole row. All setters are private, so within this class values change only through
 * ApplyPresentationCore.
 */
#nullable enable
using System;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public sealed class EndPointHealthViewModel : VirtualizedRowViewModel<global::MITEVEX.Models.DTO.System.EndPointHealth, string>
{
    /// <summary>
    /// The string properties start as default!, so they hold null until the first presentation is
    /// applied, even though their type says otherwise.
    /// </summary>
    public global::System.String EndPoint { get; private set; } = default!;
    /// <summary>
    /// The nullable properties start as null, so a row that was never presented shows no exchange
    /// and no measurements.
    /// </summary>
    public global::System.Nullable<global::MITEVEX.WebService.Models.ExchangeName> ExchangeName { get; private set; } = null;
    public global::System.String LastStatus { get; private set; } = default!;
    /// <summary>
    /// The five decimal measurements stay nullable after projection too, because their columns are
    /// typed Nullable&lt;decimal&gt;; a missing measurement arrives as null, not zero.
    /// </summary>
    public global::System.Nullable<global::System.Decimal> LastRoundTripTime { get; private set; } = null;
    public global::System.Nullable<global::System.Decimal> AvgRoundTripTime { get; private set; } = null;
    public global::System.Nullable<global::System.Decimal> Jitter { get; private set; } = null;
    public global::System.Nullable<global::System.Decimal> PacketLoss { get; private set; } = null;
    public global::System.Nullable<global::System.Decimal> WorstRoundTrip { get; private set; } = null;

    /// <summary>
    /// Each Observe method builds an observable from this row, the property name and a static
    /// getter. The getter casts the source back to this type, so it captures no state and one
    /// delegate serves every row.
    /// </summary>
    public global::System.IObservable<global::System.String> ObserveEndPoint()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.String>(this, nameof(EndPoint), static source => ((EndPointHealthViewModel)source).EndPoint, true);

    public global::System.IObservable<global::System.Nullable<global::MITEVEX.WebService.Models.ExchangeName>> ObserveExchangeName()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<global::MITEVEX.WebService.Models.ExchangeName>>(this, nameof(ExchangeName), static source => ((EndPointHealthViewModel)source).ExchangeName, true);

    public global::System.IObservable<global::System.String> ObserveLastStatus()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.String>(this, nameof(LastStatus), static source => ((EndPointHealthViewModel)source).LastStatus, true);

    /// <summary>
    /// The round-trip observables emit Nullable&lt;decimal&gt;, so subscribers must handle null as
    /// well as numbers.
    /// </summary>
    public global::System.IObservable<global::System.Nullable<global::System.Decimal>> ObserveLastRoundTripTime()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(this, nameof(LastRoundTripTime), static source => ((EndPointHealthViewModel)source).LastRoundTripTime, true);

    public global::System.IObservable<global::System.Nullable<global::System.Decimal>> ObserveAvgRoundTripTime()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(this, nameof(AvgRoundTripTime), static source => ((EndPointHealthViewModel)source).AvgRoundTripTime, true);

    public global::System.IObservable<global::System.Nullable<global::System.Decimal>> ObserveJitter()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(this, nameof(Jitter), static source => ((EndPointHealthViewModel)source).Jitter, true);

    public global::System.IObservable<global::System.Nullable<global::System.Decimal>> ObservePacketLoss()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(this, nameof(PacketLoss), static source => ((EndPointHealthViewModel)source).PacketLoss, true);

    public global::System.IObservable<global::System.Nullable<global::System.Decimal>> ObserveWorstRoundTrip()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(this, nameof(WorstRoundTrip), static source => ((EndPointHealthViewModel)source).WorstRoundTrip, true);

    /// <summary>
    /// Every property is overwritten on every call, so when a recycled row is bound to a new record
    /// no value from the old record survives. replacedInstance is only forwarded to the base.
    /// </summary>
    protected override void ApplyPresentationCore(global::VirtualGrid.Common.RowPresentation<global::MITEVEX.Models.DTO.System.EndPointHealth, global::System.String> projection, global::System.Boolean replacedInstance)
    {
        // The base runs before any property is read, and both use the same projection.
        base.ApplyPresentationCore(projection, replacedInstance);
        // GetProjectedValue is typed by the column's third generic argument, so each result
        // already has the property's type and needs no cast. The assignments don't depend on one
        // another, so their order doesn't matter.
        EndPoint = projection.GetProjectedValue(__EndPointColumn);
        ExchangeName = projection.GetProjectedValue(__ExchangeNameColumn);
        LastStatus = projection.GetProjectedValue(__LastStatusColumn);
        LastRoundTripTime = projection.GetProjectedValue(__LastRoundTripTimeColumn);
        AvgRoundTripTime = projection.GetProjectedValue(__AvgRoundTripTimeColumn);
        Jitter = projection.GetProjectedValue(__JitterColumn);
        PacketLoss = projection.GetProjectedValue(__PacketLossColumn);
        WorstRoundTrip = projection.GetProjectedValue(__WorstRoundTripColumn);
    }

    /// <summary>
    /// The descriptors are read from the grid metadata once per type, not once per row or per
    /// presentation. Each one's last type argument must match its property's type, or the
    /// assignments above won't compile.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, global::System.String, global::System.String> __EndPointColumn = EndPointHealthGridMetaData.Columns.EndPoint;
    /// <summary>
    /// This column yields a nullable exchange name, so a row with no exchange projects null.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, global::System.String, global::System.Nullable<global::MITEVEX.WebService.Models.ExchangeName>> __ExchangeNameColumn = EndPointHealthGridMetaData.Columns.ExchangeName;
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, global::System.String, global::System.String> __LastStatusColumn = EndPointHealthGridMetaData.Columns.LastStatus;
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, global::System.String, global::System.Nullable<global::System.Decimal>> __LastRoundTripTimeColumn = EndPointHealthGridMetaData.Columns.LastRoundTripTime;
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, global::System.String, global::System.Nullable<global::System.Decimal>> __AvgRoundTripTimeColumn = EndPointHealthGridMetaData.Columns.AvgRoundTripTime;
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, global::System.String, global::System.Nullable<global::System.Decimal>> __JitterColumn = EndPointHealthGridMetaData.Columns.Jitter;
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, global::System.String, global::System.Nullable<global::System.Decimal>> __PacketLossColumn = EndPointHealthGridMetaData.Columns.PacketLoss;
    /// <summary>
    /// The worst round trip keeps the same nullable decimal type as the other measurements.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.System.EndPointHealth, global::System.String, global::System.Nullable<global::System.Decimal>> __WorstRoundTripColumn = EndPointHealthGridMetaData.Columns.WorstRoundTrip;
}
