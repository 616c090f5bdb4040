using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// One open position. Which fields are filled depends on InstrumentType and MarginMode, and
    /// fields that do not apply stay null, since every number and time here is nullable.
    /// PositionQuantity carries direction by its sign, e.g. 5 is long five and -5 is short five,
    /// alongside the separate PositionSide text. AutoDecreaseLine holds a level from 1 to 5 but is
    /// read as a decimal. LastTradeId is a string here while OKX_Trade.TradeId is a long, so
    /// convert one side before comparing them. CreationTime, PushInfoTime and LastPosUpdateTime
    /// count milliseconds. For SWAP, FUTURES and OPTION outside Portfolio margin, MarginRatio
    /// follows (margin + upl) / (imr + mmr): margin 100, upl -20, imr 30 and mmr 10 give 80 / 40 =
    /// 2. In Portfolio margin the divisor is mmr alone, so the same numbers give 80 / 10 = 8.
    /// UnrealisedPnL and UnrealisedPnLRatio use the mark price rather than LastPrice. For OPTION,
    /// MarkPrice holds implied volatility, not a price.
    /// </summary>
    public class OKX_Position
    {
        /// <summary>
        /// Auto-Deleveraging (ADL) indicator
        /// Divided into 5 levels, from 1 to 5, the smaller the number, 
        /// the weaker the adl intensity.
        /// </summary>
        [JsonPropertyName("adl")]
        public decimal? AutoDecreaseLine { get; set; }
        /// <summary>
        /// Position that can be closed
        /// Applicable to MARGIN
        /// </summary>
        [JsonPropertyName("availPos")]
        public decimal? AvailablePositionThatCanBeClosed { get; set; }
        /// <summary>
        /// Average open price
        /// </summary>
        [JsonPropertyName("avgPx")]
        public decimal? AvgerageOpenPrice { get; set; }
        /// <summary>
        /// Creation time, Unix timestamp format in milliseconds, e.g. 1597026383085
        /// </summary>
        [JsonPropertyName("cTime")]
        public long? CreationTime { get; set; }
        /// <summary>
        /// Currency used for margin
        /// </summary>
        [JsonPropertyName("ccy")]
        public string CurrencyUsedForMargin { get; set; }
        /// <summary>
        /// Black-Scholes Delta in USD
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("deltaBS")]
        public decimal? DeltaBSinUSD { get; set; }
        /// <summary>
        /// Delta: Greeks in coins
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("deltaPA")]
        public decimal? DeltaPAinCoin { get; set; }
        /// <summary>
        /// Black-Scholes Gamma in USD
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("gammaBS")]
        public decimal? GammaBSinUSD { get; set; }
        /// <summary>
        /// Gamma in coins
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("gammaPA")]
        public decimal? GammaPAinCoin { get; set; }
        /// <summary>
        /// Initial margin requirement, at the instrument level
        /// Applicable to SWAP/FUTURES/OPTION
        /// </summary>
        [JsonPropertyName("imr")]
        public decimal? InitialMarginRequirement { get; set; }
        /// <summary>
        /// Instrument ID, e.g. BTC-USD-200327-4000-C
        /// </summary>
        [JsonPropertyName("instId")]
        public string InstrumentId { get; set; }
        /// <summary>
        /// Instrument type
        /// </summary>
        [JsonPropertyName("instType")]
        public string InstrumentType { get; set; }
        /// <summary>
        /// Accrued interest, only applicable to Quick Margin Mode (Manual)
        /// Not applicable to Portfolio margin
        /// </summary>
        [JsonPropertyName("interest")]
        public decimal? Interest { get; set; }
        /// <summary>
        /// Latest traded price
        /// </summary>
        [JsonPropertyName("last")]
        public decimal? LastPrice { get; set; }
        /// <summary>
        /// Leverage
        /// not applicable to OPTION
        /// In multi-currency margin mode, for SWAP/FUTURES/OPTION, the field returns ""
        /// </summary>
        [JsonPropertyName("lever")]
        public decimal? Leverage { get; set; }
        /// <summary>
        /// Liabilities, only applicable to MARGIN
        /// In multi-currency margin mode/Portfolio margin, the field returns ""
        /// </summary>
        [JsonPropertyName("liab")]
        public decimal? Liabilities { get; set; }
        /// <summary>
        /// Liabilities currency, only applicable to MARGIN
        /// </summary>
        [JsonPropertyName("liabCcy")]
        public string LiabilitiesCurrency { get; set; }
        /// <summary>
        /// Estimated liquidation price
        /// Not applicable to OPTION
        /// </summary>
        [JsonPropertyName("liqPx")]
        public decimal? LiquidationPrice { get; set; }
        /// <summary>
        /// Mark price
        /// Applicable to FUTURES/SWAP/OPTION
        /// For OPTION, it is mark implied volatility
        /// </summary>
        [JsonPropertyName("markPx")]
        public decimal? MarkPrice { get; set; }
        /// <summary>
        /// Margin, can be added or reduced
        /// Only applicable to isolated position
        /// </summary>
        [JsonPropertyName("margin")]
        public decimal? Margin { get; set; }
        /// <summary>
        /// Margin mode
        /// </summary>
        [JsonPropertyName("mgnMode")]
        public string MarginMode { get; set; }
        /// <summary>
        /// Margin ratio
        /// In isolated margin mode/single-currency margin mode/multi-currency margin mode:
        ///     For SWAP/FUTURES/OPTION, it is (margin + upl) / (imr + mmr) while it is imr + mmr when liquidation 
        ///     For squaring MARGIN position, it is margin/FIMR
        /// In Portfolio margin mode:
        ///     For SWAP/FUTURES/OPTION, it is (margin + upl) / mmr while it is mmr when liquidation 
        ///     For squaring MARGIN position, it is margin/FIMR
        /// Does not apply to MARGIN positions opened by Spot mode
        /// </summary>
        [JsonPropertyName("mgnRatio")]
        public decimal? MarginRatio { get; set; }
        /// <summary>
        /// Maintenance margin requirement, at the instrument level
        /// Applicable to SWAP/FUTURES/OPTION
        /// </summary>
        [JsonPropertyName("mmr")]
        public decimal? MaintenanceMarginRequirement { get; set; }
        /// <summary>
        /// Notional value of positions in USD
        /// </summary>
        [JsonPropertyName("notionalUsd")]
        public decimal? NotionalUSD { get; set; }
        /// <summary>
        /// Option value
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("optVal")]
        public decimal? OptionValue { get; set; }
        /// <summary>
        /// Push time of positions information，Unix timestamp format in milliseconds, e.g. 1597026383085
        /// </summary>
        [JsonPropertyName("pTime")]
        public long? PushInfoTime { get; set; }
        /// <summary>
        /// Quantity of positions. A positive number means long position, and a negative number means short position.
        /// </summary>
        [JsonPropertyName("pos")]
        public decimal? PositionQuantity { get; set; }
        /// <summary>
        /// Position currency, only applicable to MARGIN position.
        /// </summary>
        [JsonPropertyName("posCcy")]
        public string PositionCurrency { get; set; }
        /// <summary>
        /// Position ID
        /// </summary>
        [JsonPropertyName("posId")]
        public string PositionId { get; set; }
        /// <summary>
        /// Position side
        /// </summary>
        [JsonPropertyName("posSide")]
        public string PositionSide { get; set; }
        /// <summary>
        /// Black-Scholes Theta in USD
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("thetaBS")]
        public decimal? ThetaBSinUSD { get; set; }
        /// <summary>
        /// Theta: Greeks in coin
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("thetaPA")]
        public decimal? ThetaPAinCoin { get; set; }
        /// <summary>
        /// Most recent trade ID
        /// </summary>
        [JsonPropertyName("tradeId")]
        public string LastTradeId { get; set; }
        /// <summary>
        /// Latest position update time，Unix timestamp format in milliseconds, e.g. 1597026383085
        /// </summary>
        [JsonPropertyName("uTime")]
        public long? LastPosUpdateTime { get; set; }
        /// <summary>
        /// Unrealized profit and loss calculated by mark price
        /// Applicable to FUTURES/SWAP/OPTION
        /// </summary>
        [JsonPropertyName("upl")]
        public decimal? UnrealisedPnL { get; set; }
        /// <summary>
        /// Unrealized profit and loss ratio calculated by mark price
        /// Applicable to FUTURES/SWAP/OPTION
        /// </summary>
        [JsonPropertyName("uplRatio")]
        public decimal? UnrealisedPnLRatio { get; set; }
        /// <summary>
        /// Black-Scholes Vega in USD
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("vegaBS")]
        public decimal? VegaBSinUSD { get; set; }
        /// <summary>
        /// Vega: Greeks in coins
        /// Applicable to OPTION
        /// </summary>
        [JsonPropertyName("vegaPA")]
        public decimal? VegaPAinCoin { get; set; }

    }
}
