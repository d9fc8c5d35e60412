/*
 * These tests point the licence client at a local stub or an empty port through the
 * "licenseServer" setting. They check that activation, recheck and deactivate leave the free
 * version and no license.dat whenever the server refuses, cannot be reached or the stored answer
 * fails. The "settings" collection keeps these tests from running alongside the other classes that
 * change the shared settings.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Zalbevel.Tests
{
    [Collection("settings")]
    public class LicenseTests
    {
        /// <summary>
        /// Binding port 0 makes the system pick a free port. Stopping the listener right away
        /// leaves nothing listening there, so a test that does not start the stub on it gets a
        /// refused connection.
        /// </summary>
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
                // The key is padded with spaces. The stub refuses it with "bad_key" after exactly
                // one request.
                string err = License.Activate("  SOME-KEY  ", false).GetAwaiter().GetResult();
                Assert.Equal("bad_key", err);
                Assert.Equal(1, server.Requests);
            }
            // This is checked after the stub is disposed: a refused key turns nothing on and
            // writes no file.
            Assert.False(License.IsPro);
            Assert.False(File.Exists(Path.Combine(Settings.Dir, "license.dat")));
        }
    
        [Fact]
        public void ActivationWithNoServerListeningReportsNoConnection()
        {
            Settings.Shared.SetQuiet("licenseServer", "http://127.0.0.1:" + FreePort());
            string err = License.Activate("KEY", false).GetAwaiter().GetResult();
            Assert.NotNull(err);
            // The error for an unreachable server must not be one of the server's own refusals.
            Assert.DoesNotContain(err, new[] { "bad_key", "revoked" });
            Assert.False(err.StartsWith("limit"));
            Assert.False(License.IsPro);
        }

        [Fact]
        public void AStoredAnswerThatDoesNotVerifyLeavesTheFreeVersion()
        {
            // The file holds a base64 JSON payload on one line and 64 bytes on the next. The test
            // expects these 64 bytes to fail verification.
            string payload = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"key\":\"K\",\"owner\":\"Me\",\"device\":\"x\"}"));
            File.WriteAllText(Path.Combine(Settings.Dir, "license.dat"), payload + "\n" + System.Convert.ToBase64String(new byte[64]));
            License.Load();
            Assert.False(License.IsPro);
            // Loading a file that fails verification also leaves the owner empty, not "Me".
            Assert.Equal("", License.Owner);
            using (var server = new Stubs.LicenseServer(FreePort()))
            {
                Settings.Shared.SetQuiet("licenseServer", server.Address);
                // Recheck against the refusing stub returns false and deletes the stored file.
                Assert.False(License.Recheck().GetAwaiter().GetResult());
                Assert.False(File.Exists(Path.Combine(Settings.Dir, "license.dat")));
            }
        }

        [Fact]
        public void DeactivateLeavesTheFreeVersionAndNeverThrows()
        {
            File.WriteAllText(Path.Combine(Settings.Dir, "license.dat"), "garbage");
            Settings.Shared.SetQuiet("licenseServer", "http://127.0.0.1:" + FreePort());
            License.Deactivate();
            Assert.False(License.IsPro);
            Assert.False(File.Exists(Path.Combine(Settings.Dir, "license.dat")));
            // StatPing is called with nothing listening. The test passes only if it does not
            // throw.
            License.StatPing();
        }
    }
}
