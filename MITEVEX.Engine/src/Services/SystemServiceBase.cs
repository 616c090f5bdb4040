/*
 * Shared base for the per-OS system services. It relays time-sync status changes from the nanny to
 * its own subscribers, checks PC clock drift against the time helper's tolerance and looks up the
 * public IP. Subclasses supply only the OS-specific clock and settings actions. The constructor
 * subscribes to the nanny, so Dispose must be called to detach that handler and release the HTTP
 * client.
 */
using MITEVEX.Engine.Nannies;
using MITEVEX.Engine.Time;
using MITEVEX.WebService.Models;
using System.Net.Http;
using System.Text.Json;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Engine.Settings;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Engine.Services
{
    public abstract class SystemServiceBase : ISystemService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly TimeSyncNanny _timeSyncNanny;
        /// <summary>
        /// Pooled connections are recycled after five seconds, so repeated lookups do not keep
        /// reusing one long-lived connection.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromSeconds(5)
        });

        protected readonly TimeHelper _timeHelper;

        public abstract bool CanAdjustPCTime { get; }

        public abstract Task<bool> TrySyncPCTime();

        public abstract Task<bool> TryOpenTimeAndDateSettings();

        public abstract Task<string> GetDirectionsToSyncTime();

        /// <summary>
        /// Because this is a set, subscribing the same delegate twice stores it once, and one
        /// unsubscribe removes it.
        /// </summary>
        private HashSet<Func<StatusChangedDTO<NannyStatus>, Task>> _pcTimeSyncSubscribers = new HashSet<Func<StatusChangedDTO<NannyStatus>, Task>>();
        public SystemServiceBase(ILogger logger, TimeSyncNanny timeSyncNanny, TimeHelper timeHelper)
        {
            _logger = logger;
            _timeSyncNanny = timeSyncNanny;
            _timeHelper = timeHelper;
            _timeSyncNanny.SubscribeToStatusChanged(SWSubscribeType.Subscribe, OnTimeSyncChanged);
        }

        public void SubscribeToPCTimeSyncStatusChanged(SWSubscribeType subscribeType, Func<StatusChangedDTO<NannyStatus>, Task> callback)
        {

            if (subscribeType == SWSubscribeType.Subscribe)
            {
                _pcTimeSyncSubscribers.Add(callback);
            }
            else
            {
                _pcTimeSyncSubscribers.Remove(callback);
            }
        }

        /// <summary>
        /// Awaits subscribers one at a time; an exception from one stops the remaining subscribers
        /// from being called.
        /// </summary>
        private async Task OnTimeSyncChanged(StatusChangedDTO<NannyStatus> args)
        {
            foreach (var subscriber in _pcTimeSyncSubscribers)
            {
                await subscriber(args);
            }
        }

        /// <summary>
        /// Keeps the sign of the drift for callers but compares its absolute value strictly: with a
        /// tolerance of 1000, a drift of -1200 returns (false, -1200), and exactly 1000 also counts
        /// as out of sync.
        /// </summary>
        public async Task<(bool isInSync, long millisecondsOutOfSync)> IsPCTimeInSync()
        {

            long millisecondsOutOfSync = await _timeHelper.GetMilliSecondsDifferenceBetweenSWOracleAndPC();
            return (Math.Abs(millisecondsOutOfSync) < _timeHelper.AcceptibleTimeDifferenceMilliseconds, millisecondsOutOfSync);
        }

        /// <summary>
        /// Any failure in the request or in parsing is logged and answered with a new IpInfo
        /// instead of an exception; Successful is set to true only on the success path.
        /// </summary>
        public async Task<IpInfo> GetCurrentIP()
        {
            try
            {
                string url = $"https://ipinfo.io/?token={ComSettings.Data.IpInfoToken}";
                var res = await _httpClient.GetStringAsync(url);
                var response = res.Deserialize<IpInfo>();
                response.Successful = true;
                return response;
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return new IpInfo();
            }
        }

        public void Dispose()
        {
            _timeSyncNanny.SubscribeToStatusChanged(SWSubscribeType.Unsubscribe, OnTimeSyncChanged);
            _httpClient.Dispose();
        }
    }
}
