/*
 * Immutable records that carry datafeed settings, bar history requests and results, realtime
 * subscriptions and symbol search queries for a charting datafeed.
 */
using System;
using System.Collections.Generic;

namespace MITEVEX.TradingView;

/// <summary>
/// Only SupportedResolutions must be supplied; every capability flag defaults to false.
/// </summary>
public sealed record TradingViewDatafeedConfiguration(
    IReadOnlyList<string> SupportedResolutions,
    bool SupportsSearch = false,
    bool SupportsMarks = false,
    bool SupportsTimescaleMarks = false,
    bool SupportsTime = false,
    bool SupportsGroupRequest = false);

public sealed record TradingViewHistoryRequest(
    long RequestId,
    string Symbol,
    string Resolution,
    DateTimeOffset From,
    DateTimeOffset To,
    int CountBack,
    bool FirstDataRequest);

public sealed record TradingViewHistoryResult(IReadOnlyList<TradingViewBar> Bars, bool NoData = false, DateTimeOffset? NextTime = null)
{
    /// <summary>
    /// Created once and shared by all callers: an empty bar list with NoData set and NextTime left
    /// null.
    /// </summary>
    public static TradingViewHistoryResult Empty { get; } = new([], NoData: true);
}

public sealed record TradingViewRealtimeRequest(string SubscriberUid, string Symbol, string Resolution);

public sealed record TradingViewSymbolSearchRequest(string Query, string Exchange, string SymbolType, int Limit = 30);
