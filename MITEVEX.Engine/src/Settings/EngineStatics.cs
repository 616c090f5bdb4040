/*
 * Process-wide values and lookup sets shared through static members, most of which can be
 * reassigned or changed at run time.
 */
using System.Collections.Generic;
using System.Net;
using System.Runtime;
using ConcurrentCollections;

namespace MITEVEX.Engine.Settings
{
    public static class EngineStatics
    {
        public static int NodeId { get; set; } = 0;
        
        public static bool ClientSide { get; set; } = false;
        public static bool CanHostAPI { get; set; } = false;

        public static List<string> LiquidBaseCurrencies = new List<string>()
        {
            "BTC","ETH", "SOL", "BNB", "XRP", "PEPE", "DOGE", "WIF","AVAX","ORDI","ARB"
        };

        
        /// <summary>
        /// Entries are lowercase and the set compares strings case-sensitively by default, so a
        /// lookup must use lowercase. For example, "usd" matches but "USD" does not.
        /// </summary>
        public static readonly ConcurrentHashSet<string> FiatCurrencies = new ConcurrentHashSet<string>()
        {
            "usd", "eur", "zar", "nok", "hkd", "huf", "idr", "uah", "bhd", "myr", "cny", "czk", "clp", "sek", "pln", "pkr", "inr", "ils", "sgd", "dkk", "aed", "nzd", "ngn", "ars", "bmd", "mmk", "vnd", "twd", "cad", "sar", "bdt", "aud", "thb", "try", "chf", "xdr", "vef", "brl", "php", "jpy", "mxn", "krw", "gbp", "kwd", "lkr", "rub"
        };

        /// <summary>
        /// Entries are uppercase, the opposite case convention to FiatCurrencies, so lookups here
        /// must use uppercase codes.
        /// </summary>
        public static readonly ConcurrentHashSet<string> StableCoins = new ConcurrentHashSet<string>()
        {
            "USDT", "USDC", "USDS", "USDE", "DAI", "FDUSD", "PYUSD", "EURC"
        };

        /// <summary>
        /// Contains HTTP 503 and 500.
        /// </summary>
        public static readonly HashSet<HttpStatusCode> PartiallyLoadedStatusCodes = new()
        {
            HttpStatusCode.ServiceUnavailable, HttpStatusCode.InternalServerError
        };
        

        

        
        public static int SocketBufferSize = 4096; 
        public static int NumberSocketOfReads = 4096; 
        public static int SocketHeartbeatTimeoutSeconds = 30;
        public static decimal CustomAdjustmentForUnknownPremiumOrReferencePrice = 0.95m;
    }
}
