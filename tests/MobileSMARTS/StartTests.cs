/*
 * Runs a server of its own for each case, adds an instance with both servers running, stops the
 * process by signal, and checks that both servers stop with it.
 */
using Alnotor.MobileSMARTS;
using Xunit;

namespace Backend.Tests.MobileSMARTS
{
    public class StartTests
    {
        /// <summary>The console start stopped by Ctrl+C, and the service under mono-service (RunAsService) stopped by SIGTERM.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StoppingDisposesTheServiceAndStopsItsServers(bool asService)
        {
            AppInstance instance;
            using (var server = new ServerProcess(asService))
            {
                server.Client.Ping();
                instance = server.AddInstance(AppInstanceMode.SingleServer, true, true);
                Assert.True(ServerProcess.Answers(instance, data: true));
                Assert.True(ServerProcess.Answers(instance, data: false));

                // True only if the process ended by itself with code 0 within 60 s; Dispose then
                // skips the kill and only restores the settings file.
                Assert.True(server.Interrupt());
            }
            // Checked after the process is gone.
            Assert.False(ServerProcess.Answers(instance, data: true));
            Assert.False(ServerProcess.Answers(instance, data: false));
        }
    }
}
