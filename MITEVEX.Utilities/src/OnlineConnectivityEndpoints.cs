/*
 * Supplies the endpoints whose reachability stands for general internet access and for each
 * external exchange or service, plus a test for which account types are reached over the network
 * at all. The list is built once, when the class is first used, so ONLINE_CHECK_URL must be set
 * before then. A malformed value makes the Uri constructor throw, and the type initializer fails.
 */
using System;
using System.Collections.Generic;
using MITEVEX.WebService.Models;

namespace MITEVEX.Utilities;

/// <summary>
/// Each exchange or service here has exactly one entry, so looking one up by ExchangeName in All
/// finds at most one match. NotSpecified is the exception: both general-internet URIs share it.
/// </summary>
internal static class OnlineConnectivityEndpoints
{
    /// <summary>
    /// General-internet entries use ExchangeName.NotSpecified, and every other entry is tied to one
    /// exchange or service. Some entries have only a host or only a URI. The host need not match
    /// the URI's host, as in the Hyperliquid entry. The setting ONLINE_CHECK_URL (an environment
    /// variable) replaces them all with that one address, which is then checked by HTTP only.
    /// </summary>
    public static IReadOnlyList<ConnectivityEndpoint> All { get; } =
        Environment.GetEnvironmentVariable("ONLINE_CHECK_URL") is { Length: > 0 } onlineCheckUrl
        ? [new ConnectivityEndpoint(null, ExchangeName.NotSpecified, new Uri(onlineCheckUrl))]
        : [
        new ConnectivityEndpoint("www.google.com", ExchangeName.NotSpecified, new Uri("https://www.google.com/generate_204")),
        new ConnectivityEndpoint("www.microsoft.com", ExchangeName.NotSpecified, new Uri("https://www.microsoft.com/")),
        new ConnectivityEndpoint("8.8.8.8"),
        new ConnectivityEndpoint("8.8.4.4"),
        new ConnectivityEndpoint("1.1.1.1"),
        new ConnectivityEndpoint("1.0.0.1"),
        new ConnectivityEndpoint(null, ExchangeName.AltCointrader, new Uri("https://www.altcointrader.co.za/")),
        new ConnectivityEndpoint("api.binance.com", ExchangeName.Binance, new Uri("https://api.binance.com/api/v3/ping")),
        new ConnectivityEndpoint("api.bitget.com", ExchangeName.Bitget, new Uri("https://api.bitget.com/api/v2/public/time")),
        new ConnectivityEndpoint("api.bybit.com", ExchangeName.Bybit, new Uri("https://api.bybit.com/v5/market/time")),
        new ConnectivityEndpoint("api.coinbase.com", ExchangeName.Coinbase, new Uri("https://api.coinbase.com/api/v3/brokerage/time")),
        new ConnectivityEndpoint(null, ExchangeName.CoinGecko, new Uri("https://api.coingecko.com/api/v3/ping")),
        new ConnectivityEndpoint("www.deribit.com", ExchangeName.Deribit, new Uri("https://www.deribit.com/api/v2/public/get_time")),
        new ConnectivityEndpoint(null, ExchangeName.Gateio, new Uri("https://api.gateio.ws/api/v4/spot/time")),
        new ConnectivityEndpoint("api.huobi.pro", ExchangeName.Huobi, new Uri("https://api.huobi.pro/v1/common/timestamp")),
        new ConnectivityEndpoint("app.hyperliquid.xyz", ExchangeName.Hyperliquid, new Uri("https://api.hyperliquid.xyz/")),
        new ConnectivityEndpoint("api.kraken.com", ExchangeName.Kraken, new Uri("https://api.kraken.com/0/public/Time")),
        new ConnectivityEndpoint("mainnet.zklighter.elliot.ai", ExchangeName.Lighter, new Uri("https://mainnet.zklighter.elliot.ai/")),
        new ConnectivityEndpoint("www.okx.com", ExchangeName.Okx, new Uri("https://www.okx.com/api/v5/public/time")),
        new ConnectivityEndpoint(null, ExchangeName.Onchain, new Uri("https://www.blockonomics.co/api")),
        new ConnectivityEndpoint("api.upbit.com", ExchangeName.Upbit, new Uri("https://api.upbit.com/v1/market/all?is_details=false")),
        new ConnectivityEndpoint("api.valr.com", ExchangeName.Valr, new Uri("https://api.valr.com/v1/public/time")),
        new ConnectivityEndpoint(null, ExchangeName.Zerion, new Uri("https://api.zerion.io/")),
    ];

    /// <summary>
    /// Returns false for the five internal account types and true for any other value, whether or
    /// not All has an entry for it. For example, Binance gives true and Bot gives false.
    /// </summary>
    public static bool IsExternallyReachableAccountType(ExchangeName exchangeName)
    {
        // This test excludes values rather than listing them, so any other member, new ones
        // included, counts as externally reachable unless it is named here.
        return exchangeName is not ExchangeName.System and
               not ExchangeName.NotSpecified and
               not ExchangeName.Bot and
               not ExchangeName.Worker and
               not ExchangeName.ArbitrageHunter;
    }
}
