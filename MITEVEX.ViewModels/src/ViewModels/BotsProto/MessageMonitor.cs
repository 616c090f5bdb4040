/*
 * Counts the messages seen on one message pipe through Interlocked operations and holds a flag
 * saying whether messages are let through. ToString joins the pipe name, flag and count with "|",
 * for example "Name|True|42".
 */
using System.Threading;

namespace MITEVEX.ViewModels.ViewModels.BotsProto
{
    public class MessageMonitor
    {
        private long _messageCount;

        public MessagePipeName MessagePipeName { get; set; }
        public bool LetMessageThrough { get; set; } = true;

        public long MessageCount => Interlocked.Read(ref _messageCount);

        public void IncrementMessageCount()
        {
            // Prevent integer overflow scenarios
            var currentValue = Interlocked.Read(ref _messageCount);
            // Once the count exceeds long.MaxValue - 100, it is reset to 0, so the increment that
            // follows yields 1 instead of overflowing.
            if (currentValue > long.MaxValue - 100) // Custom buffer zone
            {
                Interlocked.Exchange(ref _messageCount, 0);
            }

            Interlocked.Increment(ref _messageCount);
        }

        public override string ToString()
        {
            return $"{MessagePipeName}{"|"}{LetMessageThrough}{"|"}{MessageCount}";
        }
    }
}
