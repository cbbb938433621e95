/*
 * Tests which addresses LocalReceiver treats as local and which lines in its devices file count as
 * paired devices. They also check that PrinterDiscovery.ProbePort sees only an open listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
namespace Galvebex.Tests
{
    public class ReceiverTests
    {
        [Theory]
        [InlineData("10.20.30.40", true), InlineData("172.16.0.1", true), InlineData("172.31.255.254", true), InlineData("192.168.1.20", true), InlineData("169.254.7.8", true)]
        [InlineData("172.15.0.1", false), InlineData("172.32.0.1", false), InlineData("8.8.8.8", false), InlineData("127.0.0.1", false), InlineData("fe80::1", false)]
        public void OnlyPrivateAndLinkLocalAddressesAreLocal(string address, bool local) { Assert.Equal(local, LocalReceiver.IsLocal(IPAddress.Parse(address))); }

        [Fact]
        public void OnlyExactDeviceLinesCount()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var devices = Path.Combine(folder, "devices");
                // A missing devices file means no devices.
                Assert.False(new LocalReceiver(folder, _ => { }).HasDevices);
                // Each line breaks one rule: uppercase, 63 or 65 characters, a non-hex digit, a
                // trailing space, or empty.
                File.WriteAllLines(devices, new[] { new string('A', 64), new string('a', 63), new string('a', 65), new string('g', 64), new string('a', 64) + " ", "" });
                Assert.False(new LocalReceiver(folder, _ => { }).HasDevices);
                // A single line of exactly 64 lowercase hex digits is enough, even after the bad
                // lines.
                File.AppendAllText(devices, new string('0', 32) + new string('f', 32) + "\n");
                Assert.True(new LocalReceiver(folder, _ => { }).HasDevices);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void ProbePortFindsAListenerAndNothingElse()
        {
            // Port 0 lets the system pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try { Assert.True(PrinterDiscovery.ProbePort("127.0.0.1", port)); }
            finally { listener.Stop(); }
            // Once the listener stops, the same port is no longer found.
            Assert.False(PrinterDiscovery.ProbePort("127.0.0.1", port));
        }
    }
}
