/*
 * Tests WebServiceCheckConnectionRequest, which asks a status function and calls back only when
 * the status code changes, and WebServiceCheckConnectionHelper.Instance, a shared helper that runs
 * such requests on its own in rounds. The first two tests drive UpdateStatus directly; the last
 * one waits on the helper's own timing.
 */
using System;
using System.Net;
using System.Threading;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS.ServerAdmin;
using Xunit;

namespace Backend.Tests.ServerAdmin
{
    public class ConnectionCheckTests
    {
        [Fact]
        public void ChangedStatusCallsBackOnce()
        {
            var calls = 0;
            var code = WebServerStatus.StatusCode.Started;
            // The lambda captures code, so changing it below changes what the next update sees.
            var request = new WebServiceCheckConnectionRequest("url", () => new WebServerStatus { Code = code }, r => calls++);

            // The first update counts as a change; repeating the same code returns false and does
            // not call back.
            Assert.True(request.UpdateStatus());
            Assert.False(request.UpdateStatus());
            Assert.Equal(1, calls);

            code = WebServerStatus.StatusCode.Stopped;
            Assert.True(request.UpdateStatus());
            Assert.Equal(WebServerStatus.StatusCode.Stopped, request.Result.Code);
            Assert.Equal(2, calls);
        }

        [Fact]
        public void ExceptionsBecomeNoConnectionWithTheirMessage()
        {
            var calls = 0;
            Exception error = new WebException("refused");
            // The lambda captures error, so reassigning it changes what gets thrown.
            var request = new WebServiceCheckConnectionRequest("url", () => throw error, r => calls++);

            Assert.True(request.UpdateStatus());
            Assert.Equal(WebServerStatus.StatusCode.NoConnection, request.Result.Code);
            Assert.Equal("refused", request.Result.ErrDescription);
            // The same failure again is no change, so the count stays at one.
            Assert.False(request.UpdateStatus());
            Assert.Equal(1, calls);

            error = new InvalidOperationException("broken");
            // A null callback is accepted; any exception type, not only WebException, becomes
            // NoConnection with its message.
            request = new WebServiceCheckConnectionRequest("url", () => throw error, null);
            Assert.True(request.UpdateStatus());
            Assert.Equal(WebServerStatus.StatusCode.NoConnection, request.Result.Code);
            Assert.Equal("broken", request.Result.ErrDescription);
        }

        [Fact]
        public void HelperHandsAPendingUrlOnOnce()
        {
            var first = new ManualResetEventSlim();
            // Waits until the helper has run a first request, then sleeps so the next requests are
            // added between its rounds.
            WebServiceCheckConnectionHelper.Instance.AddRequest("first", () => { first.Set(); return new WebServerStatus(); }, null);
            Assert.True(first.Wait(TimeSpan.FromSeconds(10)));
            Thread.Sleep(500); // the helper sleeps between its rounds

            var calls = 0;
            var done = new ManualResetEventSlim();
            WebServiceCheckConnectionRequest.GetStatusFunc status = () =>
            {
                Interlocked.Increment(ref calls);
                return new WebServerStatus { Code = WebServerStatus.StatusCode.Started };
            };
            WebServiceCheckConnectionHelper.Instance.AddRequest("pending", status, r => done.Set());
            // This URL differs from the one above only in letter case.
            WebServiceCheckConnectionHelper.Instance.AddRequest("PENDING", status, r => done.Set());

            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Thread.Sleep(3500);
            // One status call over 3.5 s means the pair ran once and was not asked again in later
            // rounds.
            Assert.Equal(1, calls);
        }
    }
}
