using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    public class OKX_Instrument
    {

        /// <summary>
        /// Instrument type
        /// </summary>
        [JsonPropertyName("instType")]
        public string InstrumentType { get; set; }
        /// <summary>
        /// Series ID
        /// </summary>
        [JsonPropertyName("seriesId")]
        public string SeriesId { get; set; }
        /// <summary>
        /// Instrument ID, e.g. BTC-USD-SWAP
        /// </summary>
        [JsonPropertyName("instId")]
        public string InstrumentId { get; set; }
        /// <summary>
        /// 	Underlying
        /// Applicable to FUTURES/SWAP/OPTION
        /// </summary>
        [JsonPropertyName("uly")]
        public string Underlying { get; set; }
        /// <summary>
        /// Group ID
        /// </summary>
        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }
        /// <summary>
        /// 	Instrument family
        /// Applicable to FUTURES/SWAP/OPTION
        /// </summary>
        [JsonPropertyName("instFamily")]
        public string InstrumentFamily { get; set; }
        /// <summary>
        /// Base currency, e.g. BTC-USD, the BTC is base currency
        /// Applicable to SPOT/MARGIN
        /// </summary>
        [JsonPropertyName("baseCcy")]
        public string BaseCurrency { get; set; }
        /// <summary>
        /// Quote currency, e.g. BTC-USD, the USD is quote currency
        /// </summary>
        [JsonPropertyName("quoteCcy")]
        public string QuoteCurrency { get; set; }
        /// <summary>
        /// Settlement and margin currency, e.g. BTC
        /// Applicable to FUTURES/SWAP/OPTION
        /// </summary>
        [JsonPropertyName("settleCcy")]
        public string SettleCurrency { get; set; }
        /// <summary>
        /// Contract value
        /// Applicable to FUTURES/SWAP/OPTION
        /// </summary>
        [JsonPropertyName("ctVal")]
        public decimal? ContractValue { get; set; }
        /// <summary>
        /// Contract multiplier
        /// Applicable to FUTURES/SWAP/OPTION
        /// </summary>
        [JsonPropertyName("ctMult")]
        public decimal? ContractMultiplier { get; set; }
        /// <summary>
        /// Contract value currency
        /// Applicable to FUTURES/SWAP/OPTION
        /// </summary>
        [JsonPropertyName("ctValCcy")]
        public string ContractValueCurrency { get; set; }
        /// <summary>
        /// Option type, C: Call options P: Put options
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("optType")]
        public string OptionType { get; set; }
        /// <summary>
        /// Strike price
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("stk")]
        public decimal? StrikePrice { get; set; }
        /// <summary>
        /// Listing time, Unix timestamp format in milliseconds, e.g. 1597026383085
        /// </summary>
        [JsonPropertyName("listTime")]
        public long? ListingTime { get; set; }
        /// <summary>
        /// End auction time in call auction, Unix timestamp format in milliseconds, e.g. 1597026383085
        /// Applicable to SPOT in the call auction
        /// </summary>
        [JsonPropertyName("auctionEndTime")]
        public long? AuctionEndTime { get; set; }
        /// <summary>
        /// 	Scheduled switch time to continuous trading, Unix timestamp format in milliseconds, e.g. 1597026383085, “” will be returned if it’s not scheduled to switch
        /// Applicable to SPOT in the call auction
        /// </summary>
        [JsonPropertyName("contTdSwTime")]
        public long? ContinuousTradingSwitchTime { get; set; }
        /// <summary>
        /// Perpetual swap: earliest time to enter the pre-market swap trading state, Unix timestamp format in milliseconds, e.g. 1597026383085, “” will be returned if it’s not scheduled to switch.
        /// </summary>
        [JsonPropertyName("preMktSwTime")]
        public long? PremarketSwapSwitchTime { get; set; }
        /// <summary>
        /// Applicable only to SPOT in the pre-market trading represents the transaction mode
        ///     1.Call auction only applicable to spot and futures
        /// 0.Normal order
        /// </summary>
        [JsonPropertyName("openType")]
        public string OpenType { get; set; }
        /// <summary>
        /// Expiry time
        /// Applicable to FUTURES/OPTION
        /// Expiry time is the delivery/exercise time, e.g. 1597026383085 
        /// The expTime may also be empty for some FUTURES/OPTION contracts, e.g. BTC-USDC swap contracts. For historical expired FUTURES contracts, the value is the delivery time.
        /// </summary>
        [JsonPropertyName("expTime")]
        public long? ExpiryTime { get; set; }
        /// <summary>
        /// Leverage
        /// Not applicable to SPOT
        /// </summary>
        [JsonPropertyName("lever")]
        public decimal? Leverage { get; set; }
        /// <summary>
        /// Tick size, e.g. 0.1
        /// </summary>
        [JsonPropertyName("tickSz")]
        public decimal? TickSize { get; set; }
        /// <summary>
        /// Lot size, e.g. 1
        /// </summary>
        [JsonPropertyName("lotSz")]
        public decimal? LotSize { get; set; }
        /// <summary>
        /// Minimum order size
        /// </summary>
        [JsonPropertyName("minSz")]
        public decimal? MinimumOrderSize { get; set; }
        /// <summary>
        /// Contract type
        /// linear: 
        /// PERPETUAL - USD value of coin balance that the user held
        /// FUTURES - USD value of coin balance that the user held currently + USD value of coin balance that user has bought or sold through FUTURES
        /// inverse: 
        /// PERPETUAL -  The number of perpetual contracts entered = The number of coins equivalent to the USD value of the position
        /// FUTURES - The number of futures contracts entered = The number of coins equivalent to the USD value of the position
        /// Applicable to FUTURES/SWAP
        /// </summary>
        [JsonPropertyName("ctType")]
        public string ContractType { get; set; }
        /// <summary>
        /// 	Alias
        /// this_week
        /// next_week
        /// quarter
        /// next_quarter
        /// Applicable to FUTURES
        /// </summary>
        [JsonPropertyName("alias")]
        public string Alias { get; set; }
        /// <summary>
        /// Instrument status
        /// live
        /// suspend
        /// preopen
        /// test
        /// </summary>
        [JsonPropertyName("state")]
        public string InstrumentStatus { get; set; }
        /// <summary>
        /// Rule type of options, e.g. “PM”: Portfolio margin mode options，“” for else.
        /// </summary>
        [JsonPropertyName("ruleType")]
        public string RuleType { get; set; }
        /// <summary>
        /// Maximum limit order size
        /// </summary>
        [JsonPropertyName("maxLmtSz")]
        public decimal? MaxLimitOrderSize { get; set; }
        /// <summary>
        /// Maximum market order size
        /// </summary>
        [JsonPropertyName("maxMktSz")]
        public decimal? MaxMarketOrderSize { get; set; }
        /// <summary>
        /// Maximum limit order amount in USD
        /// </summary>
        [JsonPropertyName("maxLmtAmt")]
        public decimal? MaxLimitOrderAmount { get; set; }
        /// <summary>
        /// Maximum market order amount in USD
        /// </summary>
        [JsonPropertyName("maxMktAmt")]
        public decimal? MaxMarketOrderAmount { get; set; }
        /// <summary>
        /// Maximum TWAP order size
        /// In cases where the user’s TWAP order size exceeds the max TWAP order size or exceeds the max market order size the user’ TWAP order size will be divided into several orders. 
        /// In cases where the user’s TWAP order size is both less than the max TWAP order size and less than the max market order size but exceeds the max limit order size the TWAP order will place limit orders instead of market orders.
        /// </summary>
        [JsonPropertyName("maxTwapSz")]
        public decimal? MaxTwapOrderSize { get; set; }
        /// <summary>
        /// Maximum iceberg order size. If the threshold is exceeded, the order will be cancelled automatic and give you the response message.
        /// Applicable to SPOT/MARGIN
        /// </summary>
        [JsonPropertyName("maxIcebergSz")]
        public decimal? MaxIcebergOrderSize { get; set; }
        /// <summary>
        /// Maximum trigger order size, If the threshold is exceeded, the order will be cancelled automatic and give you the response message.
        /// Applicable to SPOT/MARGIN
        /// </summary>
        [JsonPropertyName("maxTriggerSz")]
        public decimal? MaxTriggerOrderSize { get; set; }
        /// <summary>
        /// Maximum stop order size，If the threshold is exceeded, the order will be cancelled automatic and give you the response message.
        /// Applicable to SPOT/MARGIN
        /// </summary>
        [JsonPropertyName("maxStopSz")]
        public decimal? MaxStopMarketOrderSize { get; set; }
        /// <summary>
        /// Whether support the futures settlement
        /// Applicable to FUTURES
        /// </summary>
        [JsonPropertyName("futureSettlement")]
        public bool? FutureSettlement { get; set; }
        /// <summary>
        /// Quote currency trade limit.
        /// If the request parameter quoteCcy contains USDC, the return value will include USDC,USD.
        /// If the request parameter quoteCcy contains USDT, the return value will include USD,USDC,USDT.
        /// If the request parameter quoteCcy includes all, the return value will include USD,USDT,USDC,BTC.
        /// Applicable to BTC/USD + BTC/USDT + BTC/USDC + ETH/USD + ETH/USDT + ETH/USDC<br></br>
        /// Default to return USD when querying BTC-USDT-SWAP.
        /// Default to return USD when querying XXX-USD BTC/ETH/SOL swaps.
        /// Default to return USD when querying XXX-USD Futures.
        /// Default to return USD when querying XXX-USD SPOT.
        /// </summary>
        [JsonPropertyName("tradeQuoteCcyList")]
        public List<string> TradeQuoteCurrencies { get; set; }
        /// <summary>
        /// Return this field for option instrument whose uly is BTC-USD/ETH-USD/EURUSD/XAUUSD
        /// </summary>
        [JsonPropertyName("instIdCode")]
        public long? InstrumentIdCode { get; set; }
        /// <summary>
        /// 	Instrument category
        /// 1.T+ 0
        /// 2.Pre-market futures
        /// 3.Pre-market swap
        /// 4.Pre-market option
        /// Applicable to SPOT/FUTURES/SWAP/OPTION
        /// </summary>
        [JsonPropertyName("instCategory")]
        public string InstrumentCategory { get; set; }
        /// <summary>
        /// Upper limit for opening price in pre-market
        /// </summary>
        [JsonPropertyName("initPxLmtPct")]
        public decimal? InitialPriceLimitBand { get; set; }
        /// <summary>
        /// The maximum proportion of price movement in a single adjustment to the price limit band for the pre-market instrument.
        /// </summary>
        [JsonPropertyName("floatPxLmtPct")]
        public decimal? FloatingPriceLimitBand { get; set; }
        /// <summary>
        /// The maximum price limit band cap for the pre-market instrument.
        /// </summary>
        [JsonPropertyName("maxPxLmtPct")]
        public decimal? MaxPriceLimitCap { get; set; }

        /// <summary>
        /// The maximum coin open interest amount for the pre-market instrument.
        /// </summary>
        [JsonPropertyName("maxPlatOICoinLmt")]
        public decimal? MaxPlatformCoinOpenInterestLimit { get; set; }

        /// <summary>
        /// 	Upcoming Changes
        /// </summary>
        [JsonPropertyName("upcChg")]
        public List<OKX_UpcomingChange> UpcomingChanges { get; set; }

    }
}
