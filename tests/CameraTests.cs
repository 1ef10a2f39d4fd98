/*
 * Runs a set of camera processes on loopback addresses once for the whole test class and scans
 * them through TestHost and NeptusDroid's static API. The tests check device type, version, MAC
 * address, protocols, parameters and snapshot images. NeptusDroid keeps its settings and device
 * list in static state, so each test's constructor sets the ports, SNMP community and options it
 * needs, and Dispose resets Options and clears DeviceThreads before the next test. Most tests run
 * a full scan through Scan with credentials, while two call GetHTTPInfo or GetONVIFInfo directly
 * to test that one step alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NeptusDroidLib;
using Xunit;

namespace NeptusDroidLib.Tests
{
    // The camera stand-in on loopback addresses, one a data file in stubs/Camera
    public class Cameras : IDisposable
    {
        /// <summary>
        /// Each key is also the name of the data file under stubs/Camera that is passed to the
        /// process listening on that address, and tests look addresses up by these keys.
        /// </summary>
        public static readonly Dictionary<string, string> Addresses = new Dictionary<string, string>()
        {
            { "axis", "127.0.0.10" }, { "hikvision", "127.0.0.11" }, { "sony", "127.0.0.12" }, { "arecont", "127.0.0.13" },
            { "dahua", "127.0.0.14" }, { "router", "127.0.0.15" }, { "onvif", "127.0.0.16" }, { "nvr", "127.0.0.17" }
        };
        private readonly List<Process> cameras = new List<Process>();

        /// <summary>
        /// Each process is started with mono from the test output directory, and gets its address
        /// and the path of its data file as arguments.
        /// </summary>
        public Cameras()
        {
            foreach (var camera in Addresses)
                cameras.Add(TestHost.Start("mono", AppDomain.CurrentDomain.BaseDirectory + "Camera.exe " + camera.Value + " " + Path.Combine(TestHost.Stubs, "Camera", camera.Key + ".txt"), "listening"));
        }

        public void Dispose()
        {
            TestHost.Stop(cameras);
        }
    }

    // Job 3a (web page and camera identification), 3c (ONVIF) and 3d (Server header)
    public class CameraTests : IClassFixture<Cameras>, IDisposable
    {
        public CameraTests()
        {
            NeptusDroid.PortsToScan = "80";
            NeptusDroid.SnmpCommunity = "public";
            NeptusDroid.Options = "I";
        }

        public void Dispose()
        {
            // Options is static and shared by every test class, so it is emptied here rather than
            // left at I.
            NeptusDroid.Options = "";
            NeptusDroid.DeviceThreads.Clear();
        }

        /// <summary>
        /// Runs the full scan on the named camera's address with the given credentials and returns
        /// the scanned device.
        /// </summary>
        private static NeptusDroid.Device Scan(string camera, string username, string password)
        {
            return TestHost.Scan(TestHost.NewDevice(Cameras.Addresses[camera], username, password)).Device;
        }

        /// <summary>
        /// Each row pairs a camera with its credentials, the expected type, version and MAC, and
        /// one parameter whose value must start with the given text. The last row expects no
        /// version or MAC, and only an Open Ports value beginning with "80 (". Every row also
        /// expects HTTP but not ONVIF among the protocols, and exactly one image equal to
        /// stubs/Camera/image.jpg.
        /// </summary>
        [Theory]
        [InlineData("axis", "root", "axispass", "AXIS P1346 Network Camera [Boa/0.94.14rc21]", "5.40.9.2", "00408C1A2B3C", "NTP Server", "ntp.axis.example")]
        [InlineData("hikvision", "admin", "hikpass", "Hikvision DS-2CD2142FWD-I [App-webs/]", "V5.4.5", "C42F90112233", "Uptime", "25 Hours")]
        [InlineData("sony", "admin", "sonypass", "Sony Network Camera SNC-EM602R [gen5th/1.00]", "1.86.00", "080046ABCDEF", "Serial Number", "1234567")]
        [InlineData("arecont", "admin", "arepass", "Arecont VisionAV2115DN [Arecont-Web/1.0]", "65175", "001A07112233", "MaxSensorWidth", "1920")]
        [InlineData("dahua", "admin", "dahuapass", "Dahua [DH-Web/1.0]", null, null, "Open Ports", "80 (")]
        public void RunThreadIdentifiesACameraOverHTTP(string camera, string username, string password, string type, string version, string mac, string parameter, string value)
        {
            NeptusDroid.Device dev = Scan(camera, username, password);
            Assert.Equal(type, dev.DeviceType);
            Assert.Equal(version, dev.Version);
            Assert.Equal(mac, dev.MACAddress);
            Assert.StartsWith(value, TestHost.Parameter(dev, parameter));
            Assert.Contains("HTTP", dev.Protocols);
            Assert.DoesNotContain("ONVIF", dev.Protocols);
            byte[] image = Assert.Single(dev.DeviceImages).Image;
            Assert.Equal(File.ReadAllBytes(Path.Combine(TestHost.Stubs, "Camera", "image.jpg")), image);
        }

        [Fact]
        public void AxisParametersAndNoImageWithoutOptionI()
        {
            NeptusDroid.Options = "";
            NeptusDroid.Device dev = Scan("axis", "root", "axispass");
            Assert.Equal("2048x1536,1920x1080,1280x720", TestHost.Parameter(dev, "Resolutions"));
            Assert.Equal("yes", TestHost.Parameter(dev, "SNMP Enabled"));
            Assert.Empty(dev.DeviceImages);
        }

        [Fact]
        public void AWrongPasswordIsReported()
        {
            NeptusDroid.Device dev = Scan("axis", "root", "wrong");
            // The warning carries the length of the encoded password, not the password itself.
            // Encode of the 5-character "wrong" gives 72 + 2 × 5 + 72 = 154 characters (the length
            // rule HelperTests checks), so the expected text is "Login Incorrect for root (154)".
            // Without a login the type is shorter and has no model, and no version is read.
            Assert.Equal("Login Incorrect for root (" + NeptusDroid.Encode("wrong").Length + ")", TestHost.Parameter(dev, "HTTP Warning"));
            Assert.Equal("AXIS [Boa/0.94.14rc21]", dev.DeviceType);
            Assert.Null(dev.Version);
        }

        [Fact]
        public void APageTitleNamesTheDeviceAndALongPageIsNoCamera()
        {
            // GetHTTPInfo is called alone on port 80, so the type comes only from the page title,
            // without the Server header that a full scan of the same address appends.
            NeptusDroid.Device dev = TestHost.NewDevice(Cameras.Addresses["onvif"]);
            NeptusDroid.GetHTTPInfo(dev, 80);
            Assert.Equal("Acme Camera", dev.DeviceType);

            dev = TestHost.NewDevice(Cameras.Addresses["nvr"]);
            NeptusDroid.GetHTTPInfo(dev, 80);
            Assert.Equal("Acme NVR", dev.DeviceType);

            // A full scan of the router still names it by title and Server header, but its long
            // page keeps HTTP out of Protocols. Splitting on ';' makes only a whole HTTP entry
            // count.
            dev = Scan("router", "", "");
            Assert.Equal("Router Admin [Router-Web/2.0]", dev.DeviceType);
            Assert.DoesNotContain("HTTP", dev.Protocols.Split(';'));
        }

        [Fact]
        public void GetONVIFInfoIdentifiesAnONVIFCamera()
        {
            NeptusDroid.Device dev = TestHost.NewDevice(Cameras.Addresses["onvif"], "admin", "onvifpass");
            // Only the ONVIF step runs. It is expected to fill in the model, version, serial,
            // hardware ID, manufacturer, hostname, the device clock as GMT0 text, the MAC, the
            // snapshot URI and the snapshot itself, with ONVIF listed before HTTP.
            NeptusDroid.GetONVIFInfo(dev);
            Assert.Equal("AV-2000", dev.DeviceType);
            Assert.Equal("AV-2000", dev.Model);
            Assert.Equal("2.1.7", dev.Version);
            Assert.Equal("SN123456", dev.SerialNumber);
            Assert.Equal("HW-2000", dev.HardwareID);
            Assert.Equal("Acme Vision", TestHost.Parameter(dev, "ONVIF Manufacturer"));
            Assert.Equal("acme-cam", TestHost.Parameter(dev, "ONVIF Hostname"));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[GMT0\]$", TestHost.Parameter(dev, "DateTime"));
            Assert.Equal("00408CAABBCC", dev.MACAddress);
            Assert.Equal("ONVIF;HTTP", dev.Protocols);
            Assert.Equal("http://127.0.0.16/onvif/snapshot.jpg", TestHost.Parameter(dev, "ONVIF Media URI"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(TestHost.Stubs, "Camera", "image.jpg")), Assert.Single(dev.DeviceImages).Image);
        }

        [Fact]
        public void AWrongONVIFPasswordLeavesONVIFOutAndTheScanGoesOn()
        {
            // With a rejected ONVIF login the scan carries on through HTTP. The type is the title
            // plus the Server header, ONVIF is absent, and ScanStatus ends at 3, the same value a
            // finished online scan reaches in ScanTests.
            NeptusDroid.Device dev = Scan("onvif", "admin", "wrong");
            Assert.DoesNotContain("ONVIF", dev.Protocols);
            Assert.Equal("Acme Camera [ONVIF-Camera/1.0]", dev.DeviceType);
            Assert.Equal(3, dev.ScanStatus);
        }
    }
}
