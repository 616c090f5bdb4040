/*
 * Turns one row of the HTTPS connectivity target grid into bindable properties. When the grid
 * binds a row, ApplyPresentationCore runs the base logic and then reads each value from the row
 * presentation through a column descriptor cached in a static field. The Observe methods give a
 * per-property observable built from this row and a static getter. Setters are private, so within
 * this class only ApplyPresentationCore changes the values.
 */
#nullable enable
using System;
using System.ComponentModel;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public sealed class HttpsConnectivityTargetRowViewModel : VirtualizedRowViewModel<HttpsConnectivityTargetRow, global::System.String>
{
    /// <summary>
    /// The string properties hold null until the first presentation is applied, despite their
    /// non-nullable type.
    /// </summary>
    public global::System.String Id { get; private set; } = default!;
    /// <summary>
    /// Order is a non-nullable int and starts at 0, so a row that was never presented sorts as if
    /// its order were 0.
    /// </summary>
    public global::System.Int32 Order { get; private set; } = default!;
    public global::System.String Target { get; private set; } = default!;
    public global::System.String Category { get; private set; } = default!;
    public global::System.String Endpoint { get; private set; } = default!;
    public global::System.String Outcome { get; private set; } = default!;
    public global::System.String Detail { get; private set; } = default!;
    /// <summary>
    /// EvidenceTime is kept as text, not as a date, so comparing it or sorting by it works on the
    /// string.
    /// </summary>
    public global::System.String EvidenceTime { get; private set; } = default!;

    /// <summary>
    /// The static getter casts the source back to this type and captures nothing, so the same
    /// delegate can serve every row.
    /// </summary>
    public global::System.IObservable<global::System.String> ObserveId()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.String>(this, nameof(Id), static source => ((HttpsConnectivityTargetRowViewModel)source).Id, true);

    /// <summary>
    /// Order is observed as an int, the only value type among these properties.
    /// </summary>
    public global::System.IObservable<global::System.Int32> ObserveOrder()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Int32>(this, nameof(Order), static source => ((HttpsConnectivityTargetRowViewModel)source).Order, true);

    public global::System.IObservable<global::System.String> ObserveTarget()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.String>(this, nameof(Target), static source => ((HttpsConnectivityTargetRowViewModel)source).Target, true);

    public global::System.IObservable<global::System.String> ObserveCategory()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.String>(this, nameof(Category), static source => ((HttpsConnectivityTargetRowViewModel)source).Category, true);

    public global::System.IObservable<global::System.String> ObserveEndpoint()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.String>(this, nameof(Endpoint), static source => ((HttpsConnectivityTargetRowViewModel)source).Endpoint, true);

    public global::System.IObservable<global::System.String> ObserveOutcome()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.String>(this, nameof(Outcome), static source => ((HttpsConnectivityTargetRowViewModel)source).Outcome, true);

    public global::System.IObservable<global::System.String> ObserveDetail()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.String>(this, nameof(Detail), static source => ((HttpsConnectivityTargetRowViewModel)source).Detail, true);

    /// <summary>
    /// This observable emits strings, so any time formatting happens before the value reaches this
    /// row.
    /// </summary>
    public global::System.IObservable<global::System.String> ObserveEvidenceTime()
        => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.String>(this, nameof(EvidenceTime), static source => ((HttpsConnectivityTargetRowViewModel)source).EvidenceTime, true);

    /// <summary>
    /// Every property is reassigned on each call, so a row instance reused for another record shows
    /// only the new record's values. replacedInstance is only forwarded to the base.
    /// </summary>
    protected override void ApplyPresentationCore(global::VirtualGrid.Common.RowPresentation<HttpsConnectivityTargetRow, global::System.String> projection, global::System.Boolean replacedInstance)
    {
        // The base runs first, and the same projection object is then read for each column.
        base.ApplyPresentationCore(projection, replacedInstance);
        // Each column's third generic argument sets the type GetProjectedValue returns, so the
        // result matches the property without a cast.
        Id = projection.GetProjectedValue(__IdColumn);
        Order = projection.GetProjectedValue(__OrderColumn);
        Target = projection.GetProjectedValue(__TargetColumn);
        Category = projection.GetProjectedValue(__CategoryColumn);
        Endpoint = projection.GetProjectedValue(__EndpointColumn);
        Outcome = projection.GetProjectedValue(__OutcomeColumn);
        Detail = projection.GetProjectedValue(__DetailColumn);
        EvidenceTime = projection.GetProjectedValue(__EvidenceTimeColumn);
    }

    /// <summary>
    /// The descriptors are taken from the grid metadata once per type and shared by all rows, so
    /// binding a row does no lookup.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<HttpsConnectivityTargetRow, global::System.String, global::System.String> __IdColumn = HttpsConnectivityTargetGridMetaData.Columns.Id;
    /// <summary>
    /// The Order column is typed Int32 to match the Order property.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<HttpsConnectivityTargetRow, global::System.String, global::System.Int32> __OrderColumn = HttpsConnectivityTargetGridMetaData.Columns.Order;
    private static readonly global::VirtualGrid.Common.DisplayColumn<HttpsConnectivityTargetRow, global::System.String, global::System.String> __TargetColumn = HttpsConnectivityTargetGridMetaData.Columns.Target;
    private static readonly global::VirtualGrid.Common.DisplayColumn<HttpsConnectivityTargetRow, global::System.String, global::System.String> __CategoryColumn = HttpsConnectivityTargetGridMetaData.Columns.Category;
    private static readonly global::VirtualGrid.Common.DisplayColumn<HttpsConnectivityTargetRow, global::System.String, global::System.String> __EndpointColumn = HttpsConnectivityTargetGridMetaData.Columns.Endpoint;
    private static readonly global::VirtualGrid.Common.DisplayColumn<HttpsConnectivityTargetRow, global::System.String, global::System.String> __OutcomeColumn = HttpsConnectivityTargetGridMetaData.Columns.Outcome;
    private static readonly global::VirtualGrid.Common.DisplayColumn<HttpsConnectivityTargetRow, global::System.String, global::System.String> __DetailColumn = HttpsConnectivityTargetGridMetaData.Columns.Detail;
    /// <summary>
    /// If the metadata changes a column's value type, the matching field type and property must
    /// change with it.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<HttpsConnectivityTargetRow, global::System.String, global::System.String> __EvidenceTimeColumn = HttpsConnectivityTargetGridMetaData.Columns.EvidenceTime;
}
