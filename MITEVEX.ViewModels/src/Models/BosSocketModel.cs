/*
 * Builds a snapshot of one socket's identity and traffic status on top of the status record. The
 * socket constructor copies the identity fields once. It then passes the socket's status record to
 * the public Update, which can be called again to refresh the counters and connection flags.
 * MaximumMessageProcessDelay is read from the socket, not the status record, so later status
 * updates leave it unchanged.
 */
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Models;

public record BosSocketModel:BosSocketStatusDTO
{
    public ExchangeName Exchange { get; set; }
    public  ExchangeSite Site { get; set; }
    public  string? AccountName { get; set; }
    public  string? Name { get; set; }
    public  string? Description { get; set; }
    public  string? WsBaseUrl { get; set; }
    public int SubscriptionsSentCount { get; set; }= 0;
    public int UnSubscriptionsSentCount { get; set; }= 0;
    public double AverageMessageDelayOnQueue { get; set; }= 0;
    public int MaximumMessageProcessDelay { get; set; }= 0;

    public BosSocketModel()
    {
        
    }
    
    public BosSocketModel(IBosSocket bosSocket)
    {
      Update(bosSocket);
    }
    /// <summary>
    /// Identity fields come first, then the status copy, so one call fills the whole record.
    /// </summary>
    void Update(IBosSocket bosSocket)
    {
        SocketId = bosSocket.Id;
        Exchange=bosSocket.Exchange;
        Site=bosSocket.Site;
        AccountName=bosSocket.AccountName;
        Name = bosSocket.Name;
        Description = bosSocket.Description;
        WsBaseUrl = bosSocket.WsBaseUrl;
        MaximumMessageProcessDelay = bosSocket.MaximumMessageProcessDelay;

        Update(bosSocket.GetStatusDTO());
    }

    /// <summary>
    /// Copies every status field onto this record, overwriting the previous values; identity fields
    /// are left untouched.
    /// </summary>
    public void Update(BosSocketStatusDTO status)
    {
        MessageQueueCount = status.MessageQueueCount;
        MessagesInLastMinute = status.MessagesInLastMinute;
        DataQueueCount = status.DataQueueCount;
        DataPacketsInLastMinute = status.DataPacketsInLastMinute;
        ReConnectionCount = status.ReConnectionCount;
        IsConnected = status.IsConnected;
        IsOpen = status.IsOpen;
        IsOnline = status.IsOnline;
        IsAuthenticated = status.IsAuthenticated;
        LastMessageTimestampUTC = status.LastMessageTimestampUTC;
        Subscriptions = status.Subscriptions;
        SubscriptionsSentCount = status.SubscriptionsSentCount;
        UnSubscriptionsSentCount = status.UnSubscriptionsSentCount;
        AverageMessageDelayOnQueue = status.AverageMessageDelayOnQueue;
    }
}
