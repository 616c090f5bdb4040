using System;
using System.ComponentModel;
using VirtualGrid.Common;
using MITEVEX.ViewModels.Models;

using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

/// <summary>
/// Source generated view model for UIBotLogEntry.
/// </summary>
public sealed class UIBotLogEntryViewModel : global::VirtualGrid.Common.VirtualizedRowViewModel<global::MITEVEX.ViewModels.Models.UIBotLogEntry, global::System.Guid>
{
    // Bindable properties for generated columns.
private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotLogEntry, global::System.Guid, global::System.Guid> __IdColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryGridMetadata.Columns.Id;
        public global::System.Guid Id
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotLogEntry, global::System.Guid, string> __DateTimeColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryGridMetadata.Columns.DateTime;
        public string DateTime
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotLogEntry, global::System.Guid, global::System.Nullable<MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType>> __BotLogEntryTypeColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryGridMetadata.Columns.BotLogEntryType;
        public MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType? BotLogEntryType
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotLogEntry, global::System.Guid, string> __EntryColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryGridMetadata.Columns.Entry;
        public string Entry
        {
            get;
            private set;
        }

        // Observable wrappers for generated columns.
        public global::System.IObservable<global::System.Guid> ObserveId()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Guid>(this, nameof(Id), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryViewModel)source).Id, true);
        }

        public global::System.IObservable<string> ObserveDateTime()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(DateTime), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryViewModel)source).DateTime, true);
        }

        public global::System.IObservable<MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType?> ObserveBotLogEntryType()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType?>(this, nameof(BotLogEntryType), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryViewModel)source).BotLogEntryType, true);
        }

        public global::System.IObservable<string> ObserveEntry()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(Entry), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryViewModel)source).Entry, true);
        }



        protected override void ApplyPresentationCore(global::VirtualGrid.Common.RowPresentation<global::MITEVEX.ViewModels.Models.UIBotLogEntry, global::System.Guid> projection, bool replacedInstance)
        {
            base.ApplyPresentationCore(projection, replacedInstance);

            Id = projection.GetProjectedValue<global::System.Guid>(__IdColumn);
            DateTime = projection.GetProjectedValue<string>(__DateTimeColumn);
            BotLogEntryType = projection.GetProjectedValue<MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType?>(__BotLogEntryTypeColumn);
            Entry = projection.GetProjectedValue<string>(__EntryColumn);
        }
}
