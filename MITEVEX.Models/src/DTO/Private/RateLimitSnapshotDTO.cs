/*
 * Holds one point-in-time reading of a rate limit's counters, tagged with the scope, key,
 * requestor, topic and exchange it applies to and with the nodes it came from. Values enter only
 * through the JSON constructor or Update, because every setter except NodeIds is private. Update
 * overwrites an existing instance in place, so a holder can keep one object per snapshot and
 * refresh it with each newer reading.
 */
using System.Text.Json.Serialization;

using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Private;

public record RateLimitSnapshotDTO : IHasNodeId
{
    public string RateLimitModelUniqueId { get; private set; }

    public RateLimitScope Scope { get; private set; }

    public string ScopeId { get; private set; }

    public string ApiKeyUniqueId { get; private set; }

    public string BobId { get; private set; }

    public string RequestorId { get; private set; }

    public string Topic { get; private set; }

    public ExchangeName ExchangeName { get; private set; }

    public DateTime TimeStampUTC { get; private set; }

    public int Limit { get; private set; }

    public int Used { get; private set; }

    public int Available { get; private set; }

    public int NumberOfMessagesInQueue { get; private set; }

    // IHasNodeId implementation
    public string NodeIds { get; set; }

    /// <summary>
    /// Leaves every property at its default: strings are null, counts are zero and the timestamp is
    /// DateTime.MinValue.
    /// </summary>
    public RateLimitSnapshotDTO() { }

    /// <summary>
    /// System.Text.Json binds these parameters to JSON properties by name, which is how
    /// deserialization fills the private setters. Available is stored as given, not computed from
    /// Limit and Used.
    /// </summary>
    [JsonConstructor]
    public RateLimitSnapshotDTO(string nodeIds, string rateLimitModelUniqueId, RateLimitScope scope, string scopeId, string apiKeyUniqueId, string bobId, string requestorId,
        string topic, ExchangeName exchangeName, DateTime timeStampUTC, int limit, int used, int available, int numberOfMessagesInQueue)
    {
        NodeIds = nodeIds;
        RateLimitModelUniqueId = rateLimitModelUniqueId;
        Scope = scope;
        ScopeId = scopeId;
        ApiKeyUniqueId = apiKeyUniqueId;
        BobId = bobId;
        RequestorId = requestorId;
        Topic = topic;
        ExchangeName = exchangeName;               
        TimeStampUTC = timeStampUTC;
        Limit = limit;
        Used = used;
        Available = available;
        NumberOfMessagesInQueue = numberOfMessagesInQueue;
        
    }

    /// <summary>
    /// Copies all fourteen values from incomingSnapshot, replacing each field even when the
    /// incoming value is null or zero, while this instance keeps its identity.
    /// </summary>
    public void Update(RateLimitSnapshotDTO incomingSnapshot) 
    {
        NodeIds = incomingSnapshot.NodeIds;
        RateLimitModelUniqueId = incomingSnapshot.RateLimitModelUniqueId;
        Scope = incomingSnapshot.Scope;
        ScopeId = incomingSnapshot.ScopeId;
        ApiKeyUniqueId = incomingSnapshot.ApiKeyUniqueId;
        BobId = incomingSnapshot.BobId;
        RequestorId = incomingSnapshot.RequestorId;
        Topic = incomingSnapshot.Topic;
        ExchangeName = incomingSnapshot.ExchangeName;
        TimeStampUTC = incomingSnapshot.TimeStampUTC;
        Limit = incomingSnapshot.Limit;
        Used = incomingSnapshot.Used;
        Available = incomingSnapshot.Available;
        NumberOfMessagesInQueue = incomingSnapshot.NumberOfMessagesInQueue;
      
    }
}
