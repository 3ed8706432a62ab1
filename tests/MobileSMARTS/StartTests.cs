using Alnotor.MobileSMARTS;
using Xunit;

namespace Backend.Tests.MobileSMARTS
{
    public class StartTests
    {
        [Fact]
        public void CtrlCDisposesTheServiceAndStopsItsServers()
        {
            AppInstance instance;
            using (var server = new ServerProcess())
            {
                instance = server.AddInstance(AppInstanceMode.SingleServer, true, true);
                Assert.True(ServerProcess.Answers(instance, data: true));
                Assert.True(ServerProcess.Answers(instance, data: false));

                Assert.True(server.Interrupt());
            }
            Assert.False(ServerProcess.Answers(instance, data: true));
            Assert.False(ServerProcess.Answers(instance, data: false));
        }
    }
}
