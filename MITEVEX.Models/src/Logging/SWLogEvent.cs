/*
 * Holds a log message and level, stamped with local time at construction; only the message can
 * change afterwards.
 */
namespace MITEVEX.Models.Logging
{
    public class SWLogEvent
    {
        public SWLogEvent(string message, LoggerLevel logLevel)
        {
            LogLevel = logLevel;
            Message = message;
            TimeStamp = DateTime.Now;
        }

        public LoggerLevel LogLevel { get; }
        public string Message { get; set; }
        public DateTime TimeStamp { get; }
    }
}
