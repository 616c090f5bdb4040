/*
 * Windows variant of the system service. Clock adjustment is offered only when the process runs in
 * the Administrator role, syncing applies the measured oracle-to-PC difference, and the settings
 * page opens through its ms-settings URI.
 */
using MITEVEX.Engine.Nannies;
using MITEVEX.Engine.Time;
using System.Diagnostics;
using System.Security.Principal;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Services
{
    public class SystemServiceWindows : SystemServiceBase
    {
        public SystemServiceWindows(ILogger logger, TimeSyncNanny timeSyncNanny, TimeHelper timeHelper) : base(logger, timeSyncNanny, timeHelper)
        {
        }

        /// <summary>
        /// Evaluated on every read, so the answer follows the current process identity.
        /// </summary>
        public override bool CanAdjustPCTime => IsAdmin();

        public override async Task<bool> TrySyncPCTime()
        {
            // Measures the current millisecond offset and hands it straight to the static setter,
            // whose result is returned unchanged.
            return TimeHelper.SetPCDateTimeUsingDiff(await _timeHelper.GetMilliSecondsDifferenceBetweenSWOracleAndPC());
        }

        public override Task<bool> TryOpenTimeAndDateSettings()
        {
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = "ms-settings:dateandtime"
            });
            return Task.FromResult(true);
        }
        /// <summary>
        /// Manual directions on how to fix PC time - override for each OS to be specific.
        /// </summary>
        public override Task<string> GetDirectionsToSyncTime()
        {
            return Task.FromResult("To sync PC time manually please open Settings -> Time & language -> Date & Time.");
        }

        private bool IsAdmin()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
