using System.Threading;

namespace System.Threading
{
    public static class TimerHelper
    {
        public static Timer GetTimer(TimerCallback timerCallback, int dueTime)
        {
            return new Timer(timerCallback, null, dueTime, -1);
        }

        public static void Set(this Timer timer, int dueTime)
        {
            timer.Change(dueTime, -1);
        }

        public static void Stop(this Timer timer)
        {
            timer.Change(-1, -1);
        }
    }
}
