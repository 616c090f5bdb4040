/*
 * Signed-in user (nullable) and billing-blocked flag, with an event for user changes and a
 * callback subscription for blocked-state changes.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    public interface IBillingCredentials
    {
        IxnorenUser? SignedInUser { get; }
        bool IsBillingAccountBlocked { get; }
        event EventHandler OnSignedInUserChanged;
        void SubscribeToBillingAccountBlockedChanged(SWSubscribeType subscribeType, Func<Task> callback);
    }
}
