using Syrivan.Smart.Common;
using Xunit;

namespace Syrivan.Tests.Common
{
    public class ConcurrentLimitedQueueTests
    {
        [Fact]
        public void KeepsTheNewestItems()
        {
            var queue = new ConcurrentLimitedQueue<int>(3);

            for (int i = 1; i <= 5; i++)
            {
                queue.Enqueue(i);
            }

            Assert.Equal(new[] { 3, 4, 5 }, queue.ToArray());
        }
    }
}
