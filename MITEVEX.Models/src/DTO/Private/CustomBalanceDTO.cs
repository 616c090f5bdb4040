/*
 * Holds a user-defined coin balance as an ICustomBalance record; the constructor gives each
 * instance a fresh Guid and empty strings, so only Description starts out null.
 */
using MITEVEX.Models.Interfaces;
using System;

namespace MITEVEX.Models.DTO.Private
{
    public record CustomBalanceDTO : ICustomBalance
    {
        public CustomBalanceDTO()
        {
            CustomBalanceId = Guid.NewGuid();
            CoinGeckoId = string.Empty;
            Symbol = string.Empty;
            Name = string.Empty;
        }

        public Guid CustomBalanceId { get; init; }

        public string CoinGeckoId { get; set; }
        public string Symbol { get; set; }
        public string Name { get; set; }
        public decimal CoinBalance { get; set; }
        public string? Description { get; set; }
    }
}
