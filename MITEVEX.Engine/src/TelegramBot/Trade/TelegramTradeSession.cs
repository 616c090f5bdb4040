/*
 * Keeps trade entries in memory behind random tokens for at most 15 minutes, so a short token can
 * travel in callback data instead of the entry itself. Create stores an entry and returns its
 * token, and TryTake hands the entry back at most once.
 */
using System.Collections.Concurrent;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.TelegramBot.Trade;

public sealed record TradeEntry(
    string? ApiKeyUniqueId,
    string SymbolSW,
    ExchangeName? ExchangeName = null,
    ExchangeSite? ExchangeSite = null,
    string? BackCallbackData = null);

public sealed class TradeEntrySessionStore : ITradeEntrySessionStore
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
    private readonly ConcurrentDictionary<string, (TradeEntry Entry, DateTime CreatedUtc)> _entries = new();

    public string Create(string apiKeyUniqueId, string symbolSW)
    {
        return Create(new TradeEntry(apiKeyUniqueId, symbolSW));
    }

    public string CreateInstrumentEntry(ExchangeName exchangeName, ExchangeSite exchangeSite, string symbolSW, string backCallbackData)
    {
        return Create(new TradeEntry(null, symbolSW, exchangeName, exchangeSite, backCallbackData));
    }

    private string Create(TradeEntry entry)
    {
        // Expired entries are purged only here, when a new entry is created.
        RemoveExpired();
        // Format "N" gives 32 hex digits without hyphens.
        string token = Guid.NewGuid().ToString("N");
        _entries[token] = (entry, DateTime.UtcNow);
        return token;
    }

    public bool TryTake(string token, out TradeEntry entry)
    {
        entry = null!;

        // The entry is removed even when it turns out to be expired, so any token succeeds at most
        // once and a late TryTake still clears it.
        if (!_entries.TryRemove(token, out var stored) || DateTime.UtcNow - stored.CreatedUtc > Lifetime)
        {
            return false;
        }

        entry = stored.Entry;
        return true;
    }

    private void RemoveExpired()
    {
        // ToList snapshots the expired keys before any removal happens.
        foreach ((string token, _) in _entries.Where(x => DateTime.UtcNow - x.Value.CreatedUtc > Lifetime).ToList())
        {
            _entries.TryRemove(token, out _);
        }
    }
}
