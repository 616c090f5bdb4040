/*
 * Shows one log entry as a row in a virtualized grid. Five static column descriptors, taken from
 * the LogItemGridMetadata column set, pick values out of each row projection that
 * ApplyPresentationCore receives. That override copies all five projected values into properties
 * with private setters, so they change only when a new projection is applied. Each property has a
 * matching Observe method that wraps it in a property observable keyed by the property's name, so
 * callers can watch each value separately.
 */
#nullable enable
using global::VirtualGrid.Common;
using System;
using System.Linq.Expressions;
using ReactiveUI.Binding.Observables;
using System.Reactive.Linq;
using System.Reactive;
using MITEVEX.Models.Logging;

namespace MITEVEX.ViewModels.ViewModels.LogViewer
{
    /// <summary>
    /// Rows are keyed by Guid, the second type argument, which matches the key type of every column
    /// descriptor below.
    /// </summary>
    public  sealed class LogItemViewModelViewModel : VirtualizedRowViewModel<LogItemViewModel, global::System.Guid>
    {
        /// <summary>
        /// These descriptors are static, so all rows share the same instances. Each field's value
        /// type must match the type argument used when ApplyPresentationCore reads that column from
        /// the projection.
        /// </summary>
        private static readonly DisplayColumn<global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModel, global::System.Guid, global::System.Guid> __IdColumn = LogItemGridMetadata.Columns.Id;
        private static readonly DisplayColumn<global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModel, global::System.Guid, global::System.Nullable<global::MITEVEX.Models.Logging.LoggerLevel>> __SeverityIndicatorColumn = LogItemGridMetadata.Columns.SeverityIndicator;
        private static readonly DisplayColumn<global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModel, global::System.Guid, global::System.Nullable<global::MITEVEX.Models.Logging.LoggerLevel>> __SeverityColumn = LogItemGridMetadata.Columns.Severity;
        private static readonly DisplayColumn<global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModel, global::System.Guid, global::System.DateTime> __TimeStampColumn = LogItemGridMetadata.Columns.TimeStamp;
        private static readonly DisplayColumn<global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModel, global::System.Guid, global::MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue> __MessageColumn = LogItemGridMetadata.Columns.Message;

        /// <summary>
        /// replacedInstance is passed to the base method and not used anywhere else here.
        /// </summary>
        protected override void ApplyPresentationCore(RowPresentation<global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModel, global::System.Guid> projection, bool replacedInstance)
        {
           // The base method runs first, before any property is overwritten from the projection.
           base.ApplyPresentationCore(projection, replacedInstance);
           Id = projection.GetProjectedValue<global::System.Guid>(__IdColumn);
           // SeverityIndicator and Severity both hold a nullable LoggerLevel but are read from
           // separate columns, so either one may be null whatever the other holds.
           SeverityIndicator = projection.GetProjectedValue<global::System.Nullable<MITEVEX.Models.Logging.LoggerLevel>>(__SeverityIndicatorColumn);
           Severity = projection.GetProjectedValue<global::System.Nullable<MITEVEX.Models.Logging.LoggerLevel>>(__SeverityColumn);
           TimeStamp = projection.GetProjectedValue<global::System.DateTime>(__TimeStampColumn);
           Message = projection.GetProjectedValue<MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue>(__MessageColumn);
        }

        /// <summary>
        /// Because the setters are private, other code can change these values only by applying a
        /// new projection.
        /// </summary>
        public global::System.Guid Id { get; private set; }
        public global::System.Nullable<MITEVEX.Models.Logging.LoggerLevel> SeverityIndicator { get; private set; }
        public global::System.Nullable<MITEVEX.Models.Logging.LoggerLevel> Severity { get; private set; }
        public global::System.DateTime TimeStamp { get; private set; }
        public MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue Message { get; private set; }
        /// <summary>
        /// The static lambda casts the source back to this class to read Id, so it captures no
        /// per-row state. The name passed with it must stay in step with the property the lambda
        /// reads.
        /// </summary>
        public global::System.IObservable<global::System.Guid> ObserveId()
        {
           return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Guid>(this, nameof(Id), static source => ((global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModelViewModel)source).Id, true);
        }

        public global::System.IObservable<global::System.Nullable<MITEVEX.Models.Logging.LoggerLevel>> ObserveSeverityIndicator()
        {
           return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<MITEVEX.Models.Logging.LoggerLevel>>(this, nameof(SeverityIndicator), static source => ((global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModelViewModel)source).SeverityIndicator, true);
        }

        public global::System.IObservable<global::System.Nullable<MITEVEX.Models.Logging.LoggerLevel>> ObserveSeverity()
        {
           return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<MITEVEX.Models.Logging.LoggerLevel>>(this, nameof(Severity), static source => ((global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModelViewModel)source).Severity, true);
        }

        public global::System.IObservable<global::System.DateTime> ObserveTimeStamp()
        {
           return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.DateTime>(this, nameof(TimeStamp), static source => ((global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModelViewModel)source).TimeStamp, true);
        }

        /// <summary>
        /// Message holds an UnderlyingDisplayStringValue rather than a plain string, carrying
        /// whatever the Message column projects.
        /// </summary>
        public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue> ObserveMessage()
        {
           return new global::ReactiveUI.Binding.Observables.PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue>(this, nameof(Message), static source => ((global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModelViewModel)source).Message, true);
        }
   }
}
