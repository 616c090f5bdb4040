/*
 * Keeps the constructed IBosSocket instances by Guid, reports constructions and destructions, and
 * appends one exchange's socket subscription info to a StringBuilder.
 */
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.EngineModels;
using System.Text;


namespace MITEVEX.Models.Interfaces
{
    public interface IBosSocketTracker
    {
        Dictionary<Guid, IBosSocket> GetConstructedBosSockets();
        void SubscribeToBosSocketConstructedOrDestructed(SWSubscribeType subscribeType, Func<BosSocketConstructedOrDestructed, Task> callback);
        void AppendBosSocketSubscriptionInfo(StringBuilder sb, WebService.Models.ExchangeName exchangeName);
    }
}
