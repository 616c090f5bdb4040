/*
 * Per-exchange contract for rate-limit bookkeeping. Limits are modelled per scope, API key,
 * requestor and topic as basic, token-bucket or end-of-period token-bucket models. Requests
 * consume from them through WaitIfNecessaryAndConsumeRateLimits, and exchange-reported figures
 * come back through the UpdateRateLimits overloads. Changes surface as RateLimitSnapshotDTO
 * values, through OnRateLimitChanged and through the snapshot getters. It extends IDisposable and
 * also redeclares Dispose, so one implementation serves both.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;


namespace MITEVEX.Engine.Exchanges;
public interface IEngineSyncContext : IDisposable
{
    ExchangeName ExchangeName { get; }
    string SharedRateLimitTopic { get; }
    event EventHandler<RateLimitSnapshotDTO> OnRateLimitChanged;

    bool ShouldConsumeRateLimitsAndWait { get; set; }
    decimal DefaultPercentageQueueLengthToNotify { get; }

    Task WaitIfNecessaryAndConsumeRateLimits(Credentials.ApiKey apiKey, string httpRequestorId, ClientSide.QueryParameters qp);
    void RegisterRateLimitUserId(string apiKeyUniqueId, string userId);
    bool IsRateLimitForApiKey(RateLimitSnapshotDTO snapshot, string apiKeyUniqueId);
    /// <summary>
    /// The three Create methods differ in their parameters: basic takes one limit, token bucket
    /// takes a rate, a burst and an interval in milliseconds, and end-of-period takes a limit per
    /// TimeSpan. Only the basic one is async.
    /// </summary>
    Task CreateBasicRateLimitModel(RateLimitScope scope, string? apiKeyUniqueId, string? requestorId, string topic, int limit, decimal percQueueLengthToNotify);
    void CreateTokenBucketRateLimitModel(RateLimitScope scope, string? apiKeyUniqueId, string? requestorId, string topic, int rate, int burst, int timeIntervalInMilliseconds, decimal percQueueLengthToNotify);
    void CreateEndOfPeriodTokenBucketRateLimitModel(RateLimitScope scope, string? apiKeyUniqueId, string? requestorId, string topic, int limit, TimeSpan timeSpan, decimal percQueueLengthToNotify);
    Task RegisterPrivateBasicRateLimitTopic(BasicPrivateTopic ptPoco);
    Task RegisterPrivateTokenBucketRateLimitTopic(TokenBucketPrivateTopic ptPoco);
    Task RegisterPrivateEndOfPeriodTokenBucketRateLimitTopic(EndOfPeriodTokenBucketPrivateTopic ptPoco);
    Task RegisterPrivateApiKeyUniqueIdForRateLimits(string apiKeyUniqueId);

    /// <summary>
    /// These overloads are chosen by the list's element type: available, used or limit figures.
    /// </summary>
    Task UpdateRateLimits(List<RateLimitAvailable> availableRateLimits);
    Task UpdateRateLimits(List<RateLimitUsed> usedRateLimits);
    Task UpdateRateLimits(List<RateLimitLimit> rateLimits);

    void RateLimitsExceeded(string apiKeyUniqueId, string httpRequestorId, ClientSide.QueryParameters qp);
    void IPBanned(DateTime bannedUntilUTC);

    void ModelRateLimitChanged(bool useBackgroundThreadToNotify, RateLimitSnapshotDTO snapshot);
    void ModelRateLimitsRunningLow(RateLimitSnapshotDTO snapshot);

    Task<List<RateLimitSnapshotDTO>> GetDirtyRateLimitSnapshots();
    Task<List<RateLimitSnapshotDTO>> GetRateLimitSnapshots(string apiKeyUniqueId);
    Task<List<RateLimitSnapshotDTO>> GetPrivateRateLimitSnapshots(string apiKeyUniqueId);
    Task<List<RateLimitSnapshotDTO>> GetBobRateLimitSnapshots();
    /// <summary>
    /// Returns one snapshot for an optional API key, an optional requestor and a required topic,
    /// the same triple the Create methods take.
    /// </summary>
    Task<RateLimitSnapshotDTO> GetRateLimitSnapshot(string? apiKeyUniqueId, string? requestorId, string topic);

    void PrivateExchangeUnloaded(string apiKeyUniqueId);

    void Dispose();
}
