using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Zalbevel.Tests
{
    [Collection("settings")]
    public class LicenseTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }

        [Fact]
        public void ActivationAgainstTheStandInIsRefusedAndStoresNothing()
        {
            using (var server = new Stubs.LicenseServer(FreePort()))
            {
                Settings.Shared.SetQuiet("licenseServer", server.Address);
                string err = License.Activate("  SOME-KEY  ", false).GetAwaiter().GetResult();
                Assert.Equal("bad_key", err);
                Assert.Equal(1, server.Requests);
            }
            Assert.False(License.IsPro);
            Assert.False(File.Exists(Path.Combine(Settings.Dir, "license.dat")));
        }
    }
}
