/*
 * Fills a grid row's view model from a row presentation and lets other code watch each field.
 * ApplyPresentationCore runs the base handling, then copies each Columns entry of the automation
 * grid metadata into the property of the same name. Each private setter goes through SetProperty,
 * which raises that property's change. Each Observe method wraps this instance in a
 * PropertyObservable that is keyed by nameof and read by a getter on the same property.
 */
using System.Collections.Generic;
using ReactiveUI.Binding.Observables;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.ViewModels.Models;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Automations;

/// <summary>
/// The [Projectable] half of the row view model: each projected property takes the value of the
/// grid column of the same name when a row presentation is applied, and raises its own change.
/// </summary>
public sealed partial class UIAutomationRepresentationViewModel
{
    /// <summary>
    /// The setters are private, so only code in this class can set these values, and in this part
    /// of it only ApplyPresentationCore does. Every setter goes through SetProperty, so watchers
    /// keyed by the property's name hear of the change.
    /// </summary>
    public partial Guid AutomationId { get => field; private set => SetProperty(ref field, value); }
    public partial string Name { get => field; private set => SetProperty(ref field, value); }
    public partial string ConditionHeaderText { get => field; private set => SetProperty(ref field, value); }
    /// <summary>
    /// The setter stores the sequence it is given as is, with no copy, so a watcher sees the same
    /// object the projection returned.
    /// </summary>
    public partial IEnumerable<(DateTime, decimal)> SparkLineValues { get => field; private set => SetProperty(ref field, value); }
    public partial string ActionHeaderText { get => field; private set => SetProperty(ref field, value); }
    public partial string AlertHeaderText { get => field; private set => SetProperty(ref field, value); }
    public partial AutomationActionButtonValue? ButtonActionText { get => field; private set => SetProperty(ref field, value); }
    public partial int Menu { get => field; private set => SetProperty(ref field, value); }
    public partial AutomationState? State { get => field; private set => SetProperty(ref field, value); }
    public partial string Description { get => field; private set => SetProperty(ref field, value); }
    public partial string ConditionSubText { get => field; private set => SetProperty(ref field, value); }
    public partial string ConditionBaseCurrency { get => field; private set => SetProperty(ref field, value); }
    public partial bool? OnlyTimeConditions { get => field; private set => SetProperty(ref field, value); }
    public partial string ActionSubText { get => field; private set => SetProperty(ref field, value); }
    public partial string ActionsInstrumentMainText { get => field; private set => SetProperty(ref field, value); }
    public partial string ActionsInstrumentSubText { get => field; private set => SetProperty(ref field, value); }
    public partial MITEVEX.Models.EngineModels.BuySell? BuySell { get => field; private set => SetProperty(ref field, value); }
    public partial string AlertSubText { get => field; private set => SetProperty(ref field, value); }
    /// <summary>
    /// CreateionDateUtc and ExpireyDateUtc keep this spelling in the property, in its Observe
    /// method through nameof, and in the grid metadata's Columns member read in
    /// ApplyPresentationCore. A rename has to touch the Columns member too.
    /// </summary>
    public partial DateTime? CreateionDateUtc { get => field; private set => SetProperty(ref field, value); }
    public partial DateTime? FirstStartTimeUtc { get => field; private set => SetProperty(ref field, value); }
    public partial DateTime? LastExecutionUtc { get => field; private set => SetProperty(ref field, value); }
    public partial DateTime? ExpireyDateUtc { get => field; private set => SetProperty(ref field, value); }
    public partial bool? Enabled { get => field; private set => SetProperty(ref field, value); }

    /// <summary>
    /// Builds the watcher for one property. This instance is the source, the name selects which
    /// change notifications count, and the getter reads the value after casting the untyped source
    /// back. The name and the getter must refer to the same property, or watchers would be told
    /// about one property and read another.
    /// </summary>
    private IObservable<T> ObserveProperty<T>(string propertyName, Func<UIAutomationRepresentationViewModel, T> getter)
    {
        return new PropertyObservable<T>(this, propertyName,
            source => getter((UIAutomationRepresentationViewModel)source), true);
    }

