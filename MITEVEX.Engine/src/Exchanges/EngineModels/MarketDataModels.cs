/*
 * Keeps a bob's market data as classes that each wrap one DTO record: prices, public trades, trade
 * statistics and funding, candles, converter prices and the bob's own stability state. Every
 * DTO-backed setter writes only when the default comparer finds a different value, and then raises
 * IsDirty; none of these classes clears that flag. Constructors taking a DTO, and every GetDTO,
 * make shallow record copies, so the held state and the snapshots handed out are separate objects.
 * SWTradeMetadatum also derives yearly funding figures from a per-period rate and the instrument's
 * funding interval. BobInfo derives an overall stability flag from its REST and socket parts.
 */
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Public;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// The last, mark and index price of one instrument as a bob keeps it.
    /// </summary>
    public class SWPrice : IGetDTO<SWPriceDTO>
    {
        /// <summary>
        /// The one store behind the DTO-backed properties. Only the copying constructor replaces
        /// it, and GetDTO reads it.
        /// </summary>
        private SWPriceDTO _dto = new();

        public SWPrice() { }

        /// <summary>
        /// Starts from a copy of dto.
        /// </summary>
        public SWPrice(SWPriceDTO dto)
        {
            // A shallow record copy: later changes to the caller's record do not reach this price.
            _dto = dto with { };
        }

        /// <summary>
        /// Writes the DTO directly, so the three identifying fields are set while IsDirty stays
        /// false.
        /// </summary>
        public SWPrice(ExchangeName exchangeName, ExchangeSite exchangeSite, int bobId)
        {
            _dto.ExchangeName = exchangeName;
            _dto.BobId = bobId;
            _dto.ExchangeSite = exchangeSite;
        }

        /// <summary>
        /// Raised by any setter that stores a different value. No member of this class sets it back
        /// to false.
        /// </summary>
        public bool IsDirty { get; set; }

        public int BobId
        {
            get => _dto.BobId;
            set
            {
                // Assigning the value already held, such as 3 over 3, does not raise IsDirty.
                if (!EqualityComparer<int>.Default.Equals(_dto.BobId, value))
                {
                    _dto.BobId = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeName ExchangeName
        {
            get => _dto.ExchangeName;
            set
            {
                if (!EqualityComparer<ExchangeName>.Default.Equals(_dto.ExchangeName, value))
                {
                    _dto.ExchangeName = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeSite ExchangeSite
        {
            get => _dto.ExchangeSite;
            set
            {
                // Unlike on BBO, ExchangeSite is stored in the DTO here, so changing it raises
                // IsDirty and shows up in GetDTO.
                if (!EqualityComparer<ExchangeSite>.Default.Equals(_dto.ExchangeSite, value))
                {
                    _dto.ExchangeSite = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolSW
        {
            get => _dto.SymbolSW;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolSW, value))
                {
                    _dto.SymbolSW = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? LastPrice
        {
            get => _dto.LastPrice;
            set
            {
                // Null and 0 are different values here, while 100.0m and 100m are equal. So
                // clearing a price to null raises IsDirty, but rewriting it with another scale
                // does not.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.LastPrice, value))
                {
                    _dto.LastPrice = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarkPrice
        {
            get => _dto.MarkPrice;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarkPrice, value))
                {
                    _dto.MarkPrice = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? IndexPrice
        {
            get => _dto.IndexPrice;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.IndexPrice, value))
                {
                    _dto.IndexPrice = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Returns a shallow copy, so callers cannot reach the held DTO through it.
        /// </summary>
        public SWPriceDTO GetDTO() => _dto with { };
    }

    /// <summary>
    /// One public trade of one instrument as a bob keeps it.
    /// </summary>
    public class SWTrade : IGetDTO<SWTradeDTO>
    {
        /// <summary>
        /// Holds every tracked trade field. OrderType sits outside it.
        /// </summary>
        private SWTradeDTO _dto = new();

        /// <summary>
        /// There is no constructor taking an exchange and a bob id. A trade built here gets its
        /// fields from setters, and each one that differs from the DTO default raises IsDirty.
        /// </summary>
        public SWTrade() { }

        /// <summary>
        /// Starts from a copy of dto.
        /// </summary>
        public SWTrade(SWTradeDTO dto)
        {
            // A shallow record copy; IsDirty starts false even though the fields are filled.
            _dto = dto with { };
        }

        /// <summary>
        /// Set to true on any real change through a DTO-backed setter. It is left to the caller to
        /// reset.
        /// </summary>
        public bool IsDirty { get; set; }

        public int BobId
        {
            get => _dto.BobId;
            set
            {
                if (!EqualityComparer<int>.Default.Equals(_dto.BobId, value))
                {
                    _dto.BobId = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeName ExchangeName
        {
            get => _dto.ExchangeName;
            set
            {
                if (!EqualityComparer<ExchangeName>.Default.Equals(_dto.ExchangeName, value))
                {
                    _dto.ExchangeName = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolExchange
        {
            get => _dto.SymbolExchange;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolExchange, value))
                {
                    _dto.SymbolExchange = value;
                    IsDirty = true;
                }
            }
        }
        public BuySell BuySell
        {
            get => _dto.BuySell;
            set
            {
                if (!EqualityComparer<BuySell>.Default.Equals(_dto.BuySell, value))
                {
                    _dto.BuySell = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolSW
        {
            get => _dto.SymbolSW;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolSW, value))
                {
                    _dto.SymbolSW = value;
                    IsDirty = true;
                }
            }
        }
        public string TradeID
        {
            get => _dto.TradeID;
            set
            {
                // The comparison is ordinal, so two trade ids that differ only in letter case
                // count as different.
                if (!EqualityComparer<string>.Default.Equals(_dto.TradeID, value))
                {
                    _dto.TradeID = value;
                    IsDirty = true;
                }
            }
        }
        public DateTime DateTimeUTC
        {
            get => _dto.DateTimeUTC;
            set
            {
                // Compares ticks only, so the same instant given with a different Kind is not a
                // change.
                if (!EqualityComparer<DateTime>.Default.Equals(_dto.DateTimeUTC, value))
                {
                    _dto.DateTimeUTC = value;
                    IsDirty = true;
                }
            }
        }
        public decimal Price
        {
            get => _dto.Price;
            set
            {
                // Price is a plain decimal with a default of 0m, so setting 0 on a fresh trade
                // leaves IsDirty false.
                if (!EqualityComparer<decimal>.Default.Equals(_dto.Price, value))
                {
                    _dto.Price = value;
                    IsDirty = true;
                }
            }
        }
        public decimal Volume
        {
            get => _dto.Volume;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.Volume, value))
                {
                    _dto.Volume = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>The taker's order type, where the exchange reports it.</summary>
        public OrderType OrderType { get; set; }

        /// <summary>
        /// A shallow copy of the DTO. OrderType lives on this object only, so the copy does not
        /// take it from here.
        /// </summary>
        public SWTradeDTO GetDTO() => _dto with { };
    }

    /// <summary>
    /// 24-hour statistics, open interest and funding of one instrument as a bob keeps them.
    /// </summary>
    public class SWTradeMetadatum : IGetDTO<SWTradeMetadatumDTO>
    {
        /// <summary>
        /// Holds the tracked statistics and predicted-funding fields. SymbolExchange and the Last*
        /// funding values sit outside it.
        /// </summary>
        private SWTradeMetadatumDTO _dto = new();

        public SWTradeMetadatum() { }

        /// <summary>
        /// Starts from a copy of dto.
        /// </summary>
        public SWTradeMetadatum(SWTradeMetadatumDTO dto)
        {
            // A shallow record copy. The untracked Last* values start unset and are not read from
            // the DTO.
            _dto = dto with { };
        }

        /// <summary>
        /// Writes the DTO directly, so the identifying fields are set with IsDirty still false.
        /// </summary>
        public SWTradeMetadatum(ExchangeName exchangeName, ExchangeSite exchangeSite, int bobId)
        {
            _dto.ExchangeName = exchangeName;
            _dto.BobId = bobId;
            _dto.ExchangeSite = exchangeSite;
        }

        /// <summary>
        /// Raised by the DTO-backed setters, including those called from the Populate methods,
        /// whenever a stored value actually changes.
        /// </summary>
        public bool IsDirty { get; set; }

        public int BobId
        {
            get => _dto.BobId;
            set
            {
                if (!EqualityComparer<int>.Default.Equals(_dto.BobId, value))
                {
                    _dto.BobId = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeName ExchangeName
        {
            get => _dto.ExchangeName;
            set
            {
                if (!EqualityComparer<ExchangeName>.Default.Equals(_dto.ExchangeName, value))
                {
                    _dto.ExchangeName = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeSite ExchangeSite
        {
            get => _dto.ExchangeSite;
            set
            {
                if (!EqualityComparer<ExchangeSite>.Default.Equals(_dto.ExchangeSite, value))
                {
                    _dto.ExchangeSite = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolSW
        {
            get => _dto.SymbolSW;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolSW, value))
                {
                    _dto.SymbolSW = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? Change24Hr
        {
            get => _dto.Change24Hr;
            set
            {
                // Null and 0 are distinct, so a missing change and a zero change are told apart
                // and switching between them raises IsDirty.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.Change24Hr, value))
                {
                    _dto.Change24Hr = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? High24Hr
        {
            get => _dto.High24Hr;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.High24Hr, value))
                {
                    _dto.High24Hr = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? Low24Hr
        {
            get => _dto.Low24Hr;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.Low24Hr, value))
                {
                    _dto.Low24Hr = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? Volume24HrInDefaultCurrency
        {
            get => _dto.Volume24HrInDefaultCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.Volume24HrInDefaultCurrency, value))
                {
                    _dto.Volume24HrInDefaultCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? Volume24HrInUserCurrency
        {
            get => _dto.Volume24HrInUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.Volume24HrInUserCurrency, value))
                {
                    _dto.Volume24HrInUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? OpenInterestInDefaultCurrency
        {
            get => _dto.OpenInterestInDefaultCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.OpenInterestInDefaultCurrency, value))
                {
                    _dto.OpenInterestInDefaultCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? OpenInterestInUserCurrency
        {
            get => _dto.OpenInterestInUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.OpenInterestInUserCurrency, value))
                {
                    _dto.OpenInterestInUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? PredictedFundingRate
        {
            get => _dto.PredictedFundingRate;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.PredictedFundingRate, value))
                {
                    _dto.PredictedFundingRate = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? PredictedFundingAPR
        {
            get => _dto.PredictedFundingAPR;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.PredictedFundingAPR, value))
                {
                    _dto.PredictedFundingAPR = value;
                    IsDirty = true;
                }
            }
        }
        public DateTime? PredictedFundingTimeUTC
        {
            get => _dto.PredictedFundingTimeUTC;
            set
            {
                // Null and a set time are distinct. Two times equal in ticks but with different
                // Kind count as equal.
                if (!EqualityComparer<DateTime?>.Default.Equals(_dto.PredictedFundingTimeUTC, value))
                {
                    _dto.PredictedFundingTimeUTC = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? ContinuouslyCompoundedImpliedFundingCostPerYear
        {
            get => _dto.ContinuouslyCompoundedImpliedFundingCostPerYear;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.ContinuouslyCompoundedImpliedFundingCostPerYear, value))
                {
                    _dto.ContinuouslyCompoundedImpliedFundingCostPerYear = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? ImpliedFundingCostEIR
        {
            get => _dto.ImpliedFundingCostEIR;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.ImpliedFundingCostEIR, value))
                {
                    _dto.ImpliedFundingCostEIR = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// An auto-property outside the DTO: a change leaves IsDirty alone, and GetDTO does not
        /// take it from here.
        /// </summary>
        public string SymbolExchange { get; set; } = string.Empty;
        /// <summary>The rate of the last funding period.</summary>
        public decimal? LastFundingRate { get; set; }
        /// <summary>
        /// Written by PopulateLastAPR as the last rate times the periods per year. It is kept
        /// outside the DTO and not tracked by IsDirty.
        /// </summary>
        public decimal? LastFundingAPR { get; set; }
        /// <summary>
        /// Written by PopulateLastEIR. It is outside the DTO, so writing it raises nothing.
        /// </summary>
        public decimal? LastFundingEIR { get; set; }

        /// <summary>
        /// The predicted rate as a simple yearly rate, an effective (compounded) yearly rate and a
        /// continuously compounded yearly cost, from the instrument's funding interval.
        /// </summary>
        public void PopulatePredictedEIR(ISWInstrument swInstrument)
        {
            var periods = FundingPeriodsPerYear(swInstrument);
            // Returns without writing anything when the rate is null or the instrument has no
            // usable interval. The patterns also unwrap both nullables into rate and n.
            if (PredictedFundingRate is not decimal rate || periods is not decimal n)
            {
                return;
            }
            // Goes through the change-checking setters, so IsDirty rises only if a derived value
            // differs from the stored one. For example, a rate of 0.0001 on an 8-hour interval
            // gives 0.0001 × 1095 = 0.1095.
            PredictedFundingAPR = rate * n;
            // Compounds the same example to about 0.1157, above the simple 0.1095.
            ImpliedFundingCostEIR = EffectiveYearlyRate(rate, n);
            // ln(1 + rate) × periods; for 0.0001 over 1095 periods this is about 0.1095, a hair
            // under the APR. A rate of −1 or below makes Math.Log return negative infinity or NaN,
            // and the cast then throws OverflowException after APR and EIR have already been
            // written.
            ContinuouslyCompoundedImpliedFundingCostPerYear = (decimal)Math.Log(1 + (double)rate) * n;
        }

        /// <summary>
        /// Writes only PredictedFundingAPR and leaves the EIR and continuous figures as they were,
        /// with the same null guards as PopulatePredictedEIR.
        /// </summary>
        public void PopulatePredictedAPR(ISWInstrument swInstrument)
        {
            if (PredictedFundingRate is decimal rate && FundingPeriodsPerYear(swInstrument) is decimal n)
            {
                PredictedFundingAPR = rate * n;
            }
        }

        /// <summary>
        /// Reads LastFundingRate and writes LastFundingAPR, both outside the DTO, so the result is
        /// neither flagged by IsDirty nor part of GetDTO's copy.
        /// </summary>
        public void PopulateLastAPR(ISWInstrument swInstrument)
        {
            if (LastFundingRate is decimal rate && FundingPeriodsPerYear(swInstrument) is decimal n)
            {
                LastFundingAPR = rate * n;
            }
        }

        /// <summary>
        /// The same compounding as the predicted EIR; a last rate of 0.0001 on a 60-minute interval
        /// gives 1.0001^8760 − 1, about 1.40. Nothing is written if either input is missing.
        /// </summary>
        public void PopulateLastEIR(ISWInstrument swInstrument)
        {
            if (LastFundingRate is decimal rate && FundingPeriodsPerYear(swInstrument) is decimal n)
            {
                LastFundingEIR = EffectiveYearlyRate(rate, n);
            }
        }

        /// <summary>
        /// Shared by all four Populate methods, so they agree on what counts as a usable interval.
        /// </summary>
        private static decimal? FundingPeriodsPerYear(ISWInstrument swInstrument)
        {
            // 365 × 24 × 60 = 525600 minutes in a 365-day year, divided by the interval: 480 gives
            // 1095 and 60 gives 8760. A null, zero or negative interval gives null, and the
            // callers then write nothing.
            return swInstrument.FundingIntervalInMinutes is decimal minutes && minutes > 0 ? 365m * 24m * 60m / minutes : null;
        }

        private static decimal EffectiveYearlyRate(decimal rate, decimal periods)
        {
            // (1 + rate)^periods − 1, computed in double. A rate below −1 with a fractional period
            // count makes Math.Pow return NaN. A result too large for decimal, such as a high rate
            // over 525600 one-minute periods, makes the cast throw OverflowException.
            return (decimal)(Math.Pow(1 + (double)rate, (double)periods) - 1);
        }

        /// <summary>
        /// A shallow copy. The Last* values and SymbolExchange are not part of it from this object.
        /// </summary>
        public SWTradeMetadatumDTO GetDTO() => _dto with { };
    }

    /// <summary>
    /// One candle of one instrument as a bob keeps it.
    /// </summary>
    public class MarketCandle : IGetDTO<MarketCandleDTO>, IMarketCandle
    {
        /// <summary>
        /// Holds all candle fields, each tracked through its setter.
        /// </summary>
        private MarketCandleDTO _dto = new();

        public MarketCandle() { }

        /// <summary>
        /// Starts from a copy of dto.
        /// </summary>
        public MarketCandle(MarketCandleDTO dto)
        {
            // A shallow record copy; IsDirty starts false.
            _dto = dto with { };
        }

        /// <summary>
        /// Raised by any setter that stores a different value and left for the caller to clear.
        /// </summary>
        public bool IsDirty { get; set; }

        public int BobId
        {
            get => _dto.BobId;
            set
            {
                if (!EqualityComparer<int>.Default.Equals(_dto.BobId, value))
                {
                    _dto.BobId = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeName ExchangeName
        {
            get => _dto.ExchangeName;
            set
            {
                if (!EqualityComparer<ExchangeName>.Default.Equals(_dto.ExchangeName, value))
                {
                    _dto.ExchangeName = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeSite ExchangeSite
        {
            get => _dto.ExchangeSite;
            set
            {
                if (!EqualityComparer<ExchangeSite>.Default.Equals(_dto.ExchangeSite, value))
                {
                    _dto.ExchangeSite = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolExchange
        {
            get => _dto.SymbolExchange;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolExchange, value))
                {
                    _dto.SymbolExchange = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolSW
        {
            get => _dto.SymbolSW;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolSW, value))
                {
                    _dto.SymbolSW = value;
                    IsDirty = true;
                }
            }
        }
        public Interval Interval
        {
            get => _dto.Interval;
            set
            {
                if (!EqualityComparer<Interval>.Default.Equals(_dto.Interval, value))
                {
                    _dto.Interval = value;
                    IsDirty = true;
                }
            }
        }
        public DateTime StartDateTimeUTC
        {
            get => _dto.StartDateTimeUTC;
            set
            {
                // DateTime equality compares ticks only, so restating the start time with another
                // Kind is not a change.
                if (!EqualityComparer<DateTime>.Default.Equals(_dto.StartDateTimeUTC, value))
                {
                    _dto.StartDateTimeUTC = value;
                    IsDirty = true;
                }
            }
        }
        public decimal Open
        {
            get => _dto.Open;
            set
            {
                // A fresh candle's prices start at 0m, so writing 0 leaves IsDirty false while any
                // other value raises it. The same holds for High, Low, Close and Volume.
                if (!EqualityComparer<decimal>.Default.Equals(_dto.Open, value))
                {
                    _dto.Open = value;
                    IsDirty = true;
                }
            }
        }
        public decimal High
        {
            get => _dto.High;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.High, value))
                {
                    _dto.High = value;
                    IsDirty = true;
                }
            }
        }
        public decimal Low
        {
            get => _dto.Low;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.Low, value))
                {
                    _dto.Low = value;
                    IsDirty = true;
                }
            }
        }
        public decimal Close
        {
            get => _dto.Close;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.Close, value))
                {
                    _dto.Close = value;
                    IsDirty = true;
                }
            }
        }
        public decimal Volume
        {
            get => _dto.Volume;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.Volume, value))
                {
                    _dto.Volume = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Three states: null, false and true are all different to the comparer, so moving from
        /// null to false raises IsDirty.
        /// </summary>
        public bool? Final
        {
            get => _dto.Final;
            set
            {
                if (!EqualityComparer<bool?>.Default.Equals(_dto.Final, value))
                {
                    _dto.Final = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// A shallow copy, so a snapshot taken before later updates keeps its values.
        /// </summary>
        public MarketCandleDTO GetDTO() => _dto with { };
    }

    /// <summary>
    /// The price and 24-hour base volume of one pair, as the currency converters read it.
    /// </summary>
    public class CurrencyConverterPrice : IGetDTO<CurrencyConverterPriceDTO>
    {
        /// <summary>
        /// Holds the pair's symbols, price and volume.
        /// </summary>
        private CurrencyConverterPriceDTO _dto = new();

        /// <summary>
        /// There is no constructor taking exchange fields; this class exposes only the bob id, the
        /// symbols and the two numbers.
        /// </summary>
        public CurrencyConverterPrice() { }

        /// <summary>
        /// Starts from a copy of dto.
        /// </summary>
        public CurrencyConverterPrice(CurrencyConverterPriceDTO dto)
        {
            _dto = dto with { };
        }

        public bool IsDirty { get; set; }

        public int BobId
        {
            get => _dto.BobId;
            set
            {
                if (!EqualityComparer<int>.Default.Equals(_dto.BobId, value))
                {
                    _dto.BobId = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolSW
        {
            get => _dto.SymbolSW;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolSW, value))
                {
                    _dto.SymbolSW = value;
                    IsDirty = true;
                }
            }
        }
        public string BaseCurrency
        {
            get => _dto.BaseCurrency;
            set
            {
                // Ordinal, case-sensitive comparison: "usd" over "USD" counts as a change.
                if (!EqualityComparer<string>.Default.Equals(_dto.BaseCurrency, value))
                {
                    _dto.BaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public string QuoteCurrency
        {
            get => _dto.QuoteCurrency;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.QuoteCurrency, value))
                {
                    _dto.QuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? LastPrice
        {
            get => _dto.LastPrice;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.LastPrice, value))
                {
                    _dto.LastPrice = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Null and 0 are different here, so clearing the volume to null after 0 raises IsDirty.
        /// </summary>
        public decimal? BaseCurrency24HrVolume
        {
            get => _dto.BaseCurrency24HrVolume;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.BaseCurrency24HrVolume, value))
                {
                    _dto.BaseCurrency24HrVolume = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// A shallow copy, so the returned values stay fixed as this price is updated.
        /// </summary>
        public CurrencyConverterPriceDTO GetDTO() => _dto with { };
    }

    /// <summary>
    /// The state of one bob: whether its public REST and socket data are stable.
    /// </summary>
    public class BobInfo : IGetDTO<BobInfoDTO>
    {
        /// <summary>
        /// Holds the bob's identity, the three stability flags, their change times and the node
        /// ids.
        /// </summary>
        private BobInfoDTO _dto = new();

        /// <summary>
        /// Writes straight into the DTO, so a new BobInfo reports all three flags stable, with
        /// IsDirty false and no change times stamped.
        /// </summary>
        public BobInfo(int id, ExchangeName exchangeName, ExchangeSite exchangeSite)
        {
            _dto.Id = id;
            _dto.ExchangeName = exchangeName;
            _dto.ExchangeSite = exchangeSite;
            _dto.PublicRestDataIsStable = true;
            _dto.PublicSocketDataIsStable = true;
            _dto.PublicDataIsStable = true;
            // Stamped with this node's id, so the info routes as local to its subscribers.
            _dto.NodeIds = NodeIdHelper.Append(string.Empty, MITEVEX.Engine.Settings.EngineStatics.NodeId);
        }

        /// <summary>
        /// Raised by any setter below on a real change; no member here clears it.
        /// </summary>
        public bool IsDirty { get; set; }

        public int Id
        {
            get => _dto.Id;
            set
            {
                if (!EqualityComparer<int>.Default.Equals(_dto.Id, value))
                {
                    _dto.Id = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeName ExchangeName
        {
            get => _dto.ExchangeName;
            set
            {
                if (!EqualityComparer<ExchangeName>.Default.Equals(_dto.ExchangeName, value))
                {
                    _dto.ExchangeName = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeSite ExchangeSite
        {
            get => _dto.ExchangeSite;
            set
            {
                if (!EqualityComparer<ExchangeSite>.Default.Equals(_dto.ExchangeSite, value))
                {
                    _dto.ExchangeSite = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Can be set directly, but the REST or socket setter overwrites it with REST AND socket
        /// the next time either one flips.
        /// </summary>
        public bool PublicDataIsStable
        {
            get => _dto.PublicDataIsStable;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.PublicDataIsStable, value))
                {
                    _dto.PublicDataIsStable = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// A change also stamps its time and recomputes PublicDataIsStable.
        /// </summary>
        public bool PublicRestDataIsStable
        {
            get => _dto.PublicRestDataIsStable;
            set
            {
                // A plain inequality check: setting the current value again stamps no time and
                // leaves the combined flag alone.
                if (_dto.PublicRestDataIsStable != value)
                {
                    _dto.PublicRestDataIsStable = value;
                    // Taken at the moment of the flip, so the stamp records when the flag last
                    // changed, not when it was last assigned.
                    _dto.PublicRestDataStabilityChangedUTC = DateTime.UtcNow;
                    // With socket false, REST turning true still gives false; with socket true it
                    // gives true. This goes through the PublicDataIsStable setter, which raises
                    // IsDirty only if the combined value changes.
                    PublicDataIsStable = value && PublicSocketDataIsStable;
                    // Raised even when the combined flag stayed the same, because the REST flag
                    // and its stamp did change.
                    IsDirty = true;
                }
            }
        }
        public bool PublicSocketDataIsStable
        {
            get => _dto.PublicSocketDataIsStable;
            set
            {
                // The same no-op on an equal value as the REST setter: no stamp and no recompute.
                if (_dto.PublicSocketDataIsStable != value)
                {
                    _dto.PublicSocketDataIsStable = value;
                    _dto.PublicSocketDataStabilityChangedUTC = DateTime.UtcNow;
                    // Mirrors the REST case: socket turning true while REST is false still leaves
                    // the combined flag false.
                    PublicDataIsStable = value && PublicRestDataIsStable;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Normally written by the REST setter on each flip. Assigning it directly is also
        /// change-checked and raises IsDirty.
        /// </summary>
        public DateTime? PublicRestDataStabilityChangedUTC
        {
            get => _dto.PublicRestDataStabilityChangedUTC;
            set
            {
                if (!EqualityComparer<DateTime?>.Default.Equals(_dto.PublicRestDataStabilityChangedUTC, value))
                {
                    _dto.PublicRestDataStabilityChangedUTC = value;
                    IsDirty = true;
                }
            }
        }
        public DateTime? PublicSocketDataStabilityChangedUTC
        {
            get => _dto.PublicSocketDataStabilityChangedUTC;
            set
            {
                if (!EqualityComparer<DateTime?>.Default.Equals(_dto.PublicSocketDataStabilityChangedUTC, value))
                {
                    _dto.PublicSocketDataStabilityChangedUTC = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Holds the string the constructor builds. Replacing it is compared ordinally and raises
        /// IsDirty on any difference.
        /// </summary>
        public string NodeIds
        {
            get => _dto.NodeIds;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.NodeIds, value))
                {
                    _dto.NodeIds = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// A shallow copy, carrying the flags and change times as they stand at the call.
        /// </summary>
        public BobInfoDTO GetDTO() => _dto with { };
    }
}
