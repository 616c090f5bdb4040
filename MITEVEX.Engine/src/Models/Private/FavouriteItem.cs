/*
 * Tracks a user's favourite instrument as a change-tracked wrapper around a FavouriteItemDTO. It
 * can be built empty, around an existing DTO, or from an SWInstrumentDTO. In the last case Update
 * copies the identifying and descriptive fields across: exchange, symbols, currencies, kind,
 * expiry and option details. Each property setter writes only when the value differs and then
 * calls MarkDirty. Update reports whether any field changed, and GetDTO returns a copy for outside
 * use. Nothing here ever clears IsDirty; resetting it is left to whoever holds the object.
 */
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Models.Private
{
    public class FavouriteItem : IFavouriteItem
    {
        /// <summary>
        /// This must be a reference type, because its fields are assigned through a readonly field.
        /// The wrapper and the DTO passed to the second constructor therefore share one object.
        /// </summary>
        private readonly FavouriteItemDTO _dto;

        /// <summary>
        /// Starts true, so every new item counts as dirty, even one wrapped around a DTO loaded
        /// unchanged.
        /// </summary>
        public bool IsDirty { get; set; } = true;

        public FavouriteItem()
        {
            _dto = new FavouriteItemDTO();
        }

        /// <summary>
        /// Keeps the caller's instance instead of a copy, so later setter calls also change the DTO
        /// the caller still holds.
        /// </summary>
        public FavouriteItem(FavouriteItemDTO dto)
        {
            _dto = dto;
        }
        /// <summary>
        /// Chaining to this() creates a fresh DTO first. Update then fills it, and IsDirty is
        /// already true from its initialiser.
        /// </summary>
        public FavouriteItem(SWInstrumentDTO instrumentDTO) : this()
        {
            Update(instrumentDTO);
        }

        #region Properties with Change Tracking
        public int UniqueId
        {
            get => _dto.UniqueId;
            set
            {
                if (_dto.UniqueId != value)
                {
                    _dto.UniqueId = value;
                    MarkDirty();
                }
            }
        }
        public string SymbolSW
        {
            get => _dto.SymbolSW;
            set
            {
                if (_dto.SymbolSW != value)
                {
                    _dto.SymbolSW = value;
                    MarkDirty();
                }
            }
        }
        public string SymbolExchange
        {
            get => _dto.SymbolExchange;
            set
            {
                if (_dto.SymbolExchange != value)
                {
                    _dto.SymbolExchange = value;
                    MarkDirty();
                }
            }
        }
        public WebService.Models.ExchangeName ExchangeName
        {
            get => _dto.ExchangeName;
            set
            {
                if (_dto.ExchangeName != value)
                {
                    _dto.ExchangeName = value;
                    MarkDirty();
                }
            }
        }
        public WebService.Models.ExchangeSite Site
        {
            get => _dto.Site;
            set
            {
                if (_dto.Site != value)
                {
                    _dto.Site = value;
                    MarkDirty();
                }
            }
        }
        public string BaseCurrency
        {
            get => _dto.BaseCurrency;
            set
            {
                if (_dto.BaseCurrency != value)
                {
                    _dto.BaseCurrency = value;
                    MarkDirty();
                }
            }
        }
        public string SWDisplayBaseCurrency
        {
            get => _dto.SWDisplayBaseCurrency;
            set
            {
                if (_dto.SWDisplayBaseCurrency != value)
                {
                    _dto.SWDisplayBaseCurrency = value;
                    MarkDirty();
                }
            }
        }
        public string QuoteCurrency
        {
            get => _dto.QuoteCurrency;
            set
            {
                if (_dto.QuoteCurrency != value)
                {
                    _dto.QuoteCurrency = value;
                    MarkDirty();
                }
            }
        }
        public InstrumentKind InstrumentKind
        {
            get => _dto.InstrumentKind;
            set
            {
                if (_dto.InstrumentKind != value)
                {
                    _dto.InstrumentKind = value;
                    MarkDirty();
                }
            }
        }
        public string SettlementCurrency
        {
            get => _dto.SettlementCurrency;
            set
            {
                if (_dto.SettlementCurrency != value)
                {
                    _dto.SettlementCurrency = value;
                    MarkDirty();
                }
            }
        }
        public DateTime? ExpiryDateTime
        {
            get => _dto.ExpiryDateTime;
            set
            {
                if (_dto.ExpiryDateTime != value)
                {
                    _dto.ExpiryDateTime = value;
                    MarkDirty();
                }
            }
        }
        public OptionKind OptionKind
        {
            get => _dto.OptionKind;
            set
            {
                if (_dto.OptionKind != value)
                {
                    _dto.OptionKind = value;
                    MarkDirty();
                }
            }
        }
        public decimal? StrikePrice
        {
            get => _dto.StrikePrice;
            set
            {
                if (_dto.StrikePrice != value)
                {
                    _dto.StrikePrice = value;
                    MarkDirty();
                }
            }
        }
        #endregion

        /// <summary>
        /// An empty with expression gives a shallow copy, so edits to the result bypass neither
        /// this object nor its dirty tracking.
        /// </summary>
        public FavouriteItemDTO GetDTO() => _dto with { };

        /// <summary>
        /// Each field is compared before assignment so the method can report a change. The setter
        /// repeats the comparison and marks the item dirty. For example, if only StrikePrice
        /// differs (stored null, incoming 100), just that branch runs and the method returns true.
        /// </summary>
        public bool Update(SWInstrumentDTO instrumentDTO)
        {
            var changed = false;

            // The favourite's UniqueId is taken from the instrument's HashCode, so two favourites
            // built from instruments with equal HashCode share an id.
            if (UniqueId != instrumentDTO.HashCode)
            {
                UniqueId = instrumentDTO.HashCode;
                changed = true;
            }
            if (SymbolSW != instrumentDTO.SymbolSW)
            {
                SymbolSW = instrumentDTO.SymbolSW;
                changed = true;
            }
            if (SymbolExchange != instrumentDTO.SymbolExchange)
            {
                SymbolExchange = instrumentDTO.SymbolExchange;
                changed = true;
            }
            if (ExchangeName != instrumentDTO.ExchangeName)
            {
                ExchangeName = instrumentDTO.ExchangeName;
                changed = true;
            }
            // The instrument's ExchangeSite maps onto the differently named Site property.
            if (Site != instrumentDTO.ExchangeSite)
            {
                Site = instrumentDTO.ExchangeSite;
                changed = true;
            }
            if (BaseCurrency != instrumentDTO.BaseCurrency)
            {
                BaseCurrency = instrumentDTO.BaseCurrency;
                changed = true;
            }
            if (SWDisplayBaseCurrency != instrumentDTO.SWDisplayBaseCurrency)
            {
                SWDisplayBaseCurrency = instrumentDTO.SWDisplayBaseCurrency;
                changed = true;
            }
            if (QuoteCurrency != instrumentDTO.QuoteCurrency)
            {
                QuoteCurrency = instrumentDTO.QuoteCurrency;
                changed = true;
            }
            if (InstrumentKind != instrumentDTO.InstrumentKind)
            {
                InstrumentKind = instrumentDTO.InstrumentKind;
                changed = true;
            }
            if (SettlementCurrency != instrumentDTO.SettlementCurrency)
            {
                SettlementCurrency = instrumentDTO.SettlementCurrency;
                changed = true;
            }
            if (ExpiryDateTime != instrumentDTO.ExpiryDateTime)
            {
                ExpiryDateTime = instrumentDTO.ExpiryDateTime;
                changed = true;
            }
            if (OptionKind != instrumentDTO.OptionKind)
            {
                OptionKind = instrumentDTO.OptionKind;
                changed = true;
            }
            if (StrikePrice != instrumentDTO.StrikePrice)
            {
                StrikePrice = instrumentDTO.StrikePrice;
                changed = true;
            }


            // True if at least one field differed. A false result leaves IsDirty as it was, which
            // is still true on a fresh instance.
            return changed;
        }

        #region Private Methods
        /// <summary>
        /// The guard avoids writing IsDirty again when it is already set, so only the first change
        /// in a series performs the assignment.
        /// </summary>
        private void MarkDirty()
        {
            if (!IsDirty) IsDirty = true;
        }
        #endregion
    }
}
