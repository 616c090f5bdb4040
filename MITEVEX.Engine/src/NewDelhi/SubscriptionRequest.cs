/*
 * Client request to subscribe to a channel or leave it. Every field is optional except Subscribe,
 * and the algo manager echoes BobId, APIKeyUniqueId and Channel in its reply.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.NewDelhi;

public class SubscriptionRequest
{
    public int? BobId
    {
        get;
        set;
    }

    public string? APIKeyUniqueId
    {
        get;
        set;
    }

    public string? BotGuid
    {
        get;
        set;
    }

    public string? AlgoGuid
    {
        get;
        set;
    }

    public Guid? AutomationId
    {
        get; set;
    }

    /// <summary>
    /// Not nullable, so a request that never sets it defaults to false and is treated as an
    /// unsubscribe.
    /// </summary>
    public bool Subscribe
    {
        get;
        set;
    }

    public string? Channel
    {
        get;
        set;
    }

    public int? TimeIntervalMilliseconds
    {
        get;
        set;
    }

    public string? SymbolSW
    {
        get;
        set;
    }

    public string? Interval
    {
        get;
        set;
    }
}
