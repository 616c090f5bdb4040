/*
 * Fills a grid row view model from a row projection. Five static columns name the values,
 * ApplyPresentationCore copies each value into a privately set property, and the Observe methods
 * expose each property as an observable. Until ApplyPresentationCore runs, the properties keep
 * their default values.
 */
#nullable enable
using System;
using ReactiveUI.Binding.Observables;
using MITEVEX.Models.EngineModels.Automations;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Automations.Feedback;

public sealed partial class AutomationLogItemBaseViewModel
{
    /// <summary>
    /// The column fields are shared by every row and fixed when the type loads. Each field's last
    /// type argument matches the property it feeds, and Guid is the row key type.
    /// </summary>
    private static readonly DisplayColumn<AutomationLogItemBase, Guid, Guid> __LogIdColumn = AutomationLogEntryDTOGridMetadata.Columns.LogId;
    private static readonly DisplayColumn<AutomationLogItemBase, Guid, string?> __LogEntryUtcColumn = AutomationLogEntryDTOGridMetadata.Columns.LogEntryUtc;
    private static readonly DisplayColumn<AutomationLogItemBase, Guid, AutomationLogType?> __AutomationLogTypeColumn = AutomationLogEntryDTOGridMetadata.Columns.AutomationLogType;
    private static readonly DisplayColumn<AutomationLogItemBase, Guid, AutomationLogLevel?> __LogLevelColumn = AutomationLogEntryDTOGridMetadata.Columns.LogLevel;
    private static readonly DisplayColumn<AutomationLogItemBase, Guid, string?> __MessageColumn = AutomationLogEntryDTOGridMetadata.Columns.Message;

    public Guid LogId { get; private set; }
    public string? LogEntryUtc { get; private set; }
    public AutomationLogType? AutomationLogType { get; private set; }
    public AutomationLogLevel? LogLevel { get; private set; }
    public string? Message { get; private set; }

    /// <summary>
    /// Each call builds a new PropertyObservable bound to this instance and the property name. The
    /// static lambda reads the current value, so it captures no state.
    /// </summary>
    public IObservable<Guid> ObserveLogId() => new PropertyObservable<Guid>(this, nameof(LogId),
        static source => ((AutomationLogItemBaseViewModel)source).LogId, true);
    public IObservable<string?> ObserveLogEntryUtc() => new PropertyObservable<string?>(this, nameof(LogEntryUtc),
        static source => ((AutomationLogItemBaseViewModel)source).LogEntryUtc, true);
    public IObservable<AutomationLogType?> ObserveAutomationLogType() => new PropertyObservable<AutomationLogType?>(this, nameof(AutomationLogType),
        static source => ((AutomationLogItemBaseViewModel)source).AutomationLogType, true);
    public IObservable<AutomationLogLevel?> ObserveLogLevel() => new PropertyObservable<AutomationLogLevel?>(this, nameof(LogLevel),
        static source => ((AutomationLogItemBaseViewModel)source).LogLevel, true);
    public IObservable<string?> ObserveMessage() => new PropertyObservable<string?>(this, nameof(Message),
        static source => ((AutomationLogItemBaseViewModel)source).Message, true);

    protected override void ApplyPresentationCore(RowPresentation<AutomationLogItemBase, Guid> projection, bool replacedInstance)
    {
        // The base implementation runs first, before any of the five properties is overwritten.
        base.ApplyPresentationCore(projection, replacedInstance);
        // The same five assignments run whether or not the instance was replaced, because
        // replacedInstance is only passed to the base.
        LogId = projection.GetProjectedValue(__LogIdColumn);
        LogEntryUtc = projection.GetProjectedValue(__LogEntryUtcColumn);
        AutomationLogType = projection.GetProjectedValue(__AutomationLogTypeColumn);
        LogLevel = projection.GetProjectedValue(__LogLevelColumn);
        Message = projection.GetProjectedValue(__MessageColumn);
    }
}
