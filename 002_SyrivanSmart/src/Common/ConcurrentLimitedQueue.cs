using System.Collections.Concurrent;

namespace Syrivan.Smart.Common
{
    /// <summary>
    /// A thread-safe queue that keeps only the newest items; the oldest go when the limit is passed.
    /// </summary>
    public class ConcurrentLimitedQueue<T> : ConcurrentQueue<T>
    {
        private readonly int limit;

        public ConcurrentLimitedQueue(int limit)
        {
            this.limit = limit;
        }

        public new void Enqueue(T item)
        {
            base.Enqueue(item);

            while (Count > limit && TryDequeue(out _))
            {
            }
        }
    }
}
