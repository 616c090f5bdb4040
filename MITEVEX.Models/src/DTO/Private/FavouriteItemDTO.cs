/*
 * Holds the details of one favourite instrument: its exchange, site, symbols, currencies and kind,
 * plus optional settlement currency, expiry, option kind and strike. The type has only a
 * parameterless constructor and settable properties, so callers fill it by assigning properties
 * one at a time.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using System;

namespace MITEVEX.Models.DTO.Private
{
    /// <summary>
    /// Record equality compares every property, including UniqueId. Two favourites for the same
    /// instrument with different ids are therefore unequal.
    /// </summary>
    public record FavouriteItemDTO : IFavouriteItem, IHasUniqueIdentifier, IRequiredInstrumentPropertiesForSymbolDisplay
    {
        public FavouriteItemDTO()
        {
        }

        public int UniqueId { get; set; }
        public string SymbolSW { get; set; }
        public string SymbolExchange { get; set; }
        public ExchangeName ExchangeName { get; set; }
        public ExchangeSite Site { get; set; }
        public string BaseCurrency { get; set; }
        public string? SWDisplayBaseCurrency { get; set; }
        public string QuoteCurrency { get; set; }
        public InstrumentKind InstrumentKind { get; set; }
        public string? SettlementCurrency { get; set; }
        /// <summary>
        /// Expiry and strike are nullable and may stay null. OptionKind is a non-nullable enum, so
        /// it holds its zero value when never assigned.
        /// </summary>
        public DateTime? ExpiryDateTime { get; set; }
        public OptionKind OptionKind { get; set; }
        public decimal? StrikePrice { get; set; }
    }
}
