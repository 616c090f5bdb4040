/*
 * Wraps a best-bid-and-offer DTO for one instrument so that changes can be tracked. Each setter
 * that writes through to the DTO compares the new value with the stored one and raises IsDirty
 * only when they differ. The DTO constructor and GetDTO both work on shallow record copies, so the
 * caller's record, the held one and the returned snapshot are separate objects. ExchangeSite and
 * ExchangeInstrumentKind sit on the wrapper itself rather than in the DTO.
 */
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Models.Public
{
    /// <summary>
    /// The best bid and offer of one instrument as a bob keeps it.
    /// </summary>
    public class BBO : IGetDTO<BBODTO>
    {
        /// <summary>
        /// The one store behind every DTO-backed property. Only the copying constructor replaces
        /// it, and GetDTO reads it.
        /// </summary>
        private BBODTO _dto = new();

        public BBO() { }

        /// <summary>
        /// Starts from a copy of dto.
        /// </summary>
        public BBO(BBODTO dto)
        {
            // The empty with-expression makes a shallow copy, so later assignments to the caller's
            // record do not reach this object. Objects referenced by its properties are still
            // shared.
            _dto = dto with { };
        }

        /// <summary>
        /// Writes the DTO fields directly, so a new BBO starts with IsDirty false. ExchangeSite
        /// goes through the auto-property instead and is not stored in the DTO.
        /// </summary>
        public BBO(ExchangeName exchangeName, ExchangeSite exchangeSite, int bobId)
        {
            _dto.ExchangeName = exchangeName;
            _dto.BobId = bobId;
            ExchangeSite = exchangeSite;
        }

        /// <summary>
        /// Each setter raises this only on a real change, and nothing in this class sets it back to
        /// false, so whoever consumes the changes has to clear it.
        /// </summary>
        public bool IsDirty { get; set; }

        public int BobId
        {
            get => _dto.BobId;
            set
            {
                // The default comparer compares values: assigning 7 over a stored 7 leaves IsDirty
                // as it was.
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
        public string SymbolSW
        {
            get => _dto.SymbolSW;
            set
            {
                // String comparison here is ordinal and case-sensitive, so "BTC-USD" over
                // "btc-usd" counts as a change, while null over null does not.
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolSW, value))
                {
                    _dto.SymbolSW = value;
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
        public DateTime DateTimeUTC
        {
            get => _dto.DateTimeUTC;
            set
            {
                // DateTime equality compares ticks only, so a value that differs just in Kind is
                // not treated as a change.
                if (!EqualityComparer<DateTime>.Default.Equals(_dto.DateTimeUTC, value))
                {
                    _dto.DateTimeUTC = value;
                    IsDirty = true;
                }
            }
        }
        public CurrencyType SizeCurrencyType
        {
            get => _dto.SizeCurrencyType;
            set
            {
                if (!EqualityComparer<CurrencyType>.Default.Equals(_dto.SizeCurrencyType, value))
                {
                    _dto.SizeCurrencyType = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? Bid
        {
            get => _dto.Bid;
            set
            {
                // For decimal?, null to 0 is a change, but 1.5m over 1.50m is not, because decimal
                // equality ignores trailing zeros.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.Bid, value))
                {
                    _dto.Bid = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? BidSize
        {
            get => _dto.BidSize;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.BidSize, value))
                {
                    _dto.BidSize = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? Offer
        {
            get => _dto.Offer;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.Offer, value))
                {
                    _dto.Offer = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? OfferSize
        {
            get => _dto.OfferSize;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.OfferSize, value))
                {
                    _dto.OfferSize = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// An auto-property outside the DTO: setting it leaves IsDirty alone, and GetDTO does not
        /// take it from this object.
        /// </summary>
        public ExchangeSite ExchangeSite { get; set; }
        public ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }

        /// <summary>
        /// A shallow copy, so a caller can edit the returned record without changing this BBO or
        /// its IsDirty state.
        /// </summary>
        public BBODTO GetDTO() => _dto with { };
    }
}
