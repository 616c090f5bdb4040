/*
 * Carries a connectivity change as an OnlineStatus plus a derived IsOnline flag, so handlers can
 * branch on the exact status or just test whether there is a connection.
 */
using MITEVEX.Models.UtilitiesModels;

namespace MITEVEX.Utilities
{
    public class OnlineMonitorEventArgs : EventArgs
    {
        // Property to convey the connection status
        public bool IsOnline { get; private set; }
        public OnlineStatus Status { get; private set; }

        /// <summary>
        /// An online connection maps to VolatileAPIConnection when connectionIsVolatile is set and
        /// to Online otherwise; an offline one always maps to Offline.
        /// </summary>
        public OnlineMonitorEventArgs(bool isOnline, bool connectionIsVolatile = false) : this(isOnline ? connectionIsVolatile ? OnlineStatus.VolatileAPIConnection : OnlineStatus.Online : OnlineStatus.Offline) { }
        public OnlineMonitorEventArgs(OnlineStatus status)
        {
            Status = status;
            IsOnline = (Status == OnlineStatus.Online || Status == OnlineStatus.VolatileAPIConnection);
        }
    }
}
