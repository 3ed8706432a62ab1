/*
 * Buffers events in a locked FIFO queue up to a capacity, and rejects and counts additions while
 * the buffer is full. The canAdd flag is recomputed from the queued count on each add, each
 * dequeue and each capacity change, so draining the queue reopens the buffer.
 */
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Event
{
    public class SimpleEventCollector : IEventCollector
    {
        private readonly Queue<IEvent> _queue = new Queue<IEvent>();
        private int _maxCapacity;
        private volatile bool canAdd = true;

        private volatile int _realcount = 0;

        private volatile int _rejected;

        public SimpleEventCollector()
        {
            _maxCapacity = int.MaxValue;
        }

        public SimpleEventCollector(int maxCapacity)
        {
            _maxCapacity = maxCapacity;
        }

        public int MaxCapacity
        {
            get => _maxCapacity;
            set
            {
                _maxCapacity = value;
                CheckCapacity();
            }
        }

        public bool AddEvent(IEvent evnt)
        {
            if (evnt == null)
            {
                return false;
            }

            CheckCapacity();

            if (!canAdd)
            {
                lock (_queue)
                {
                    // The rejection counter wraps back to zero when it reaches int.MaxValue.
                    _rejected++;
                    if (_rejected == int.MaxValue)
                    {
                        _rejected = 0;
                    }
                }

                return false;
            }

            lock (_queue)
            {
                _queue.Enqueue(evnt);
                _realcount++;
            }

            return true;
        }

        public IEnumerable<IEvent> GetDataToStore(int maxCount)
        {
            // A maxCount of zero means no limit, so the loop stops only when the queue is empty.
            // Records are dequeued lazily as the caller enumerates.
            for (int i = 0; maxCount == 0 || i < maxCount; i++)
            {
                IEvent dataRecord;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                        yield break;
                    dataRecord = _queue.Dequeue();
                    _realcount--;
                }
                CheckCapacity();

                yield return dataRecord;
            }
        }

        public int GetRejectedCount()
        {
            return _rejected;
        }

        private void CheckCapacity()
        {
            // With capacity 2 and two events queued, a third add is rejected. After one event is
            // dequeued, this sets canAdd back to true.
            if (_realcount >= MaxCapacity)
            {
                canAdd = false;
            }
            else
            {
                canAdd = true;
            }
        }
    }
}
