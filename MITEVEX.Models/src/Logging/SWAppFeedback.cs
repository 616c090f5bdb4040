/*
 * Captures one application feedback message with its log level, exchange and optional sender,
 * stamped with local time at construction; all values stay fixed after creation.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Logging
{
    public class SWAppFeedback
    {
        public SWAppFeedback(
            string message,
            LoggerLevel logLevel,
            ExchangeName exchangeName,
            object? sender = null)
        {
            LogLevel = logLevel;
            ExchangeName = exchangeName;
            Message = message;
            Sender = sender;
            TimeStamp = DateTime.Now;
        }

        public LoggerLevel LogLevel { get; }
        public ExchangeName ExchangeName { get; }
        public string Message { get; }
        public object? Sender { get; }
        public DateTime TimeStamp { get; }
    }
}
