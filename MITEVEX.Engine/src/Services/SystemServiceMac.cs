/*
 * Mac variant of the system service: automatic clock adjustment is reported as unavailable, but
 * the Date & Time preference pane can be opened and manual directions are returned.
 */
using MITEVEX.Engine.Nannies;
using MITEVEX.Engine.Time;
using System.Diagnostics;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Services
{
    public class SystemServiceMac : SystemServiceBase
    {
        public SystemServiceMac(ILogger logger, TimeSyncNanny timeSyncNanny, TimeHelper timeHelper) : base(logger, timeSyncNanny, timeHelper)
        {
        }

        public override bool CanAdjustPCTime => false;

        public override Task<bool> TrySyncPCTime()
        {
            return Task.FromResult(false);
        }

        public override Task<bool> TryOpenTimeAndDateSettings()
        {
            // Launches the pane with the open command through the shell and returns true once the
            // process starts, without waiting for it or checking its exit code.
            var process = new Process();
            process.StartInfo.FileName = "open";
            process.StartInfo.Arguments = "/System/Library/PreferencePanes/DateAndTime.prefPane";
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            return Task.FromResult(true);
        }
        /// <summary>
        /// Manual directions on how to fix PC time - override for each OS to be specific.
        /// </summary>
        public override Task<string> GetDirectionsToSyncTime()
        {
            return Task.FromResult("Navigate to Date & Time -> Set time and date automatically or Set... and ensure value is correct.");
        }
    }
}
