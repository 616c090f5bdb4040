/*
 * The non-generic INanny has a name and mute state: a nullable MutedUntil, a Mute call for a
 * TimeSpan, Unmute, IsMuted, and callbacks when the mute time changes. The generic form adds a
 * current status and snapshot, a history list for each and a subscription for each, with TStatus
 * bound to NannyStatus.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
    public interface INanny
    {
        string Name { get; }

        DateTime? MutedUntil { get; }


        Task Mute(TimeSpan timeToMuteFor);

        Task Unmute();

        bool IsMuted();

        /// <summary>
        /// Callbacks receive a StatusChangedDTO over a nullable DateTime.
        /// </summary>
        void SubscribeToMuteUntilUpdated(SWSubscribeType type, Func<StatusChangedDTO<DateTime?>, Task> callback);
    }

    public interface INanny<TSnapshot, TStatus> : INanny
        where TStatus : DTO.System.NannyStatus
    {
        TStatus Status { get; }

        List<TStatus> StatusHistory { get; }

        void SubscribeToStatusChanged(SWSubscribeType subscribeType, Func<StatusChangedDTO<TStatus>, Task> callback);

        TSnapshot Snapshot { get; }

        List<TSnapshot> History { get; }

        void SubscribeToDataUpdated(SWSubscribeType subscribeType, Func<TSnapshot, Task> callback);
    }
}
