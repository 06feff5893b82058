using Syrivan.Smart.Common;
using Xunit;

namespace Syrivan.Tests.Common
{
    public class SingleTapEnforcerTests
    {
        [Fact]
        public void SecondTapIsRefusedUntilLeave()
        {
            var singleTap = new SingleTapEnforcer();

            Assert.True(singleTap.TryEnter());
            Assert.False(singleTap.TryEnter());
            Assert.True(singleTap.State);

            singleTap.Leave();

            Assert.False(singleTap.State);
            Assert.True(singleTap.TryEnter());
        }
    }
}
