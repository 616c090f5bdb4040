/*
 * Gives the order grid delegates that read each displayed value from an SWOrderDTOViewModel, plus
 * helpers that turn enum values into fixed text and compare nullable enums by that text. The
 * Delegates class holds one static readonly Func per view-model property, built once when the type
 * is first used and shared by every caller. EnumComparers maps each listed member to its name with
 * a switch, and each Compare method places nulls first and then orders two values by ordinal
 * comparison of that text. Sorting through these comparers therefore follows the alphabet of
 * member names, not the numeric values of the enums.
 */
namespace MITEVEX.ViewModels.ViewModels.Orders;

public partial class SWOrderGridMetadata
{
    public static partial class ColumnAccessors
    {
        public static partial class Delegates
        {
            /// <summary>
            /// Each lambda reads the property when it is invoked, so a caller holding the delegate
            /// sees the row's value at that moment, not a copy taken when the delegate was built.
            /// Since the fields are static readonly, the same instance is returned on every access,
            /// and none of them can be swapped at run time.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, int> UniqueId = (vm) => vm.UniqueId;
            /// <summary>
            /// Exchange and Site come back as nullable enums, so a row with no value gives null
            /// here rather than a default member such as None.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.WebService.Models.ExchangeName?> Exchange = (vm) => vm.Exchange;
            public static readonly global::System.Func<SWOrderDTOViewModel, string> AccountName = (vm) => vm.AccountName;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.WebService.Models.ExchangeSite?> Site = (vm) => vm.Site;
            /// <summary>
            /// SymbolSW and SymbolExchange share the SymbolValue type, so code that handles one of
            /// them can take either accessor unchanged.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> SymbolSW = (vm) => vm.SymbolSW;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> SymbolExchange = (vm) => vm.SymbolExchange;
            /// <summary>
            /// SymbolDisplay has its own SymbolDisplayValue type, separate from the two SymbolValue
            /// accessors above.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolDisplayValue> SymbolDisplay = (vm) => vm.SymbolDisplay;
            public static readonly global::System.Func<SWOrderDTOViewModel, string> Id = (vm) => vm.Id;
            /// <summary>
            /// These nullable enum accessors (Type, BuySell, OrderSide, PositionSide) give exactly
            /// the values that the matching Compare methods in EnumComparers take, so a sort can
            /// pass an accessor's results straight into the comparer of the same enum.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.Models.EngineModels.InstrumentKind?> Type = (vm) => vm.Type;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.Models.EngineModels.BuySell?> BuySell = (vm) => vm.BuySell;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.Models.EngineModels.OrderSide?> OrderSide = (vm) => vm.OrderSide;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.Models.EngineModels.PositionSide?> PositionSide = (vm) => vm.PositionSide;
            /// <summary>
            /// QuantityExchange and Price use the editable currency type and are nullable, unlike
            /// the read-only CurrencyValue accessors after them, which are declared without a
            /// nullable marker.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.EditableCurrencyValue?> QuantityExchange = (vm) => vm.QuantityExchange;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.EditableCurrencyValue?> Price = (vm) => vm.Price;
            /// <summary>
            /// AveragePrice and the filled amounts return CurrencyValue as declared on the view
            /// model; the accessor adds no conversion or rounding of its own.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> AveragePrice = (vm) => vm.AveragePrice;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> FilledQuantityQuote = (vm) => vm.FilledQuantityQuote;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> FilledQuantity = (vm) => vm.FilledQuantity;
            /// <summary>
            /// ExchangeInstrumentKind is the web-service enum, separate from the engine
            /// InstrumentKind returned by Type; each has its own text helper below.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.WebService.Models.ExchangeInstrumentKind?> ExchangeInstrumentKind = (vm) => vm.ExchangeInstrumentKind;
            /// <summary>
            /// OrderType, OrderState and TimeInForce match the Compare_..._OrderType_, _OrderState_
            /// and _TimeInForce_ methods below, which take these same nullable types.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.Models.EngineModels.OrderType?> OrderType = (vm) => vm.OrderType;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.Models.EngineModels.OrderState?> OrderState = (vm) => vm.OrderState;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.Models.EngineModels.TimeInForce?> TimeInForce = (vm) => vm.TimeInForce;
            /// <summary>
            /// The four flag accessors return bool?, so a value can be true, false or null, and a
            /// consumer has to handle all three states.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, bool?> PostOnly = (vm) => vm.PostOnly;
            public static readonly global::System.Func<SWOrderDTOViewModel, bool?> ReduceOnly = (vm) => vm.ReduceOnly;
            public static readonly global::System.Func<SWOrderDTOViewModel, bool?> ExecutionAlgoOrder = (vm) => vm.ExecutionAlgoOrder;
            public static readonly global::System.Func<SWOrderDTOViewModel, bool?> BotOrder = (vm) => vm.BotOrder;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> TriggerPrice = (vm) => vm.TriggerPrice;
            /// <summary>
            /// TriggerReferencePrice has a text helper below but no Compare method in this class.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.Models.EngineModels.TriggerReferencePrice?> TriggerReferencePrice = (vm) => vm.TriggerReferencePrice;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> TriggerOffsetPrice = (vm) => vm.TriggerOffsetPrice;
            /// <summary>
            /// The three fee accessors read separate properties, one for each currency the fee is
            /// expressed in; nothing here converts one into another.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> FeesQuoteCurrency = (vm) => vm.FeesQuoteCurrency;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> FeesBaseCurrency = (vm) => vm.FeesBaseCurrency;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> FeesUserCurrency = (vm) => vm.FeesUserCurrency;
            /// <summary>
            /// The currency and unit names come back as plain strings, typed as non-nullable
            /// string.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, string> QuantityExchangeUnit = (vm) => vm.QuantityExchangeUnit;
            public static readonly global::System.Func<SWOrderDTOViewModel, string> QuoteCurrency = (vm) => vm.QuoteCurrency;
            public static readonly global::System.Func<SWOrderDTOViewModel, string> BaseCurrency = (vm) => vm.BaseCurrency;
            public static readonly global::System.Func<SWOrderDTOViewModel, string> ClientOrderId = (vm) => vm.ClientOrderId;
            /// <summary>
            /// ActionText is an enum declared in this Orders namespace rather than in the engine or
            /// web-service models.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText?> ActionText = (vm) => vm.ActionText;
            /// <summary>
            /// FilledPercentage is a nullable decimal read as-is, with no scaling or range check in
            /// the accessor.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, decimal?> FilledPercentage = (vm) => vm.FilledPercentage;
            /// <summary>
            /// CreationTime and LastUpdateTimeUtc are nullable DateTime values, passed on with
            /// whatever Kind the view model holds.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, global::System.DateTime?> CreationTime = (vm) => vm.CreationTime;
            public static readonly global::System.Func<SWOrderDTOViewModel, global::System.DateTime?> LastUpdateTimeUtc = (vm) => vm.LastUpdateTimeUtc;
            public static readonly global::System.Func<SWOrderDTOViewModel, string> ApiKeyUniqueId = (vm) => vm.ApiKeyUniqueId;
            /// <summary>
            /// OrderCreationSource and ApiKeyUniqueId are read as strings, the same way as the
            /// identifier columns above.
            /// </summary>
            public static readonly global::System.Func<SWOrderDTOViewModel, string> OrderCreationSource = (vm) => vm.OrderCreationSource;
        }
    }

