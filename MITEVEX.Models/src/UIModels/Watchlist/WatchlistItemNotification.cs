/*
 * Specializes the generic SWNotification for WatchlistItem payloads, adding no members.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.UIModels.Watchlist
{
    public class WatchlistItemNotification : SWNotification<WatchlistItem>
    {

    }
}
