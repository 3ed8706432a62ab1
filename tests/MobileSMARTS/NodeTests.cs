/*
 * Checks when a node built by AppInstanceServerNode.CreateNode reports HasServer, using bare
 * instances that differ only in mode, print enabling and whether server settings exist.
 */
using Alnotor.MobileSMARTS;
using Alnotor.MobileSMARTS.ManagerService;
using Xunit;

namespace Backend.Tests.MobileSMARTS
{
    public class NodeTests
    {
        static bool HasServer(AppInstanceMode mode, bool print, bool withServerSettings = true)
        {
            var settings = new AppInstanceSettings { Mode = mode };
            if (withServerSettings)
                settings.ServerSettings = new AppInstanceServerSettings { PrintService = new ServiceSettings { Enabled = print } };
            return AppInstanceServerNode.CreateNode(new AppInstance { Id = "id", Name = "n", Folder = "/tmp", Settings = settings }).HasServer;
        }

        [Fact]
        public void HasServerByMode()
        {
            // SingleServer has a server even with printing off; Network has one only when printing
            // is enabled.
            Assert.True(HasServer(AppInstanceMode.SingleServer, false));
            Assert.True(HasServer(AppInstanceMode.Network, true));
            Assert.False(HasServer(AppInstanceMode.Network, false));
            // Without ServerSettings there is no server, even in SingleServer mode.
            Assert.False(HasServer(AppInstanceMode.SingleServer, true, withServerSettings: false));
        }
    }
}
