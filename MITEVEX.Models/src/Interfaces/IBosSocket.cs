/*
 * Contract for one websocket connection to an exchange site. It covers the connection's identity,
 * base URL and status; switches for reconnection, logging and message delay; calls to connect,
 * disconnect and send raw text; and feeds for status, log lines and subscription changes.
 */
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    public interface IBosSocket
    {
        ExchangeName Exchange { get; }
        ExchangeSite Site { get; }
        Guid Id { get; }
        string? AccountName { get; }
        string? Name { get; }
        string? Description { get; }
        string WsBaseUrl { get; }
        int MaximumMessageProcessDelay { get; }
        BosSocketStatusDTO GetStatusDTO();

        // remodeling
        bool ReconnectOnFailure { get; set; }
        bool ShowMessagesInLog { get; set; }
        bool DelayMessagesToBuildUpQueue { get; set; }
        Task Connect();
        Task Disconnect();
        Task SendManualRequest(string content);
        List<string> GetLatestSocketLogMessages();
        List<BosSocketSubscriptionDTO> GetBosSocketSubscriptions();
        Task SubscribeToSocketSubscription(SWSubscribeType type, string subscriptionId);

        // remodeling pubsub
        void SubscribeToStatusChanged(SWSubscribeType subscribeType, Func<BosSocketStatusDTO, Task> callBack);
        void SubscribeToSocketLogMessage(SWSubscribeType subscribeType, Func<string, Task> callBack);
        void SubscribeToSocketSubscriptionsChanged(SWSubscribeType subscribeType, Func<List<BosSocketSubscriptionDTO>, Task> callBack);
    }
}
