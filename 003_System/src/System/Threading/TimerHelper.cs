/*
 * Wraps System.Threading.Timer as a one-shot timer: the period is always Timeout.Infinite, so the
 * callback fires once per Set, and Stop disarms the timer without disposing it.
 */
using System.Threading;

namespace System.Threading
{
    public static class TimerHelper
    {
        public static Timer GetTimer(TimerCallback timerCallback, int dueTime)
        {
            return new Timer(timerCallback, null, dueTime, Timeout.Infinite);
        }

        public static void Set(this Timer timer, int dueTime)
        {
            timer.Change(dueTime, Timeout.Infinite);
        }

        public static void Stop(this Timer timer)
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
