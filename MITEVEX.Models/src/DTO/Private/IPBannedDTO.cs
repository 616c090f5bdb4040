/*
 * Pairs an exchange with the UTC time until which its IP ban lasts.
 */
using MITEVEX.WebService.Models;
using System;

namespace MITEVEX.Models.DTO.Private
{
    public record IPBannedDTO
    {
        public IPBannedDTO()
        {
        }


        public DateTime BannedUntilUTC { get; set; }
        public ExchangeName ExchangeName { get; set; }
    }
}
