/*
 * Tests the string and exception extension helpers and TimerHelper's one-shot timer.
 */
using System;
using System.Threading;
using Xunit;

namespace Backend.Tests.Core
{
    public class HelperTests
    {
        [Fact]
        public void StringComparisonsIgnoreCaseAndTreatNullAndEmpty()
        {
            Assert.True("Server".EqualsIgnoreCase("SERVER"));
            // Null equals null but not empty text, whereas EqualsNullOrEmpty treats them as equal.
            Assert.True(((string)null).EqualsIgnoreCase(null));
            Assert.False(((string)null).EqualsIgnoreCase(""));
            Assert.True(((string)null).EqualsNullOrEmpty(""));
            Assert.False("".EqualsNullOrEmpty("a"));
            Assert.True("Mobile SMARTS".ContainsIgnoreCase("smarts"));
            Assert.True("abc".Contains(null, StringComparison.Ordinal));
            // A null source contains nothing.
            Assert.False(((string)null).ContainsIgnoreCase("a"));
        }

        [Fact]
        public void LastMessageIsOfInnermostException()
        {
            var e = new Exception("outer", new Exception("middle", new Exception("inner")));
            // The message comes from the innermost exception in the InnerException chain, and a
            // null exception gives null.
            Assert.Equal("inner", e.GetLastMessage());
            Assert.Null(((Exception)null).GetLastMessage());
        }

        [Fact]
        public void TimerFiresOnceWhenSetAndNotWhenStopped()
        {
            var count = 0;
            // The callback runs once within 400 ms after the 50 ms delay, so the timer does not
            // repeat.
            var timer = TimerHelper.GetTimer(s => Interlocked.Increment(ref count), 50);
            Thread.Sleep(400);
            Assert.Equal(1, count);

            timer.Set(50);
            // A Stop right after Set cancels the pending firing.
            timer.Stop();
            Thread.Sleep(300);
            Assert.Equal(1, count);
        }
    }
}
