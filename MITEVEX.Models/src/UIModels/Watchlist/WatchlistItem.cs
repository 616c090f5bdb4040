using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.UIModels.Watchlist
{
    /// <summary>
    /// Watchlist row. Each public Update overload copies the fields of one source and returns true
    /// only when at least one value differed, so false means nothing changed.
    /// </summary>
    public class WatchlistItem : IHasUniqueIdentifier, IRequiredInstrumentPropertiesForSymbolDisplay
    {
        public WatchlistItem()
        {
        }

        /// <summary>
        /// Fills only the identity and display fields. Prices, daily stats and funding stay null
        /// until the other Update overloads run.
        /// </summary>
        public WatchlistItem(FavouriteItemDTO favouriteItem)
            : this()
        {
            Update(favouriteItem);
        }

        /// <summary>
        /// favouriteItem must not be null. The shared display fields are copied first, then the
        /// identity fields. The result is true if either step changed anything.
        /// </summary>
        public bool Update(FavouriteItemDTO favouriteItem)
        {
            // The cast makes the compiler pick the private interface overload. Without it this
            // call would resolve to this same method and recurse without end.
            bool changed = this.Update(favouriteItem as IRequiredInstrumentPropertiesForSymbolDisplay);

            if (UniqueId != favouriteItem.UniqueId)
            {
                UniqueId = favouriteItem.UniqueId;
                changed = true;
            }

            if (ExchangeSite != favouriteItem.Site)
            {
                ExchangeSite = favouriteItem.Site;
                changed = true;
            }

            if (SymbolSW != favouriteItem.SymbolSW)
            {
                SymbolSW = favouriteItem.SymbolSW;
                changed = true;
            }

            if (SymbolExchange != favouriteItem.SymbolExchange)
            {
                SymbolExchange = favouriteItem.SymbolExchange;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// The user currency does not come from the DTO, so the caller passes it in. String
        /// comparisons here are ordinal, so a change in letter case counts as a change.
        /// </summary>
        public bool Update(SWInstrumentDTO dto, string newUserCurrency)
        {
            bool changed = this.Update(dto as IRequiredInstrumentPropertiesForSymbolDisplay);

            if (ExchangeInstrumentKind != dto.ExchangeInstrumentKind)
            {
                ExchangeInstrumentKind = dto.ExchangeInstrumentKind;
                changed = true;
            }

            if (UserCurrency != newUserCurrency)
            {
                UserCurrency = newUserCurrency;
                changed = true;
            }

            // The default quantity currency is taken from the DTO on every call and stored only
            // when it differs.
            string newDefaultQuantity = dto.GetDefaultQuantityCurrency();
            if (DefaultQuantityCurrency != newDefaultQuantity)
            {
                DefaultQuantityCurrency = newDefaultQuantity;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// All fields are nullable. Null compared with null is equal, and a value becoming null
        /// counts as a change, so a missing figure clears the stored one.
        /// </summary>
        public bool Update(SWTradeMetadatumDTO dto)
        {
            bool changed = false;

            if (Change24Hr != dto.Change24Hr)
            {
                Change24Hr = dto.Change24Hr;
                changed = true;
            }

            if (High24Hr != dto.High24Hr)
            {
                High24Hr = dto.High24Hr;
                changed = true;
            }

            if (Low24Hr != dto.Low24Hr)
            {
                Low24Hr = dto.Low24Hr;
                changed = true;
            }

            if (Volume24HrInDefaultCurrency != dto.Volume24HrInDefaultCurrency)
            {
                Volume24HrInDefaultCurrency = dto.Volume24HrInDefaultCurrency;
                changed = true;
            }

            if (OpenInterestInDefaultCurrency != dto.OpenInterestInDefaultCurrency)
            {
                OpenInterestInDefaultCurrency = dto.OpenInterestInDefaultCurrency;
                changed = true;
            }

            if (Volume24HrInUserCurrency != dto.Volume24HrInUserCurrency)
            {
                Volume24HrInUserCurrency = dto.Volume24HrInUserCurrency;
                changed = true;
            }

            if (OpenInterestInUserCurrency != dto.OpenInterestInUserCurrency)
            {
                OpenInterestInUserCurrency = dto.OpenInterestInUserCurrency;
                changed = true;
            }

            // The three funding fields store the predicted figures from the DTO, not settled ones.
            if (FundingRate != dto.PredictedFundingRate)
            {
                FundingRate = dto.PredictedFundingRate;
                changed = true;
            }

            if (FundingAPR != dto.PredictedFundingAPR)
            {
                FundingAPR = dto.PredictedFundingAPR;
                changed = true;
            }

            if (FundingTime != dto.PredictedFundingTimeUTC)
            {
                FundingTime = dto.PredictedFundingTimeUTC;
                changed = true;
            }

            if (ContinuouslyCompoundedImpliedFundingCostPerYear != dto.ContinuouslyCompoundedImpliedFundingCostPerYear)
            {
                ContinuouslyCompoundedImpliedFundingCostPerYear = dto.ContinuouslyCompoundedImpliedFundingCostPerYear;
                changed = true;
            }

            if (ImpliedFundingCostEIR != dto.ImpliedFundingCostEIR)
            {
                ImpliedFundingCostEIR = dto.ImpliedFundingCostEIR;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Updates prices. PreviousLastPrice is never reported as a change by itself; it only moves
        /// together with LastPrice.
        /// </summary>
        public bool Update(SWPriceDTO dto)
        {
            bool changed = false;

            // PreviousLastPrice keeps the price from before the latest change. For example, 100
            // then 101 gives Previous 100 and Last 101, and another 101 leaves both alone. After
            // the first price arrives, Previous is still null.
            if (LastPrice != dto.LastPrice)
            {
                if (PreviousLastPrice != LastPrice)
                {
                    PreviousLastPrice = LastPrice;
                }

                LastPrice = dto.LastPrice;
                changed = true;
            }

            if (MarkPrice != dto.MarkPrice)
            {
                MarkPrice = dto.MarkPrice;
                changed = true;
            }

            if (IndexPrice != dto.IndexPrice)
            {
                IndexPrice = dto.IndexPrice;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Shared copy of the display fields used by favourites and instruments. It overwrites
        /// InstrumentKind even though that property also has a public setter.
        /// </summary>
        private bool Update(IRequiredInstrumentPropertiesForSymbolDisplay symbolDisplay)
        {
            bool changed = false;

            if (ExchangeName != symbolDisplay.ExchangeName)
            {
                ExchangeName = symbolDisplay.ExchangeName;
                changed = true;
            }

            if (InstrumentKind != symbolDisplay.InstrumentKind)
            {
                InstrumentKind = symbolDisplay.InstrumentKind;
                changed = true;
            }

            if (BaseCurrency != symbolDisplay.BaseCurrency)
            {
                BaseCurrency = symbolDisplay.BaseCurrency;
                changed = true;
            }

            if (SWDisplayBaseCurrency != symbolDisplay.SWDisplayBaseCurrency)
            {
                SWDisplayBaseCurrency = symbolDisplay.SWDisplayBaseCurrency;
                changed = true;
            }

            if (QuoteCurrency != symbolDisplay.QuoteCurrency)
            {
                QuoteCurrency = symbolDisplay.QuoteCurrency;
                changed = true;
            }

            if (SettlementCurrency != symbolDisplay.SettlementCurrency)
            {
                SettlementCurrency = symbolDisplay.SettlementCurrency;
                changed = true;
            }

            // DateTime equality compares ticks only, so a change in DateTime.Kind alone is not
            // seen as a change.
            if (ExpiryDateTime != symbolDisplay.ExpiryDateTime)
            {
                ExpiryDateTime = symbolDisplay.ExpiryDateTime;
                changed = true;
            }

            if (OptionKind != symbolDisplay.OptionKind)
            {
                OptionKind = symbolDisplay.OptionKind;
                changed = true;
            }

            if (StrikePrice != symbolDisplay.StrikePrice)
            {
                StrikePrice = symbolDisplay.StrikePrice;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Stays 0 until a favourite item has been applied.
        /// </summary>
        public int UniqueId { get; private set; }

        /// <summary>
        /// Needed to communicate with the instance Websocket and REST Apis.
        /// </summary>
        public ExchangeName ExchangeName { get; private set; }

        /// <summary>
        /// Needed to communicate with the REST Apis.
        /// </summary>
        public ExchangeSite ExchangeSite { get; private set; }

        /// <summary>
        /// Needed to communicate with the websocket.
        /// Needed In the UI->Engine, to determine the storage key (along with ExchangeName, SymbolKind, & Currency) to fetch the appropriate SymbolMetadata.
        /// </summary>
        public string SymbolSW { get; private set; }

        /// <summary>
        /// Exchanges may have trouble with the SymbolSW because it may have specific/private characters. 
        /// So, the exchange symbol name maybe used instead.
        /// It is very similar to SymbolSW. If SymbolExchange is null or empty, then the caller must use the SymbolSW as a fallback.
        /// In a lot of cases, the SymbolExchange is the same as SymbolSW.
        /// Needed in UI->Engine.
        /// Not needed for UI display.
        /// </summary>
        public string SymbolExchange { get; private set; }

        #region UI FIELDS

        /// <summary>
        /// All SW Instruments are associated with a specific ExchangeInstrumentKind value on the Exchange.
        /// </summary>
        public ExchangeInstrumentKind ExchangeInstrumentKind { get; private set; } = ExchangeInstrumentKind.None;

        /// <summary>
        /// The SW UI designed general indicator for the type of instrument.
        /// This only exists for user usage. 
        /// Not needed for any functionality/communication.
        /// Note that this is not the same as SW.WebService.Models.ExchangeInstrumentKind enum.
        /// </summary>
        public InstrumentKind InstrumentKind { get; set; }

        /// <summary>
        /// Set only by the instrument update. The UserCurrency figures in the metadata update
        /// arrive already computed and are not converted here.
        /// </summary>
        public string UserCurrency { get; private set; }

        /// <summary>
        /// This is the real square-able asset associated with the symbol on the exchange.
        /// This must not be confused with the SW display methods that may shape it differently.
        /// </summary>
        public string BaseCurrency { get; private set; }

        /// <summary>
        /// These get set after the InstrumentKind gets set.
        /// </summary>
        public string SWDisplayBaseCurrency { get; private set; }

        /// <summary>
        /// If the intrument is crypto, then the default quantity currency will be expected to be in the base currency.
        /// Otherwise it is expected to be in the quote currency.
        /// This must not be confused with the SW display methods that may shape it differently.
        /// </summary>
        public string DefaultQuantityCurrency { get; private set; }

        public string QuoteCurrency { get; private set; }
        public string SettlementCurrency { get; private set; }
        public DateTime? ExpiryDateTime { get; private set; }
        public OptionKind OptionKind { get; private set; }
        public decimal? StrikePrice { get; private set; }

        public decimal? LastPrice { get; private set; }
        public decimal? PreviousLastPrice { get; private set; }
        public decimal? MarkPrice { get; private set; }
        public decimal? IndexPrice { get; private set; }

        public decimal? Change24Hr { get; private set; }
        public decimal? High24Hr { get; private set; }
        public decimal? Low24Hr { get; private set; }

        public decimal? Volume24HrInDefaultCurrency { get; private set; }
        public decimal? OpenInterestInDefaultCurrency { get; private set; }

        public decimal? Volume24HrInUserCurrency { get; private set; }
        public decimal? OpenInterestInUserCurrency { get; private set; }

        public decimal? FundingRate { get; private set; }
        public decimal? FundingAPR { get; private set; }
        public DateTime? FundingTime { get; private set; }
        public decimal? ContinuouslyCompoundedImpliedFundingCostPerYear { get; private set; }
        public decimal? ImpliedFundingCostEIR { get; private set; }
        #endregion // UI FIELDS

    }
}
