using System.Threading;

namespace Syrivan.Smart.Common
{
    /// <summary>
    /// A busy flag that lets one action in at a time; it stays entered until Leave is called.
    /// </summary>
    public class SingleTapEnforcer
    {
        private int state;

        public bool State => Volatile.Read(ref state) != 0;

        public bool TryEnter()
        {
            return Interlocked.CompareExchange(ref state, 1, 0) == 0;
        }

        public void Leave()
        {
            Interlocked.Exchange(ref state, 0);
        }
    }
}
