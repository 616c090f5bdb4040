/*
 * Gives the address-balance exchange a market data provider that has nothing to initialize, plus
 * plain types for REST errors and for deserializing balance replies. Trezor_Balance_Response holds
 * the "response" array. Each entry carries whole-number confirmed and unconfirmed amounts and the
 * address.
 */
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.Trezor
{
    internal class TrezorMarketDataProvider : MarketDataProviderBase
    {
        public TrezorMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, MITEVEX.Models.Interfaces.ISWFunnel sWFunnel) : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// Nothing to prepare, so a completed task is returned and any caller awaiting it continues
        /// at once.
        /// </summary>
        public override Task Init()
        {
            return Task.CompletedTask;
        }
    }
    #region Misc
    public class Trezor_RestError
    {
        public string ParameterInfo { get; set; }
        public string MethodName { get; set; }
        public Exception JsonDeserialiseException { get; set; }
        public string ExceptionMessage { get; set; }
        public string AccountName { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Prints the message, then the parameter info in square brackets; Message "bad" with
        /// ParameterInfo "x=1" gives "bad [x=1]".
        /// </summary>
        public override string ToString()
        {
            return $"{Message} [{ParameterInfo}]";
        }
    }
    #endregion
    #region Blockonomics Data Types
    /* Blockonomics Query results' deserialization classes */

    public class Trezor_Balance
    {
        [JsonPropertyName("confirmed")]
        public long Confirmed { get; set; }

        [JsonPropertyName("unconfirmed")]
        public long Unconfirmed { get; set; }

        [JsonPropertyName("addr")]
        public string Addr { get; set; }

        public string AccountName { get; set; }

        /// <summary>
        /// Recomputed on every read from the two amounts; Confirmed 1500 and Unconfirmed 200 give
        /// 1700.
        /// </summary>
        public long Total
        {
            get
            {
                return Confirmed + Unconfirmed;
            }
        }

        public override string ToString()
        {
            return $"Confirmed: {Confirmed}, Unconfirmed: {Unconfirmed}";
        }
    }
    public class Trezor_Balance_Response
    {
        [JsonPropertyName("response")]
        public List<Trezor_Balance> Balances { get; set; }
    }
    #endregion
}
