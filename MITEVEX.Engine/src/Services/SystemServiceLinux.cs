/*
 * Linux variant of the system service: it reports that the clock cannot be adjusted, opens no
 * settings, and only returns text asking the user to keep date and time synced.
 */
using MITEVEX.Engine.Nannies;
using MITEVEX.Engine.Time;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Services
{
    public class SystemServiceLinux : SystemServiceBase
    {
        public SystemServiceLinux(ILogger logger, TimeSyncNanny timeSyncNanny, TimeHelper timeHelper) : base(logger, timeSyncNanny, timeHelper)
        {
        }

        /// <summary>
        /// Because this is false and TrySyncPCTime returns false, callers must rely on the manual
        /// directions.
        /// </summary>
        public override bool CanAdjustPCTime => false;

        public override Task<bool> TrySyncPCTime()
        {
            return Task.FromResult(false);
        }

        public override Task<bool> TryOpenTimeAndDateSettings()
        {
            return Task.FromResult(false);
        }
        /// <summary>
        /// Manual directions on how to fix PC time - override for each OS to be specific.
        /// </summary>
        public override Task<string> GetDirectionsToSyncTime()
        {
            return Task.FromResult("Linux users are smart people. Please ensure your date and time is synced correctly.");
        }
    }
}
