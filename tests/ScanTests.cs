/*
 * Tests the per-device scan against loopback addresses: CheckOpenPorts with port lists in several
 * forms, and the full scan through TestHost.Scan, including a second scan of the same device once
 * it stops answering. A TcpListener opened by the test provides the only open port. The kernel's
 * ping reply is switched off and back on through /proc, which needs Linux and write access to that
 * file.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NeptusDroidLib;
using Xunit;

namespace NeptusDroidLib.Tests
{
    // Job 3: ping, port scan and name of one device
    public class ScanTests
    {
        [Fact]
        public void CheckOpenPortsFindsTheOpenPortInAListWithARange()
        {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.31"), 8081);
            listener.Start();
            try
            {
                // The list mixes a single port and a range with spaces; of 8079 to 8082, only 8081
                // has a listener, and the open-ports text is expected to start with the port
                // number followed by " (".
                NeptusDroid.PortsToScan = "8079, 8080-8082";
                NeptusDroid.Device dev = TestHost.NewDevice("127.0.0.31");
                dev.OpenPortList = new System.Collections.Generic.List<int>();
                NeptusDroid.CheckOpenPorts(dev);
                Assert.Equal(new[] { 8081 }, dev.OpenPortList);
                Assert.StartsWith("8081 (", dev.OpenPorts);
                Assert.Equal(dev.OpenPorts, TestHost.Parameter(dev, "Open Ports"));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Theory]
        [InlineData("70000")]
        [InlineData("9-3")]
        [InlineData("x")]
        [InlineData("1-2-3")]
        public void CheckOpenPortsScansNothingForAnInvalidList(string ports)
        {
            // Each bad entry (above 65535, a reversed range, not a number, two dashes) follows a
            // valid one. The whole list is expected to be dropped: no port lands in OpenPortList
            // and no Open Ports parameter is set.
            NeptusDroid.PortsToScan = "8081, " + ports;
            NeptusDroid.Device dev = TestHost.NewDevice("127.0.0.1");
            dev.OpenPortList = new System.Collections.Generic.List<int>();
            NeptusDroid.CheckOpenPorts(dev);
            Assert.Empty(dev.OpenPortList);
            Assert.Null(TestHost.Parameter(dev, "Open Ports"));
        }

        [Fact]
        public void RunThreadScansALoopbackDeviceWithOnePortOpen()
        {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.30"), 8082);
            listener.Start();
            try
            {
                NeptusDroid.PortsToScan = "8082";
                NeptusDroid.Device dev = TestHost.Scan(TestHost.NewDevice("127.0.0.30")).Device;
                // The first scan sees both ping and the open port, giving Online, ScanStatus 3,
                // ICMP listed, and the generic type "Network Device" for a device that nothing
                // else identified.
                Assert.Equal("Online", dev.Status);
                Assert.Equal(3, dev.ScanStatus);
                Assert.Contains("ICMP", dev.Protocols);
                Assert.Equal(new[] { 8082 }, dev.OpenPortList);
                Assert.Equal("Network Device", dev.DeviceType);
                Assert.False(string.IsNullOrEmpty(dev.Hostname));

                // Scanned again once it answers neither ping nor the port, it is Offline
                listener.Stop();
                // Writing 1 makes the Linux kernel ignore all echo requests, so the loopback
                // device stops answering ping.
                File.WriteAllText("/proc/sys/net/ipv4/icmp_echo_ignore_all", "1");
                TestHost.Scan(dev);
                Assert.Equal("Offline", dev.Status);
                Assert.Equal(2, dev.ScanStatus);
            }
            finally
            {
                // The setting is system-wide, so it must be restored in finally; left at 1, every
                // later ping in any test would get no reply.
                File.WriteAllText("/proc/sys/net/ipv4/icmp_echo_ignore_all", "0");
                listener.Stop();
                // DeviceThreads is static and is cleared here so this device does not carry over
                // into other tests.
                NeptusDroid.DeviceThreads.Clear();
            }
        }
    }
}
