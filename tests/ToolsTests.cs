using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NeptusDroidLib;
using Xunit;

namespace NeptusDroidLib.Tests
{
    // Jobs 3f (qwinsta), 4 (ARP) and 7 (commands and restart), with the stand-ins of stubs/ first on PATH
    public class ToolsTests : IDisposable
    {
        /// <summary>
        /// xUnit calls this after each test, so a later test never sees devices or an ARP table
        /// left behind by an earlier one.
        /// </summary>
        public void Dispose()
        {
            NeptusDroid.DeviceThreads.Clear();
            Environment.SetEnvironmentVariable("ARP_TABLE", null);
        }

        [Fact]
        public void GetARPInfoReadsADynamicEntryOnly()
        {
            // GetARPInfo parses this text; only the first row's dynamic entry should yield a MAC,
            // with dashes stripped and letters upper-cased.
            NeptusDroid.ArpResults = "\r\nInterface: 127.0.0.1 --- 0x1\r\n  Internet Address      Physical Address      Type\r\n"
                + "  127.0.0.40            00-1a-2b-3c-4d-5e     dynamic\r\n"
                + "  127.0.0.41            00-1a-2b-3c-4d-5f     static\r\n"
                + "  127.0.0.42            00-1a-2b-3c-4d-60     dynamic\r\n";
            NeptusDroid.Device dev = TestHost.NewDevice("127.0.0.40");
            NeptusDroid.GetARPInfo(dev);
            Assert.Equal("001A2B3C4D5E", dev.MACAddress);
            Assert.Equal("ARP", dev.Protocols);

            NeptusDroid.Device other = TestHost.NewDevice("127.0.0.41");
            NeptusDroid.GetARPInfo(other);
            // The static entry leaves the MAC unset and Protocols empty.
            Assert.Null(other.MACAddress);
            Assert.Equal("", other.Protocols);

            NeptusDroid.Device absent = TestHost.NewDevice("127.0.0.43");
            NeptusDroid.GetARPInfo(absent);
            Assert.Null(absent.MACAddress);
        }

        [Fact]
        public void ReprocessARPInfoFillsTheMACOfOnlineDevicesThatHaveNone()
        {
            // Points at a table file under tests/data before ReprocessARPInfo runs.
            Environment.SetEnvironmentVariable("ARP_TABLE", Path.Combine(TestHost.Repo, "tests", "data", "arp"));
            NeptusDroid.Device online = TestHost.NewDevice("127.0.0.40");
            online.Status = "Online";
            // Same IP as the online device, so a missing MAC here shows that only Online devices
            // are filled.
            NeptusDroid.Device offline = TestHost.NewDevice("127.0.0.40");
            offline.Status = "Offline";
            NeptusDroid.DeviceThreads.Add(new NeptusDroid.DeviceThread() { Device = online });
            NeptusDroid.DeviceThreads.Add(new NeptusDroid.DeviceThread() { Device = offline });
            NeptusDroid.ReprocessARPInfo();
            Assert.Equal("001A2B3C4D5E", online.MACAddress);
            Assert.Contains("ARP", online.Protocols);
            Assert.Null(offline.MACAddress);
        }

        [Fact]
        public void GetQWinstaInfoReadsTheLoggedOnUsers()
        {
            NeptusDroid.Device dev = TestHost.NewDevice("127.0.0.1");
            NeptusDroid.GetQWinstaInfo(dev);
            Assert.Matches(@"^\S+ \(Active\)", dev.LoggedOnUsers);
            Assert.Equal(dev.LoggedOnUsers, TestHost.Parameter(dev, "Logged On Users"));
            Assert.Equal("Qwinsta", dev.Protocols);

            // 256 is outside an IPv4 octet's range; Protocols staying null shows nothing was
            // recorded.
            NeptusDroid.Device invalid = TestHost.NewDevice("127.0.0.256");
            NeptusDroid.GetQWinstaInfo(invalid);
            Assert.Null(invalid.Protocols);
        }

        [Fact]
        public void RunCMDReturnsTheOutputOrNull()
        {
            // The echo output keeps its trailing newline; a command that cannot start gives null.
            Assert.Equal("hello world\n", NeptusDroid.RunCMD("echo", "hello world"));
            Assert.Null(NeptusDroid.RunCMD("no-such-command", ""));
        }

        [Fact]
        public void RestartSystemEndsNeptusScanAndStartsNeptusSwapper()
        {
            string scan = Path.Combine(Path.GetTempPath(), "NeptusScan");
            // A copy of sleep named NeptusScan, running 60 s, is the process RestartSystem is
            // expected to end.
            File.Copy("/bin/sleep", scan, true);
            Process neptusScan = Process.Start(scan, "60");
            File.Copy(Path.Combine(TestHost.Stubs, "NeptusSwapper.exe"), NeptusDroid.AppEXEPath + "NeptusSwapper.exe", true);
            string started = NeptusDroid.AppEXEPath + "NeptusSwapper.log";
            // Deleted first, so the log can only come from a fresh start.
            File.Delete(started);

            NeptusDroid.RestartSystem();
            Assert.True(neptusScan.WaitForExit(5000));
            // Waits up to 50 × 100 ms, about 5 s.
            for (int i = 0; i < 50 && !File.Exists(started); i++)
                Thread.Sleep(100);
            Assert.Contains("NeptusSwapper started", File.ReadAllText(started));
        }
    }
}
