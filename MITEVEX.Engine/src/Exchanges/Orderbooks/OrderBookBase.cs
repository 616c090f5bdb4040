/*
 * Holds one instrument's book as two sorted price-to-size maps behind a single async lock.
 * BootstrapOrderBookFromFullSnapShot replaces both sides and marks the book valid; the four update
 * methods go through Update, which accepts a change only while the book is valid and not older
 * than the last change. GetOrderBookSnapshot copies up to Depth levels per side, best first. Trim
 * is a hook that the fixed-size book uses to drop the worst levels, so the kept depth is decided
 * by the subclass.
 */
using MITEVEX.Engine.Exchanges;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Components.Orderbooks
{
    /// <summary>
    /// A bob's local copy of one instrument's book, built from a full snapshot and kept by level
    /// updates. Until a snapshot arrives, and after it is marked invalid, updates are refused and
    /// no snapshot is given out; marking it invalid asks the bob to refresh it. A compact book or a
    /// book of unlimited depth gives out only its levels; otherwise the snapshot is padded to its
    /// depth with empty levels.
    /// </summary>
    public abstract class OrderBookBase
    {
        /// <summary>
        /// Serializes bootstrap, updates and snapshots, so a snapshot never sees a partly applied
        /// change.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Sorted highest first, so the first bid is the best and Keys.Last() is the lowest, which
        /// is the one TrimTo drops.
        /// </summary>
        private readonly SortedDictionary<decimal, decimal> _bids = new(Comparer<decimal>.Create((a, b) => b.CompareTo(a)));
        /// <summary>
        /// Sorted lowest first, so the first offer is the best and the last is the highest.
        /// </summary>
        private readonly SortedDictionary<decimal, decimal> _offers = new();
        private readonly Func<UniqueExchangeSymbol, Task>? _refreshOrderBook;
        private readonly bool _compactBook;
        protected readonly ILogger Logger;

        protected OrderBookBase(int bobId, ExchangeName exchangeName, ExchangeSite exchangeSite, string symbolExchange, ExchangeInstrumentKind exchangeInstrumentKind, string symbolSW,
            CurrencyType currencyType, bool compactBook, Func<UniqueExchangeSymbol, Task>? refreshOrderBook, ILogger logger)
        {
            BobId = bobId;
            ExchangeName = exchangeName;
            ExchangeSite = exchangeSite;
            SymbolExchange = symbolExchange;
            ExchangeInstrumentKind = exchangeInstrumentKind;
            SymbolSW = symbolSW;
            CurrencyType = currencyType;
            _compactBook = compactBook;
            _refreshOrderBook = refreshOrderBook;
            Logger = logger;
        }

        public int BobId { get; }
        public ExchangeName ExchangeName { get; }
        public ExchangeSite ExchangeSite { get; }
        public string SymbolExchange { get; }
        public ExchangeInstrumentKind ExchangeInstrumentKind { get; }
        public string SymbolSW { get; }
        public CurrencyType CurrencyType { get; }
        public bool StateValid { get; private set; }
        public DateTime LastUpdateUTC { get; private set; }

        /// <summary>
        /// The most levels a side keeps and gives out; null for no limit.
        /// </summary>
        protected virtual int? Depth => null;

        public async Task<bool> BootstrapOrderBookFromFullSnapShot(List<OrderBookEntry> bids, List<OrderBookEntry> offers, DateTime timestampUTC)
        {
            await _lock.WaitAsync();
            try
            {
                // Sides are cleared even if the new lists are empty, which leaves a valid book
                // with no levels.
                _bids.Clear();
                _offers.Clear();
                foreach (var bid in bids)
                {
                    // Set skips entries with no price or a size of zero or less, and a repeated
                    // price keeps the last size given.
                    Set(_bids, bid);
                }
                foreach (var offer in offers)
                {
                    Set(_offers, offer);
                }
                Trim(_bids);
                Trim(_offers);
                // The snapshot's timestamp becomes the baseline; updates stamped earlier than it
                // are refused.
                LastUpdateUTC = timestampUTC;
                StateValid = true;
                return true;
            }
            finally
            {
                _lock.Release();
            }
        }

        public Task<bool> InsertOrUpdateBid(OrderBookEntry entry, DateTime timestampUTC) => Update(_bids, entry, timestampUTC, false);
        public Task<bool> InsertOrUpdateOffer(OrderBookEntry entry, DateTime timestampUTC) => Update(_offers, entry, timestampUTC, false);
        public Task<bool> DeleteBid(OrderBookEntry entry, DateTime timestampUTC) => Update(_bids, entry, timestampUTC, true);
        public Task<bool> DeleteOffer(OrderBookEntry entry, DateTime timestampUTC) => Update(_offers, entry, timestampUTC, true);

        /// <summary>
        /// Null while the book is not valid.
        /// </summary>
        public async Task<OrderBookSnapshot?> GetOrderBookSnapshot()
        {
            await _lock.WaitAsync();
            try
            {
                if (!StateValid)
                {
                    return null;
                }
                var snapshot = new OrderBookSnapshot
                {
                    BobId = BobId,
                    ExchangeName = ExchangeName,
                    ExchangeSite = ExchangeSite,
                    ExchangeInstrumentKind = ExchangeInstrumentKind,
                    SymbolExchange = SymbolExchange,
                    SymbolSW = SymbolSW,
                    CurrencyType = CurrencyType,
                    DateTimeUTC = LastUpdateUTC,
                    Bids = _bids.Take(Depth ?? int.MaxValue).Select(l => new OrderBookEntry { Price = l.Key, Size = l.Value }).ToList(),
                    Offers = _offers.Take(Depth ?? int.MaxValue).Select(l => new OrderBookEntry { Price = l.Key, Size = l.Value }).ToList(),
                };
                snapshot.NonNullBids = snapshot.Bids.Count;
                snapshot.NonNullOffers = snapshot.Offers.Count;
                // With Depth 5 and 3 bids, OrderBookSize is 5 and NonNullBids is 3; with no depth,
                // it is the longer side's count.
                snapshot.OrderBookSize = Depth ?? Math.Max(snapshot.Bids.Count, snapshot.Offers.Count);
                // Padding applies only to a book with a depth that is not compact: the example
                // above gets two empty bid entries, and the counts above still give the real level
                // count.
                if (!_compactBook && Depth is not null)
                {
                    while (snapshot.Bids.Count < snapshot.OrderBookSize) snapshot.Bids.Add(new OrderBookEntry());
                    while (snapshot.Offers.Count < snapshot.OrderBookSize) snapshot.Offers.Add(new OrderBookEntry());
                }
                return snapshot;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task SetStateInvalidAndRefreshOrderBook(string reason)
        {
            // Set outside the lock; updates and snapshots that start after this see the book as
            // invalid until the next bootstrap.
            StateValid = false;
            await Logger.Warn($"Order book {SymbolSW} on {ExchangeName} {ExchangeSite} is invalid and is refreshed: {reason}");
            if (_refreshOrderBook != null)
            {
                // The refresh is requested only when a callback was given; otherwise the book
                // stays invalid.
                await _refreshOrderBook(new UniqueExchangeSymbol(SymbolExchange, ExchangeInstrumentKind));
            }
        }

        /// <summary>
        /// Refused while invalid and for updates older than the book; a zero size deletes the level.
        /// </summary>
        private async Task<bool> Update(SortedDictionary<decimal, decimal> side, OrderBookEntry entry, DateTime timestampUTC, bool delete)
        {
            // An entry without a price is refused before the lock is taken.
            if (entry.Price is not decimal price)
            {
                return false;
            }
            await _lock.WaitAsync();
            try
            {
                // An equal timestamp is accepted, so several changes with the same time all apply.
                if (!StateValid || timestampUTC < LastUpdateUTC)
                {
                    return false;
                }
                // A delete removes the level whatever size it carries; removing a price that is
                // not there still counts as applied.
                if (delete || entry.Size == 0)
                {
                    side.Remove(price);
                }
                else
                {
                    side[price] = entry.Size;
                    // Only an insert can grow a side, so Trim runs here and not after a removal.
                    Trim(side);
                }
                // Each accepted change moves the baseline forward, including removals that found
                // no level.
                LastUpdateUTC = timestampUTC;
                return true;
            }
            finally
            {
                _lock.Release();
            }
        }

        private static void Set(SortedDictionary<decimal, decimal> side, OrderBookEntry entry)
        {
            if (entry.Price is decimal price && entry.Size > 0)
            {
                side[price] = entry.Size;
            }
        }

        /// <summary>
        /// Drops the levels beyond the book's depth, worst first, where the book keeps a depth.
        /// </summary>
        protected virtual void Trim(SortedDictionary<decimal, decimal> side)
        {
        }

        /// <summary>
        /// Removes the last key until depth remain: bids 100, 99, 98 with depth 2 lose 98; offers
        /// 10, 11, 12 lose 12.
        /// </summary>
        protected static void TrimTo(SortedDictionary<decimal, decimal> side, int depth)
        {
            while (side.Count > depth)
            {
                side.Remove(side.Keys.Last());
            }
        }
    }

    /// <summary>
    /// A book of unlimited depth.
    /// </summary>
    public class DoublyLinkedListDictionaryOrderBook : OrderBookBase
    {
        public DoublyLinkedListDictionaryOrderBook(int bobId, ExchangeName exchangeName, ExchangeSite exchangeSite, string symbolExchange, ExchangeInstrumentKind exchangeInstrumentKind, string symbolSW,
            CurrencyType currencyType, bool compactBook, Func<UniqueExchangeSymbol, Task>? refreshOrderBook, ILogger logger)
            : base(bobId, exchangeName, exchangeSite, symbolExchange, exchangeInstrumentKind, symbolSW, currencyType, compactBook, refreshOrderBook, logger)
        {
        }
    }

    /// <summary>
    /// A book that gives out at most depth levels a side. With trimLevelsBeyondDepth it also
    /// forgets the levels beyond depth, as exchanges that stream a fixed-depth book expect.
    /// </summary>
    public class FixedSizedDoublyLinkedListDictionaryOrderBook : OrderBookBase
    {
        private readonly int _depth;
        private readonly bool _trimLevelsBeyondDepth;

        public FixedSizedDoublyLinkedListDictionaryOrderBook(int bobId, ExchangeName exchangeName, ExchangeSite exchangeSite, string symbolExchange, ExchangeInstrumentKind exchangeInstrumentKind, string symbolSW,
            int depth, CurrencyType currencyType, bool compactBook, Func<UniqueExchangeSymbol, Task>? refreshOrderBook, ILogger logger, bool trimLevelsBeyondDepth)
            : base(bobId, exchangeName, exchangeSite, symbolExchange, exchangeInstrumentKind, symbolSW, currencyType, compactBook, refreshOrderBook, logger)
        {
            _depth = depth;
            _trimLevelsBeyondDepth = trimLevelsBeyondDepth;
        }

        /// <summary>
        /// Caps the snapshot at depth levels per side and turns on padding for books that are not
        /// compact.
        /// </summary>
        protected override int? Depth => _depth;

        protected override void Trim(SortedDictionary<decimal, decimal> side)
        {
            // Without trimming, levels beyond depth are still kept and updated, and the snapshot
            // just leaves them out.
            if (_trimLevelsBeyondDepth)
            {
                TrimTo(side, _depth);
            }
        }
    }
}