    private static partial class EnumComparers
    {
        /// <summary>
        /// Returns a literal for each listed member without calling Enum.ToString. The discard arm
        /// hands any other value to Enum.ToString, so the method always yields text and never fails
        /// on a value that has no arm. The null-forgiving mark only silences the nullable warning
        /// on ToString's declared return.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_BuySell(global::MITEVEX.Models.EngineModels.BuySell value)
        {
            // Buy, None and Sell have literal arms; in ordinal order they sort as Buy, None, Sell.
            return value switch
            {
                global::MITEVEX.Models.EngineModels.BuySell.Buy => "Buy",
                global::MITEVEX.Models.EngineModels.BuySell.None => "None",
                global::MITEVEX.Models.EngineModels.BuySell.Sell => "Sell",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps the engine InstrumentKind to its member name; by ordinal text the six names sort
        /// Future, Margin, None, Option, Perp, Spot.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_InstrumentKind(global::MITEVEX.Models.EngineModels.InstrumentKind value)
        {
            // Any value without an arm goes through ToString. When that text is digits, it sorts
            // ahead of every name here, because '0' to '9' come before 'A' to 'Z' in ordinal
            // order.
            return value switch
            {
                global::MITEVEX.Models.EngineModels.InstrumentKind.Future => "Future",
                global::MITEVEX.Models.EngineModels.InstrumentKind.Margin => "Margin",
                global::MITEVEX.Models.EngineModels.InstrumentKind.None => "None",
                global::MITEVEX.Models.EngineModels.InstrumentKind.Option => "Option",
                global::MITEVEX.Models.EngineModels.InstrumentKind.Perp => "Perp",
                global::MITEVEX.Models.EngineModels.InstrumentKind.Spot => "Spot",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps OrderSide to text; ordinal order gives Buy, CloseLong, CloseShort, None, OpenLong,
        /// OpenShort, Sell. So related sides such as OpenLong and CloseLong do not end up next to
        /// each other.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_OrderSide(global::MITEVEX.Models.EngineModels.OrderSide value)
        {
            // CloseLong comes before CloseShort because the texts match up to "Close" and 'L' (76)
            // is less than 'S' (83).
            return value switch
            {
                global::MITEVEX.Models.EngineModels.OrderSide.Buy => "Buy",
                global::MITEVEX.Models.EngineModels.OrderSide.CloseLong => "CloseLong",
                global::MITEVEX.Models.EngineModels.OrderSide.CloseShort => "CloseShort",
                global::MITEVEX.Models.EngineModels.OrderSide.None => "None",
                global::MITEVEX.Models.EngineModels.OrderSide.OpenLong => "OpenLong",
                global::MITEVEX.Models.EngineModels.OrderSide.OpenShort => "OpenShort",
                global::MITEVEX.Models.EngineModels.OrderSide.Sell => "Sell",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps OrderState to text. Under ordinal order Cancelled comes before Cancelling: both
        /// share "Cancell", then 'e' (101) is less than 'i' (105).
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_OrderState(global::MITEVEX.Models.EngineModels.OrderState value)
        {
            // The ten named states sort Cancelled, Cancelling, Closed, Filled, Open, PartFilled,
            // Received, Rejected, Unknown, Untriggered. Unknown precedes Untriggered because 'k'
            // (107) is less than 't' (116).
            return value switch
            {
                global::MITEVEX.Models.EngineModels.OrderState.Cancelled => "Cancelled",
                global::MITEVEX.Models.EngineModels.OrderState.Cancelling => "Cancelling",
                global::MITEVEX.Models.EngineModels.OrderState.Closed => "Closed",
                global::MITEVEX.Models.EngineModels.OrderState.Filled => "Filled",
                global::MITEVEX.Models.EngineModels.OrderState.Open => "Open",
                global::MITEVEX.Models.EngineModels.OrderState.PartFilled => "PartFilled",
                global::MITEVEX.Models.EngineModels.OrderState.Received => "Received",
                global::MITEVEX.Models.EngineModels.OrderState.Rejected => "Rejected",
                global::MITEVEX.Models.EngineModels.OrderState.Unknown => "Unknown",
                global::MITEVEX.Models.EngineModels.OrderState.Untriggered => "Untriggered",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps OrderType to text. StopLimit sorts before StopLossLimit: after the shared "StopL",
        /// 'i' (105) is less than 'o' (111).
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_OrderType(global::MITEVEX.Models.EngineModels.OrderType value)
        {
            // Ordinal order puts the two take-profit types together and ahead of TrailingStop,
            // since "Ta" precedes "Tr" ('a' 97 against 'r' 114).
            return value switch
            {
                global::MITEVEX.Models.EngineModels.OrderType.Limit => "Limit",
                global::MITEVEX.Models.EngineModels.OrderType.Market => "Market",
                global::MITEVEX.Models.EngineModels.OrderType.OneCancelsOther => "OneCancelsOther",
                global::MITEVEX.Models.EngineModels.OrderType.StopLimit => "StopLimit",
                global::MITEVEX.Models.EngineModels.OrderType.StopLossLimit => "StopLossLimit",
                global::MITEVEX.Models.EngineModels.OrderType.StopLossMarket => "StopLossMarket",
                global::MITEVEX.Models.EngineModels.OrderType.TakeProfitLimit => "TakeProfitLimit",
                global::MITEVEX.Models.EngineModels.OrderType.TakeProfitMarket => "TakeProfitMarket",
                global::MITEVEX.Models.EngineModels.OrderType.TrailingStop => "TrailingStop",
                global::MITEVEX.Models.EngineModels.OrderType.Trigger => "Trigger",
                global::MITEVEX.Models.EngineModels.OrderType.Unknown => "Unknown",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps PositionSide to text. Net sorts before None because 'e' (101) is less than 'o'
        /// (111), giving Long, Net, None, Short.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_PositionSide(global::MITEVEX.Models.EngineModels.PositionSide value)
        {
            return value switch
            {
                global::MITEVEX.Models.EngineModels.PositionSide.Long => "Long",
                global::MITEVEX.Models.EngineModels.PositionSide.Net => "Net",
                global::MITEVEX.Models.EngineModels.PositionSide.None => "None",
                global::MITEVEX.Models.EngineModels.PositionSide.Short => "Short",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps TimeInForce to its code text. The listed codes sort FOK, GTC, GTD, IOC, Unknown;
        /// GTC precedes GTD because 'C' (67) is less than 'D' (68).
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_TimeInForce(global::MITEVEX.Models.EngineModels.TimeInForce value)
        {
            return value switch
            {
                global::MITEVEX.Models.EngineModels.TimeInForce.FOK => "FOK",
                global::MITEVEX.Models.EngineModels.TimeInForce.GTC => "GTC",
                global::MITEVEX.Models.EngineModels.TimeInForce.GTD => "GTD",
                global::MITEVEX.Models.EngineModels.TimeInForce.IOC => "IOC",
                global::MITEVEX.Models.EngineModels.TimeInForce.Unknown => "Unknown",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps TriggerReferencePrice to text; ordinal order is IndexPrice, LastPrice, MarkPrice,
        /// None.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_TriggerReferencePrice(global::MITEVEX.Models.EngineModels.TriggerReferencePrice value)
        {
            return value switch
            {
                global::MITEVEX.Models.EngineModels.TriggerReferencePrice.IndexPrice => "IndexPrice",
                global::MITEVEX.Models.EngineModels.TriggerReferencePrice.LastPrice => "LastPrice",
                global::MITEVEX.Models.EngineModels.TriggerReferencePrice.MarkPrice => "MarkPrice",
                global::MITEVEX.Models.EngineModels.TriggerReferencePrice.None => "None",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps the Orders OrderActionText enum to text; ordinal order is Cancel, Clear, None,
        /// Remove.
        /// </summary>
        private static string GetEnumText_SW_ViewModels_ViewModels_Orders_OrderActionText(global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText value)
        {
            return value switch
            {
                global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText.Cancel => "Cancel",
                global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText.Clear => "Clear",
                global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText.None => "None",
                global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText.Remove => "Remove",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps the web-service ExchangeInstrumentKind to text, with one arm for each listed member
        /// and the same ToString fallback as the other helpers.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeInstrumentKind(global::MITEVEX.WebService.Models.ExchangeInstrumentKind value)
        {
            // In ordinal text, names that share a prefix sort by the first character where they
            // differ. For example, Unified comes before UnifiedDerivatives, because a string that
            // is a prefix of another sorts first.
            return value switch
            {
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.None => "None",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot => "Spot",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Margin => "Margin",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Future => "Future",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Swap => "Swap",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Option => "Option",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Unified => "Unified",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.UnifiedDerivatives => "UnifiedDerivatives",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.CrossMargin => "CrossMargin",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.IsolatedMargin => "IsolatedMargin",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.USDTMarginedFuture => "USDTMarginedFuture",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.CoinMarginedFuture => "CoinMarginedFuture",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.InversePerpetual => "InversePerpetual",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.USDTPerpetual => "USDTPerpetual",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.InverseFuture => "InverseFuture",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.USDCPerpetual => "USDCPerpetual",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Derivative => "Derivative",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.UnifiedTrading => "UnifiedTrading",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.InverseDerivative => "InverseDerivative",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Funding => "Funding",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.NFT => "NFT",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Wallet => "Wallet",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Claimable => "Claimable",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Vault => "Vault",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.USDCFuture => "USDCFuture",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.LinearDerivative => "LinearDerivative",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Earn => "Earn",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Saving => "Saving",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Staking => "Staking",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Mining => "Mining",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Investment => "Investment",
                global::MITEVEX.WebService.Models.ExchangeInstrumentKind.Loan => "Loan",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps ExchangeName to text, following the same switch and fallback pattern as the other
        /// helpers.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeName(global::MITEVEX.WebService.Models.ExchangeName value)
        {
            // dYdX is the one listed name starting with a lowercase letter. In an ordinal
            // comparison it would sort after every name starting with an uppercase letter, because
            // 'd' (100) is greater than 'Z' (90).
            return value switch
            {
                global::MITEVEX.WebService.Models.ExchangeName.All => "All",
                global::MITEVEX.WebService.Models.ExchangeName.AltCoinTrader => "AltCoinTrader",
                global::MITEVEX.WebService.Models.ExchangeName.Backtesting => "Backtesting",
                global::MITEVEX.WebService.Models.ExchangeName.Binance => "Binance",
                global::MITEVEX.WebService.Models.ExchangeName.BitMEX => "BitMEX",
                global::MITEVEX.WebService.Models.ExchangeName.Bitfinex => "Bitfinex",
                global::MITEVEX.WebService.Models.ExchangeName.Bitget => "Bitget",
                global::MITEVEX.WebService.Models.ExchangeName.Bybit => "Bybit",
                global::MITEVEX.WebService.Models.ExchangeName.CoinGecko => "CoinGecko",
                global::MITEVEX.WebService.Models.ExchangeName.Coinbase => "Coinbase",
                global::MITEVEX.WebService.Models.ExchangeName.CustomBalance => "CustomBalance",
                global::MITEVEX.WebService.Models.ExchangeName.Deribit => "Deribit",
                global::MITEVEX.WebService.Models.ExchangeName.Etherscan => "Etherscan",
                global::MITEVEX.WebService.Models.ExchangeName.FTX => "FTX",
                global::MITEVEX.WebService.Models.ExchangeName.FTXUS => "FTXUS",
                global::MITEVEX.WebService.Models.ExchangeName.FXCM => "FXCM",
                global::MITEVEX.WebService.Models.ExchangeName.GateIO => "GateIO",
                global::MITEVEX.WebService.Models.ExchangeName.HTX => "HTX",
                global::MITEVEX.WebService.Models.ExchangeName.Hyperliquid => "Hyperliquid",
                global::MITEVEX.WebService.Models.ExchangeName.KrakenFutures => "KrakenFutures",
                global::MITEVEX.WebService.Models.ExchangeName.KrakenSpot => "KrakenSpot",
                global::MITEVEX.WebService.Models.ExchangeName.Lighter => "Lighter",
                global::MITEVEX.WebService.Models.ExchangeName.Luno => "Luno",
                global::MITEVEX.WebService.Models.ExchangeName.None => "None",
                global::MITEVEX.WebService.Models.ExchangeName.OKX => "OKX",
                global::MITEVEX.WebService.Models.ExchangeName.Reserved1DontUse => "Reserved1DontUse",
                global::MITEVEX.WebService.Models.ExchangeName.Reserved2DontUse => "Reserved2DontUse",
                global::MITEVEX.WebService.Models.ExchangeName.Reserved3DontUse => "Reserved3DontUse",
                global::MITEVEX.WebService.Models.ExchangeName.Reserved4DontUse => "Reserved4DontUse",
                global::MITEVEX.WebService.Models.ExchangeName.Reserved5DontUse => "Reserved5DontUse",
                global::MITEVEX.WebService.Models.ExchangeName.Reserved6DontUse => "Reserved6DontUse",
                global::MITEVEX.WebService.Models.ExchangeName.Reserved7DontUse => "Reserved7DontUse",
                global::MITEVEX.WebService.Models.ExchangeName.Reserved8DontUse => "Reserved8DontUse",
                global::MITEVEX.WebService.Models.ExchangeName.Reserved9DontUse => "Reserved9DontUse",
                global::MITEVEX.WebService.Models.ExchangeName.SimExchange => "SimExchange",
                global::MITEVEX.WebService.Models.ExchangeName.Trezor => "Trezor",
                global::MITEVEX.WebService.Models.ExchangeName.UPbit => "UPbit",
                global::MITEVEX.WebService.Models.ExchangeName.VALR => "VALR",
                global::MITEVEX.WebService.Models.ExchangeName.Zerion => "Zerion",
                global::MITEVEX.WebService.Models.ExchangeName.dYdX => "dYdX",
                _ => value.ToString()!
            };
        }
        /// <summary>
        /// Maps ExchangeSite to text; ordinal order is Live, then Test.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeSite(global::MITEVEX.WebService.Models.ExchangeSite value)
        {
            return value switch
            {
                global::MITEVEX.WebService.Models.ExchangeSite.Live => "Live",
                global::MITEVEX.WebService.Models.ExchangeSite.Test => "Test",
                _ => value.ToString()!
            };
        }

        /// <summary>
        /// Orders two nullable BuySell values. A null left gives -1 when right has a value and 0
        /// when both are null, and a null right alone gives 1, so nulls come first in an ascending
        /// sort. Two values compare by their text, e.g. Buy against Sell is CompareOrdinal("Buy",
        /// "Sell"), which is negative because 'B' (66) is less than 'S' (83).
        /// </summary>
        public static int Compare_SW_Models_EngineModels_BuySell_(global::MITEVEX.Models.EngineModels.BuySell? left, global::MITEVEX.Models.EngineModels.BuySell? right)
        {
            // Both null counts as equal, so a stable sort keeps rows without a value in their
            // existing relative order.
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            // CompareOrdinal can return any negative or positive number, not just -1 and 1, so
            // callers must test only the sign. Two equal enum values give 0, since they map to
            // identical text.
            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_BuySell(left.Value), GetEnumText_SW_Models_EngineModels_BuySell(right.Value));
        }
        /// <summary>
        /// Same null-first rule as the BuySell comparer. For Future against Spot,
        /// CompareOrdinal("Future", "Spot") is negative, since 'F' (70) is less than 'S' (83).
        /// </summary>
        public static int Compare_SW_Models_EngineModels_InstrumentKind_(global::MITEVEX.Models.EngineModels.InstrumentKind? left, global::MITEVEX.Models.EngineModels.InstrumentKind? right)
        {
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            // The result depends only on the text from the helper, so changing a member's numeric
            // value does not change how it sorts.
            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_InstrumentKind(left.Value), GetEnumText_SW_Models_EngineModels_InstrumentKind(right.Value));
        }
        /// <summary>
        /// Nulls sort first as above. For OpenShort against CloseLong, the result is positive
        /// because 'O' (79) is greater than 'C' (67), so CloseLong sorts ahead.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_OrderSide_(global::MITEVEX.Models.EngineModels.OrderSide? left, global::MITEVEX.Models.EngineModels.OrderSide? right)
        {
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_OrderSide(left.Value), GetEnumText_SW_Models_EngineModels_OrderSide(right.Value));
        }
        /// <summary>
        /// Nulls sort first. For Open against Filled, 'O' (79) is greater than 'F' (70), so the
        /// result is positive and Filled comes first in an ascending sort, whatever order the
        /// states follow in an order's life.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_OrderState_(global::MITEVEX.Models.EngineModels.OrderState? left, global::MITEVEX.Models.EngineModels.OrderState? right)
        {
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            // Cancelled against Cancelling gives a negative result: the texts agree for seven
            // characters, then 'e' (101) is less than 'i' (105).
            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_OrderState(left.Value), GetEnumText_SW_Models_EngineModels_OrderState(right.Value));
        }
        /// <summary>
        /// Nulls sort first. For Market against Limit, 'M' (77) is greater than 'L' (76), so the
        /// result is positive and Limit sorts ahead.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_OrderType_(global::MITEVEX.Models.EngineModels.OrderType? left, global::MITEVEX.Models.EngineModels.OrderType? right)
        {
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_OrderType(left.Value), GetEnumText_SW_Models_EngineModels_OrderType(right.Value));
        }
        /// <summary>
        /// Nulls sort first. For Net against None, the first characters match, then 'e' (101) is
        /// less than 'o' (111), so the result is negative.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_PositionSide_(global::MITEVEX.Models.EngineModels.PositionSide? left, global::MITEVEX.Models.EngineModels.PositionSide? right)
        {
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_PositionSide(left.Value), GetEnumText_SW_Models_EngineModels_PositionSide(right.Value));
        }
        /// <summary>
        /// Nulls sort first. For IOC against GTC, 'I' (73) is greater than 'G' (71), so the result
        /// is positive; GTD against GTC is also positive, since 'D' (68) is greater than 'C' (67).
        /// </summary>
        public static int Compare_SW_Models_EngineModels_TimeInForce_(global::MITEVEX.Models.EngineModels.TimeInForce? left, global::MITEVEX.Models.EngineModels.TimeInForce? right)
        {
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            // Each comparer uses the same null checks, so sorting any of these enum columns puts
            // empty cells before filled ones when ascending and after them when descending.
            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_TimeInForce(left.Value), GetEnumText_SW_Models_EngineModels_TimeInForce(right.Value));
        }
    }
}