    /// <summary>
    /// Every Observe method below follows one pattern: the nameof of a property paired with a
    /// getter for that same property. Renaming the property therefore keeps the notification name
    /// in step.
    /// </summary>
    public IObservable<Guid> ObserveAutomationId() => ObserveProperty(nameof(AutomationId), x => x.AutomationId);
    public IObservable<string> ObserveName() => ObserveProperty(nameof(Name), x => x.Name);
    public IObservable<string> ObserveConditionHeaderText() => ObserveProperty(nameof(ConditionHeaderText), x => x.ConditionHeaderText);
    public IObservable<IEnumerable<(DateTime, decimal)>> ObserveSparkLineValues() => ObserveProperty(nameof(SparkLineValues), x => x.SparkLineValues);
    public IObservable<string> ObserveActionHeaderText() => ObserveProperty(nameof(ActionHeaderText), x => x.ActionHeaderText);
    public IObservable<string> ObserveAlertHeaderText() => ObserveProperty(nameof(AlertHeaderText), x => x.AlertHeaderText);
    public IObservable<AutomationActionButtonValue?> ObserveButtonActionText() => ObserveProperty(nameof(ButtonActionText), x => x.ButtonActionText);
    public IObservable<int> ObserveMenu() => ObserveProperty(nameof(Menu), x => x.Menu);
    public IObservable<AutomationState?> ObserveState() => ObserveProperty(nameof(State), x => x.State);
    public IObservable<string> ObserveDescription() => ObserveProperty(nameof(Description), x => x.Description);
    public IObservable<string> ObserveConditionSubText() => ObserveProperty(nameof(ConditionSubText), x => x.ConditionSubText);
    public IObservable<string> ObserveConditionBaseCurrency() => ObserveProperty(nameof(ConditionBaseCurrency), x => x.ConditionBaseCurrency);
    public IObservable<bool?> ObserveOnlyTimeConditions() => ObserveProperty(nameof(OnlyTimeConditions), x => x.OnlyTimeConditions);
    public IObservable<string> ObserveActionSubText() => ObserveProperty(nameof(ActionSubText), x => x.ActionSubText);
    public IObservable<string> ObserveActionsInstrumentMainText() => ObserveProperty(nameof(ActionsInstrumentMainText), x => x.ActionsInstrumentMainText);
    public IObservable<string> ObserveActionsInstrumentSubText() => ObserveProperty(nameof(ActionsInstrumentSubText), x => x.ActionsInstrumentSubText);
    public IObservable<MITEVEX.Models.EngineModels.BuySell?> ObserveBuySell() => ObserveProperty(nameof(BuySell), x => x.BuySell);
    public IObservable<string> ObserveAlertSubText() => ObserveProperty(nameof(AlertSubText), x => x.AlertSubText);
    public IObservable<DateTime?> ObserveCreateionDateUtc() => ObserveProperty(nameof(CreateionDateUtc), x => x.CreateionDateUtc);
    public IObservable<DateTime?> ObserveFirstStartTimeUtc() => ObserveProperty(nameof(FirstStartTimeUtc), x => x.FirstStartTimeUtc);
    public IObservable<DateTime?> ObserveLastExecutionUtc() => ObserveProperty(nameof(LastExecutionUtc), x => x.LastExecutionUtc);
    public IObservable<DateTime?> ObserveExpireyDateUtc() => ObserveProperty(nameof(ExpireyDateUtc), x => x.ExpireyDateUtc);
    public IObservable<bool?> ObserveEnabled() => ObserveProperty(nameof(Enabled), x => x.Enabled);

    /// <summary>
    /// Runs the base handling, then assigns each of the 23 projected properties from its column, in
    /// the order the properties are declared. replacedInstance is only passed to the base, so the
    /// copies below run the same way whether or not the row instance was replaced. Each assignment
    /// goes through its own setter, so each property's change is raised separately as it is
    /// assigned, not once for the whole row.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<UIAutomationRepresentation, Guid> projection,
        bool replacedInstance)
    {
        // The base runs first, so whatever it applies for the row is already done when the first
        // property change below is raised.
        base.ApplyPresentationCore(projection, replacedInstance);
        // AutomationId is assigned first, so a watcher of a later property that reads AutomationId
        // during its notification sees the new id. Properties assigned earlier hold new values
        // while later ones still hold old ones.
        AutomationId = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.AutomationId);
        Name = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.Name);
        ConditionHeaderText = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.ConditionHeaderText);
        SparkLineValues = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.SparkLineValues);
        ActionHeaderText = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.ActionHeaderText);
        AlertHeaderText = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.AlertHeaderText);
        ButtonActionText = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.ButtonActionText);
        Menu = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.Menu);
        State = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.State);
        Description = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.Description);
        ConditionSubText = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.ConditionSubText);
        ConditionBaseCurrency = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.ConditionBaseCurrency);
        OnlyTimeConditions = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.OnlyTimeConditions);
        ActionSubText = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.ActionSubText);
        ActionsInstrumentMainText = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.ActionsInstrumentMainText);
        ActionsInstrumentSubText = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.ActionsInstrumentSubText);
        BuySell = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.BuySell);
        AlertSubText = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.AlertSubText);
        CreateionDateUtc = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.CreateionDateUtc);
        FirstStartTimeUtc = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.FirstStartTimeUtc);
        LastExecutionUtc = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.LastExecutionUtc);
        ExpireyDateUtc = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.ExpireyDateUtc);
        // Enabled is assigned last, so once its change is raised, every projected property holds
        // this presentation's value.
        Enabled = projection.GetProjectedValue(UIAutomationRepresentationGridMetadata.Columns.Enabled);
    }
}
