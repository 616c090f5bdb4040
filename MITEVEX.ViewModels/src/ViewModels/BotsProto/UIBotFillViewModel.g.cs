using System;
using System.ComponentModel;
using VirtualGrid.Common;
using MITEVEX.ViewModels.Models;

using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

/// <summary>
/// Source generated view model for UIBotFill.
/// </summary>
public sealed class UIBotFillViewModel : global::VirtualGrid.Common.VirtualizedRowViewModel<global::MITEVEX.ViewModels.Models.UIBotFill, string>
{
    // Bindable properties for generated columns.
private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __RowKeyColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.RowKey;
        public string RowKey
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __ExecutionTimeUTCColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.ExecutionTimeUTC;
        public string ExecutionTimeUTC
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __LegNameColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.LegName;
        public string LegName
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __LegGuidColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.LegGuid;
        public string LegGuid
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<MITEVEX.WebService.Models.ExchangeName>> __ExchangeNameColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.ExchangeName;
        public MITEVEX.WebService.Models.ExchangeName? ExchangeName
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<MITEVEX.WebService.Models.ExchangeSite>> __ExchangeSiteColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.ExchangeSite;
        public MITEVEX.WebService.Models.ExchangeSite? ExchangeSite
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<MITEVEX.WebService.Models.ExchangeInstrumentKind>> __ExchangeInstrumentKindColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.ExchangeInstrumentKind;
        public MITEVEX.WebService.Models.ExchangeInstrumentKind? ExchangeInstrumentKind
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __SymbolSWColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.SymbolSW;
        public string SymbolSW
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __SymbolExchangeColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.SymbolExchange;
        public string SymbolExchange
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<MITEVEX.Models.EngineModels.BuySell>> __BuySellColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.BuySell;
        public MITEVEX.Models.EngineModels.BuySell? BuySell
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<bool>> __IsMakerColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.IsMaker;
        public bool? IsMaker
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<decimal>> __FilledQuantityColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.FilledQuantity;
        public decimal? FilledQuantity
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<decimal>> __FilledQuantityQuoteColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.FilledQuantityQuote;
        public decimal? FilledQuantityQuote
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<decimal>> __FilledQuantityUserCurrencyColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.FilledQuantityUserCurrency;
        public decimal? FilledQuantityUserCurrency
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __QuantityExchangeUnitColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.QuantityExchangeUnit;
        public string QuantityExchangeUnit
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __UserCurrencyColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.UserCurrency;
        public string UserCurrency
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<decimal>> __PriceColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.Price;
        public decimal? Price
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __OrderIdColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.OrderId;
        public string OrderId
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __ClientOrderIdColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.ClientOrderId;
        public string ClientOrderId
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __AccountNameColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.AccountName;
        public string AccountName
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __ApiKeyUniqueIdColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.ApiKeyUniqueId;
        public string ApiKeyUniqueId
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, string> __SourceGuidColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.SourceGuid;
        public string SourceGuid
        {
            get;
            private set;
        }

        private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.ViewModels.Models.UIBotFill, string, global::System.Nullable<int>> __HashCodeColumn =
        global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Columns.HashCode;
        public int? HashCode
        {
            get;
            private set;
        }

