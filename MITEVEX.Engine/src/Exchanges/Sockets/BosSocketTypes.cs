using System.Text.Json.Serialization;
using MITEVEX.Models.DTO.Socket;

namespace MITEVEX.Engine.Exchanges.Sockets
{
    public enum BosSocketRequestType
    {
        Other,
        Ping,
        Subscribe,
        Unsubscribe,
        UnSubscribe = Unsubscribe,
        Authenticate,
    }

    /// <summary>
    /// One message a socket sends; Json is the text that goes on the wire.
    /// </summary>
    public abstract class BosSocketRequestBase
    {
        protected BosSocketRequestBase(BosSocketRequestType requestType)
        {
            RequestType = requestType;
        }

        [JsonIgnore]
        public BosSocketRequestType RequestType { get; }

        /// <summary>
        /// When the request reached the send queue; a request that waited too long is dropped.
        /// </summary>
        [JsonIgnore]
        public DateTime ArrivalTime { get; set; }

        [JsonIgnore]
        public int SendCount { get; private set; }

        [JsonIgnore]
        public abstract string Json { get; }

        public void IncrementSendCount() => SendCount++;
    }

    /// <summary>
    /// One subscription a socket keeps, with the requests that open and close it and when it was
    /// last sent, confirmed and fed.
    /// </summary>
    public class BosSocketSubscriptionBase
    {
        private bool _isActive;

        public string SubscriptionId { get; set; } = string.Empty;
        public bool IsPrivate { get; set; }
        public BosSocketRequestBase? SubscribeRequest { get; set; }
        public BosSocketRequestBase? UnSubscribeRequest { get; set; }
        public bool MarkedForUnsubscription { get; set; }
        public DateTime LastSubscriptionSentUTC { get; set; }
        public DateTime LastActivatedUTC { get; private set; }
        public DateTime LastMessageReceivedUTC { get; private set; }
        public int MessageCount { get; private set; }
        public int ReSubscriptionCount { get; private set; }
        public bool IsDirty { get; set; }

        /// <summary>
        /// Becoming active stamps LastActivatedUTC and counts a (re)subscription.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    if (value)
                    {
                        LastActivatedUTC = DateTime.UtcNow;
                        ReSubscriptionCount++;
                    }
                    IsDirty = true;
                }
            }
        }

        public void MessageNoticed()
        {
            LastMessageReceivedUTC = DateTime.UtcNow;
            MessageCount++;
            IsDirty = true;
        }

        /// <summary>
        /// True when it is not active and has not been for at least five seconds.
        /// </summary>
        public bool NotActiveFor5s() => !IsActive && LastActivatedUTC < DateTime.UtcNow.AddSeconds(-5);

        public BosSocketSubscriptionDTO GetDTO() => new()
        {
            SubscriptionId = SubscriptionId,
            IsActive = IsActive,
            IsPrivate = IsPrivate,
            MarkedForUnsubscription = MarkedForUnsubscription,
            MessageCount = MessageCount,
            ReSubscriptionCount = ReSubscriptionCount,
            LastMessageReceivedUTC = LastMessageReceivedUTC,
            LastSubscriptionSentUTC = LastSubscriptionSentUTC,
            LastActivatedUTC = LastActivatedUTC,
            SubscriptionTime = IsActive ? DateTime.UtcNow - LastActivatedUTC : TimeSpan.Zero,
            SubscribeJson = SubscribeRequest?.Json ?? string.Empty,
            UnSubscribeJson = UnSubscribeRequest?.Json ?? string.Empty,
        };
    }

    /// <summary>
    /// A socket's report on whether it is connected and how often it reconnected in the last
    /// minute.
    /// </summary>
    public class BosSocketStabilityEventArgs : EventArgs
    {
        public Guid Id { get; set; }
        public bool IsConnected { get; set; }
        public int NumberOfReconnectsInLastMinute { get; set; }
    }

    /// <summary>
    /// A received message on the processing queue, with when it arrived and when handling ended.
    /// </summary>
    public class MessageRecord
    {
        public string Message { get; set; } = string.Empty;
        public DateTime ReceiveDateTimeUTC { get; set; }
        public DateTime? CompletedDateTimeUTC { get; set; }
    }
}
