using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using System;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// The objective of the circular buffer is simple - a given object can't mutate in place without asking for a lock. However, memory pointers can be
    /// overwritten with non-atomic operations. If we do that with objects on the heap, which is probably what we should do, we don't need a lock.
    /// SO the plan is we keep a circular buffer of memory pointers and when an object change is requested, instead of changing it, we replace it. We always
    /// replace the next object in the buffer.
    /// There is a bit going on here because the constructor has to set up the initial memory pointers.
    /// This circular buffer can't return duplicate references to the same object. So if those pointers are too close together, those objects can still be
    /// mutated in place safely. This is fine.
    /// Another way to try and help is to set a small buffer size, we recommend about 30.
    /// </summary>
    internal class CircularBuffer
    {
        /// <summary>
        /// Slots are created on first use and then reused forever.
        /// </summary>
        private RateLimitSnapshotDTO[] _snapshots;
        private int _counter;

        public CircularBuffer(int bufferLength)
        {
            // Zero or a negative length throws, so the modulo wrap below always has at least one
            // slot.
            if (bufferLength < 1)
            {
                throw new ArgumentOutOfRangeException("bufferLength must be equal to or greater than 1");
            }

            _snapshots = new RateLimitSnapshotDTO[bufferLength];
            _counter = 0;
        }

        /// <summary>
        /// Has no locking of its own; the shown caller holds the model's semaphore. With length 50,
        /// the object returned now comes back again on the 51st call.
        /// </summary>
        public RateLimitSnapshotDTO GetPointerToNextMemoryLocation()
        {
            if(_snapshots[_counter] == null)
            {
                _snapshots[_counter] = new RateLimitSnapshotDTO();
            }

            var pointer = _snapshots[_counter];

            // Wraps back to slot 0 after the last slot.
            if (_counter < _snapshots.Length - 1)
            {
                _counter++;
                return pointer;
            }
            else
            {
                _counter = 0;
                return pointer;
            }
        }
    }
}
