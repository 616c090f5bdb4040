/*
 * Exposes one grid row of bot trade feedback, keyed by Guid, as four read-only properties.
 * ApplyPresentationCore lets the base class handle the projection first. It then copies Id,
 * DateTime, LegName and TradeFeedback through static DisplayColumn descriptors from
 * UIBotTradeFeedbackGridMetadata. The Observe methods give one IObservable per property, each
 * reading its value by name from this instance.
 */
using global::System;
using global::VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public sealed class UIBotTradeFeedbackViewModel : VirtualizedRowViewModel<Models.UIBotTradeFeedback, Guid>
{
    public Guid Id
    {
        get;
        private set;
    }

    /// <summary>
    /// Inside this class this string property takes the name DateTime, so the System.DateTime type
    /// would need its namespace here.
    /// </summary>
    public string DateTime
    {
        get;
        private set;
    }

    public string LegName
    {
        get;
        private set;
    }

    public string TradeFeedback
    {
        get;
        private set;
    }

    /// <summary>
    /// The literal must match the property name, so renaming a property means changing it here and
    /// in the matching Observe method.
    /// </summary>
    public IObservable<Guid> ObserveId()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<Guid>(this, "Id", (source) =>
        {
            return ((UIBotTradeFeedbackViewModel)(object)source).Id;
        }, true);
    }

    public IObservable<string> ObserveDateTime()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "DateTime", (source) =>
        {
            return ((UIBotTradeFeedbackViewModel)(object)source).DateTime;
        }, true);
    }

    public IObservable<string> ObserveLegName()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "LegName", (source) =>
        {
            return ((UIBotTradeFeedbackViewModel)(object)source).LegName;
        }, true);
    }

    public IObservable<string> ObserveTradeFeedback()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "TradeFeedback", (source) =>
        {
            return ((UIBotTradeFeedbackViewModel)(object)source).TradeFeedback;
        }, true);
    }

    /// <summary>
    /// The base call runs first; then the four columns are copied, all as strings except Id, which
    /// uses Guid like its column field.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<Models.UIBotTradeFeedback, Guid> projection, bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        Id = projection.GetProjectedValue<Guid>(__IdColumn);
        DateTime = projection.GetProjectedValue<string>(__DateTimeColumn);
        LegName = projection.GetProjectedValue<string>(__LegNameColumn);
        TradeFeedback = projection.GetProjectedValue<string>(__TradeFeedbackColumn);
    }

    /// <summary>
    /// Cached once per type from UIBotTradeFeedbackGridMetadata.Columns and shared by every row.
    /// </summary>
    private static readonly DisplayColumn<Models.UIBotTradeFeedback, Guid, Guid> __IdColumn = UIBotTradeFeedbackGridMetadata.Columns.Id;
    private static readonly DisplayColumn<Models.UIBotTradeFeedback, Guid, string> __DateTimeColumn = UIBotTradeFeedbackGridMetadata.Columns.DateTime;
    private static readonly DisplayColumn<Models.UIBotTradeFeedback, Guid, string> __LegNameColumn = UIBotTradeFeedbackGridMetadata.Columns.LegName;
    private static readonly DisplayColumn<Models.UIBotTradeFeedback, Guid, string> __TradeFeedbackColumn = UIBotTradeFeedbackGridMetadata.Columns.TradeFeedback;
}
