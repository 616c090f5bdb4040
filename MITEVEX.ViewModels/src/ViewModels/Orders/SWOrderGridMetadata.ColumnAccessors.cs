/*
 * Exposes one strongly typed read function per order-grid column, each mapping an
 * SWOrderDTOViewModel row to the value that column shows. Every field takes its delegate from the
 * same-named member of Delegates once, when ColumnAccessors is statically initialized. Being
 * readonly, each field keeps that delegate for the life of the process, so every read returns the
 * same instance. The Func result type is the column's value type, so code using a field gets the
 * value without casting.
 */
using System;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;


namespace MITEVEX.ViewModels.ViewModels.Orders
{
    public partial class SWOrderGridMetadata
    {
        public static partial class Columns
        {
        }

        public static partial class ColumnAccessors
        {
            /// <summary>
            /// The int result cannot be null, unlike the results marked with ? further down.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, int> UniqueId = Delegates.UniqueId;
            public static readonly Func<SWOrderDTOViewModel, ExchangeName?> Exchange = Delegates.Exchange;
            public static readonly Func<SWOrderDTOViewModel, string?> AccountName = Delegates.AccountName;
            public static readonly Func<SWOrderDTOViewModel, ExchangeSite?> Site = Delegates.Site;
            /// <summary>
            /// SymbolSW and SymbolExchange share the SymbolValue result type, so the field a caller
            /// reads, not the type, decides which symbol it gets.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, SymbolValue> SymbolSW = Delegates.SymbolSW;
            public static readonly Func<SWOrderDTOViewModel, SymbolValue> SymbolExchange = Delegates.SymbolExchange;
            /// <summary>
            /// SymbolDisplay returns a separate SymbolDisplayValue type rather than a SymbolValue.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, SymbolDisplayValue> SymbolDisplay = Delegates.SymbolDisplay;
            public static readonly Func<SWOrderDTOViewModel, string?> Id = Delegates.Id;
            public static readonly Func<SWOrderDTOViewModel, InstrumentKind?> Type = Delegates.Type;
            public static readonly Func<SWOrderDTOViewModel, BuySell?> BuySell = Delegates.BuySell;
            public static readonly Func<SWOrderDTOViewModel, OrderSide?> OrderSide = Delegates.OrderSide;
            public static readonly Func<SWOrderDTOViewModel, PositionSide?> PositionSide = Delegates.PositionSide;
            /// <summary>
            /// QuantityExchange and Price are the only accessors that return EditableCurrencyValue;
            /// the other money amounts below return CurrencyValue.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, EditableCurrencyValue?> QuantityExchange = Delegates.QuantityExchange;
            public static readonly Func<SWOrderDTOViewModel, EditableCurrencyValue?> Price = Delegates.Price;
            public static readonly Func<SWOrderDTOViewModel, CurrencyValue> AveragePrice = Delegates.AveragePrice;
            /// <summary>
            /// FilledQuantityQuote and FilledQuantity both return CurrencyValue, so mixing up the
            /// two fields would give no type error.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, CurrencyValue> FilledQuantityQuote = Delegates.FilledQuantityQuote;
            public static readonly Func<SWOrderDTOViewModel, CurrencyValue> FilledQuantity = Delegates.FilledQuantity;
            public static readonly Func<SWOrderDTOViewModel, ExchangeInstrumentKind?> ExchangeInstrumentKind = Delegates.ExchangeInstrumentKind;
            public static readonly Func<SWOrderDTOViewModel, OrderType?> OrderType = Delegates.OrderType;
            public static readonly Func<SWOrderDTOViewModel, OrderState?> OrderState = Delegates.OrderState;
            public static readonly Func<SWOrderDTOViewModel, TimeInForce?> TimeInForce = Delegates.TimeInForce;
            /// <summary>
            /// PostOnly, ReduceOnly, ExecutionAlgoOrder and BotOrder return bool?, so a row can
            /// yield true, false or null; a consumer that wants null treated as false must do that
            /// itself.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, bool?> PostOnly = Delegates.PostOnly;
            public static readonly Func<SWOrderDTOViewModel, bool?> ReduceOnly = Delegates.ReduceOnly;
            public static readonly Func<SWOrderDTOViewModel, bool?> ExecutionAlgoOrder = Delegates.ExecutionAlgoOrder;
            public static readonly Func<SWOrderDTOViewModel, bool?> BotOrder = Delegates.BotOrder;
            public static readonly Func<SWOrderDTOViewModel, CurrencyValue> TriggerPrice = Delegates.TriggerPrice;
            public static readonly Func<SWOrderDTOViewModel, TriggerReferencePrice?> TriggerReferencePrice = Delegates.TriggerReferencePrice;
            public static readonly Func<SWOrderDTOViewModel, CurrencyValue> TriggerOffsetPrice = Delegates.TriggerOffsetPrice;
            /// <summary>
            /// Fees come as three accessors, one each for quote, base and user currency, and all
            /// return CurrencyValue.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, CurrencyValue> FeesQuoteCurrency = Delegates.FeesQuoteCurrency;
            public static readonly Func<SWOrderDTOViewModel, CurrencyValue> FeesBaseCurrency = Delegates.FeesBaseCurrency;
            public static readonly Func<SWOrderDTOViewModel, CurrencyValue> FeesUserCurrency = Delegates.FeesUserCurrency;
            public static readonly Func<SWOrderDTOViewModel, string?> QuantityExchangeUnit = Delegates.QuantityExchangeUnit;
            public static readonly Func<SWOrderDTOViewModel, string?> QuoteCurrency = Delegates.QuoteCurrency;
            public static readonly Func<SWOrderDTOViewModel, string?> BaseCurrency = Delegates.BaseCurrency;
            public static readonly Func<SWOrderDTOViewModel, string?> ClientOrderId = Delegates.ClientOrderId;
            public static readonly Func<SWOrderDTOViewModel, OrderActionText?> ActionText = Delegates.ActionText;
            /// <summary>
            /// FilledPercentage returns decimal? and may therefore be null; its value comes wholly
            /// from Delegates.FilledPercentage.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, decimal?> FilledPercentage = Delegates.FilledPercentage;
            /// <summary>
            /// CreationTime and LastUpdateTimeUtc both return DateTime?; only the second name
            /// states UTC, and nothing here sets or converts the DateTime kind.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, DateTime?> CreationTime = Delegates.CreationTime;
            public static readonly Func<SWOrderDTOViewModel, DateTime?> LastUpdateTimeUtc = Delegates.LastUpdateTimeUtc;
            /// <summary>
            /// ApiKeyUniqueId and OrderCreationSource return string?, like the other text columns,
            /// so callers must expect null.
            /// </summary>
            public static readonly Func<SWOrderDTOViewModel, string?> ApiKeyUniqueId = Delegates.ApiKeyUniqueId;
            public static readonly Func<SWOrderDTOViewModel, string?> OrderCreationSource = Delegates.OrderCreationSource;
        }
    }
}
