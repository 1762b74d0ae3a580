using System;
using System.Threading;

namespace Kiwi.Client.Common.Utils
{
    /// <summary>
    /// An action that runs once after a delay unless it is aborted first.
    /// </summary>
    public class Delayed
    {
        private readonly Timer _timer;
        private readonly Action _action;
        private int _state; // 0 waiting, 1 ran or aborted

        private Delayed(Action action, int delayMs)
        {
            _action = action;
            _timer = new Timer(_ => Run(), null, delayMs, Timeout.Infinite);
        }

        public static Delayed Do(Action action, int delayMs)
        {
            return new Delayed(action, delayMs);
        }

        public void Abort()
        {
            if (Interlocked.Exchange(ref _state, 1) == 0)
                _timer.Dispose();
        }

        private void Run()
        {
            if (Interlocked.Exchange(ref _state, 1) != 0)
                return;
            _timer.Dispose();
            _action();
        }
    }
}