        // Observable wrappers for generated columns.
        public global::System.IObservable<string> ObserveRowKey()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(RowKey), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).RowKey, true);
        }

        public global::System.IObservable<string> ObserveExecutionTimeUTC()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(ExecutionTimeUTC), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).ExecutionTimeUTC, true);
        }

        public global::System.IObservable<string> ObserveLegName()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(LegName), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).LegName, true);
        }

        public global::System.IObservable<string> ObserveLegGuid()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(LegGuid), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).LegGuid, true);
        }

        public global::System.IObservable<MITEVEX.WebService.Models.ExchangeName?> ObserveExchangeName()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<MITEVEX.WebService.Models.ExchangeName?>(this, nameof(ExchangeName), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).ExchangeName, true);
        }

        public global::System.IObservable<MITEVEX.WebService.Models.ExchangeSite?> ObserveExchangeSite()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<MITEVEX.WebService.Models.ExchangeSite?>(this, nameof(ExchangeSite), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).ExchangeSite, true);
        }

        public global::System.IObservable<MITEVEX.WebService.Models.ExchangeInstrumentKind?> ObserveExchangeInstrumentKind()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<MITEVEX.WebService.Models.ExchangeInstrumentKind?>(this, nameof(ExchangeInstrumentKind), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).ExchangeInstrumentKind, true);
        }

        public global::System.IObservable<string> ObserveSymbolSW()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(SymbolSW), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).SymbolSW, true);
        }

        public global::System.IObservable<string> ObserveSymbolExchange()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(SymbolExchange), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).SymbolExchange, true);
        }

        public global::System.IObservable<MITEVEX.Models.EngineModels.BuySell?> ObserveBuySell()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<MITEVEX.Models.EngineModels.BuySell?>(this, nameof(BuySell), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).BuySell, true);
        }

        public global::System.IObservable<bool?> ObserveIsMaker()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<bool?>(this, nameof(IsMaker), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).IsMaker, true);
        }

        public global::System.IObservable<decimal?> ObserveFilledQuantity()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<decimal?>(this, nameof(FilledQuantity), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).FilledQuantity, true);
        }

        public global::System.IObservable<decimal?> ObserveFilledQuantityQuote()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<decimal?>(this, nameof(FilledQuantityQuote), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).FilledQuantityQuote, true);
        }

        public global::System.IObservable<decimal?> ObserveFilledQuantityUserCurrency()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<decimal?>(this, nameof(FilledQuantityUserCurrency), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).FilledQuantityUserCurrency, true);
        }

        public global::System.IObservable<string> ObserveQuantityExchangeUnit()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(QuantityExchangeUnit), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).QuantityExchangeUnit, true);
        }

        public global::System.IObservable<string> ObserveUserCurrency()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(UserCurrency), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).UserCurrency, true);
        }

        public global::System.IObservable<decimal?> ObservePrice()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<decimal?>(this, nameof(Price), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).Price, true);
        }

        public global::System.IObservable<string> ObserveOrderId()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(OrderId), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).OrderId, true);
        }

        public global::System.IObservable<string> ObserveClientOrderId()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(ClientOrderId), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).ClientOrderId, true);
        }

        public global::System.IObservable<string> ObserveAccountName()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(AccountName), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).AccountName, true);
        }

        public global::System.IObservable<string> ObserveApiKeyUniqueId()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(ApiKeyUniqueId), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).ApiKeyUniqueId, true);
        }

        public global::System.IObservable<string> ObserveSourceGuid()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(SourceGuid), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).SourceGuid, true);
        }

        public global::System.IObservable<int?> ObserveHashCode()
        {
            return new global::ReactiveUI.Binding.Observables.PropertyObservable<int?>(this, nameof(HashCode), static source => ((global::MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)source).HashCode, true);
        }



        protected override void ApplyPresentationCore(global::VirtualGrid.Common.RowPresentation<global::MITEVEX.ViewModels.Models.UIBotFill, string> projection, bool replacedInstance)
        {
            base.ApplyPresentationCore(projection, replacedInstance);

            RowKey = projection.GetProjectedValue<string>(__RowKeyColumn);
            ExecutionTimeUTC = projection.GetProjectedValue<string>(__ExecutionTimeUTCColumn);
            LegName = projection.GetProjectedValue<string>(__LegNameColumn);
            LegGuid = projection.GetProjectedValue<string>(__LegGuidColumn);
            ExchangeName = projection.GetProjectedValue<MITEVEX.WebService.Models.ExchangeName?>(__ExchangeNameColumn);
            ExchangeSite = projection.GetProjectedValue<MITEVEX.WebService.Models.ExchangeSite?>(__ExchangeSiteColumn);
            ExchangeInstrumentKind = projection.GetProjectedValue<MITEVEX.WebService.Models.ExchangeInstrumentKind?>(__ExchangeInstrumentKindColumn);
            SymbolSW = projection.GetProjectedValue<string>(__SymbolSWColumn);
            SymbolExchange = projection.GetProjectedValue<string>(__SymbolExchangeColumn);
            BuySell = projection.GetProjectedValue<MITEVEX.Models.EngineModels.BuySell?>(__BuySellColumn);
            IsMaker = projection.GetProjectedValue<bool?>(__IsMakerColumn);
            FilledQuantity = projection.GetProjectedValue<decimal?>(__FilledQuantityColumn);
            FilledQuantityQuote = projection.GetProjectedValue<decimal?>(__FilledQuantityQuoteColumn);
            FilledQuantityUserCurrency = projection.GetProjectedValue<decimal?>(__FilledQuantityUserCurrencyColumn);
            QuantityExchangeUnit = projection.GetProjectedValue<string>(__QuantityExchangeUnitColumn);
            UserCurrency = projection.GetProjectedValue<string>(__UserCurrencyColumn);
            Price = projection.GetProjectedValue<decimal?>(__PriceColumn);
            OrderId = projection.GetProjectedValue<string>(__OrderIdColumn);
            ClientOrderId = projection.GetProjectedValue<string>(__ClientOrderIdColumn);
            AccountName = projection.GetProjectedValue<string>(__AccountNameColumn);
            ApiKeyUniqueId = projection.GetProjectedValue<string>(__ApiKeyUniqueIdColumn);
            SourceGuid = projection.GetProjectedValue<string>(__SourceGuidColumn);
            HashCode = projection.GetProjectedValue<int?>(__HashCodeColumn);
        }
}
