/*
 * Starts one snmpd agent per loopback address, each answering from its own config file, once for
 * the test class. The tests cover NeptusDroid's SNMP reading against these agents: single OIDs,
 * subtree walks, identification of several kinds of agent, and switch port tables joined with
 * known devices by UpdateTopology. Before each test the community is set to neptus and PortsToScan
 * is emptied. Dispose clears DeviceThreads and LanSwitchList, which are static and would otherwise
 * carry devices and switch tables into the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NeptusDroidLib;
using SnmpSharpNet;
using Xunit;

namespace NeptusDroidLib.Tests
{
    // Debian's snmpd on loopback addresses, one agent a config file in tests/snmpd
    public class SnmpAgents : IDisposable
    {
        /// <summary>
        /// Each key names both the config file under tests/snmpd and the agent that tests look up.
        /// </summary>
        public static readonly Dictionary<string, string> Addresses = new Dictionary<string, string>()
        {
            { "generic", "127.0.0.20" }, { "pacom", "127.0.0.21" }, { "hikvision", "127.0.0.22" },
            { "windows", "127.0.0.23" }, { "switch", "127.0.0.24" }, { "smallswitch", "127.0.0.25" }
        };
        private readonly List<Process> agents = new List<Process>();

        public SnmpAgents()
        {
            // snmpd runs in the foreground, logs to stderr, and reads only the given config file
            // instead of the default ones. It loads no MIB files and leaves out the if-mib,
            // ifTable and ifXTable modules, so the host's own interfaces are not reported. Each
            // agent binds UDP port 161 on its own address.
            foreach (var agent in Addresses)
                agents.Add(TestHost.Start("snmpd", "-f -Le -C -c " + Path.Combine(TestHost.Repo, "tests", "snmpd", agent.Key + ".conf")
                    + " -M /dev/null -m \"\" -I -if-mib,ifTable,ifXTable udp:" + agent.Value + ":161", "NET-SNMP version", true));
        }

        public void Dispose()
        {
            TestHost.Stop(agents);
        }
    }

    // Job 3b (SNMP identification), 3g (switch tables) and 5 (topology)
    public class SnmpTests : IClassFixture<SnmpAgents>, IDisposable
    {
        public SnmpTests()
        {
            // Each test starts with the community the agents accept, so a test that switches to a
            // wrong one cannot leak it into the next test of this class.
            NeptusDroid.SnmpCommunity = "neptus";
            NeptusDroid.PortsToScan = "";
        }

        public void Dispose()
        {
            NeptusDroid.DeviceThreads.Clear();
            NeptusDroid.LanSwitchList.Clear();
        }

        /// <summary>
        /// Runs only the SNMP step on the named agent, with no ping or port scan.
        /// </summary>
        private static NeptusDroid.Device SNMPInfo(string agent)
        {
            NeptusDroid.Device dev = TestHost.NewDevice(SnmpAgents.Addresses[agent]);
            NeptusDroid.GetSNMPInfo(dev);
            return dev;
        }

        [Fact]
        public void GetSNMPInfoReadsAGenericAgent()
        {
            NeptusDroid.Device dev = SNMPInfo("generic");
            // The SNMP step alone leaves SNMP as the only protocol. Type, contact, name and
            // location come from the agent, and uptime is expected as days, hours, minutes,
            // seconds and milliseconds.
            Assert.Equal("SNMP", dev.Protocols);
            Assert.Equal("HP LaserJet M402dn", dev.DeviceType);
            Assert.Equal("it@office.example", TestHost.Parameter(dev, "SNMP Contact"));
            Assert.Equal("Office Printer", TestHost.Parameter(dev, "SNMP Name"));
            Assert.Equal("Level 2 Copy Room", TestHost.Parameter(dev, "SNMP Location"));
            Assert.Matches(@"^\d+d \d+h \d+m \d+s \d+ms$", TestHost.Parameter(dev, "Uptime"));
            Assert.Equal("001122334455", dev.MACAddress);
        }

        [Fact]
        public void GetSNMPOIDAnswersTextHexAndTheV2Exceptions()
        {
            NeptusDroid.Device dev = TestHost.NewDevice(SnmpAgents.Addresses["generic"]);
            // These are standard MIB-II and bridge OIDs. The system name comes back as text, while
            // the six-byte bridge address comes back as spaced hex. Over v2c, an unknown object
            // and a wrong instance of a known one give the two named exceptions. Over v1, which
            // has no such exception values, the same wrong instance is expected to give "Error: "
            // text.
            Assert.Equal("Office Printer", NeptusDroid.GetSNMPOID("1.3.6.1.2.1.1.5.0", dev, SnmpVersion.Ver2, "neptus"));
            Assert.Equal("00 11 22 33 44 55", NeptusDroid.GetSNMPOID("1.3.6.1.2.1.17.1.1.0", dev, SnmpVersion.Ver1, "neptus"));
            Assert.Equal("SNMP No-Such-Object", NeptusDroid.GetSNMPOID("1.3.6.1.4.1.99999.1.0", dev, SnmpVersion.Ver2, "neptus"));
            Assert.Equal("SNMP No-Such-Instance", NeptusDroid.GetSNMPOID("1.3.6.1.2.1.1.5.1", dev, SnmpVersion.Ver2, "neptus"));
            Assert.StartsWith("Error: ", NeptusDroid.GetSNMPOID("1.3.6.1.2.1.1.5.1", dev, SnmpVersion.Ver1, "neptus"));
        }

        [Fact]
        public void GetSNMPOIDListWalksOnlyTheSubtree()
        {
            NeptusDroid.Device dev = TestHost.NewDevice(SnmpAgents.Addresses["switch"]);
            // A walk of the interface-name column is expected to return just its 10 entries in
            // index order and stop at the end of that column. The v1 walk of interface speeds also
            // returns 10, with the fourth at 4294967295, the largest unsigned 32-bit value. A
            // wrong community yields an empty list rather than an error.
            List<NeptusDroid.OIDItem> names = NeptusDroid.GetSNMPOIDList("1.3.6.1.2.1.31.1.1.1.1", dev, SnmpVersion.Ver2, "neptus");
            Assert.Equal(Enumerable.Range(1, 10).Select(i => "1.3.6.1.2.1.31.1.1.1.1." + i), names.Select(o => o.OID));
            Assert.Equal("Gi0/10", names.Last().Value);
            List<NeptusDroid.OIDItem> speeds = NeptusDroid.GetSNMPOIDList("1.3.6.1.2.1.2.2.1.5", dev, SnmpVersion.Ver1, "neptus");
            Assert.Equal(10, speeds.Count);
            Assert.Equal("4294967295", speeds[3].Value);
            Assert.Empty(NeptusDroid.GetSNMPOIDList("1.3.6.1.2.1.31.1.1.1.1", dev, SnmpVersion.Ver2, "wrong"));
        }

        [Fact]
        public void GetSNMPInfoNamesAPacomControllerOverV1()
        {
            NeptusDroid.Device dev = SNMPInfo("pacom");
            // The expected type includes a trailing NUL character, so the exact match keeps it;
            // Controller ID and location come from the same agent.
            Assert.Equal("Pacom Controller 174.7.7.3\0", dev.DeviceType);
            Assert.Equal("Pacom System Number 000123", TestHost.Parameter(dev, "Controller ID"));
            Assert.Equal("Main Entrance", TestHost.Parameter(dev, "SNMP Location"));
            Assert.Contains("SNMP", dev.Protocols);
        }

        [Fact]
        public void GetSNMPInfoNamesAHikvisionAgent()
        {
            NeptusDroid.Device dev = SNMPInfo("hikvision");
            Assert.Equal("Hikvision DS-2CD2042WD-I", dev.DeviceType);
            Assert.Equal("V5.3.0", dev.Version);
            Assert.Equal("C42F90AABBCC", dev.MACAddress);
        }

        [Fact]
        public void GetSNMPInfoReadsADellWindowsServer()
        {
            // Model, service tag, RAID and power-supply values become separate parameters, with
            // two-digit numbers such as 01 and 02 telling repeated items apart.
            NeptusDroid.Device dev = SNMPInfo("windows");
            Assert.StartsWith("Hardware: Intel64", dev.DeviceType);
            Assert.Equal("PowerEdge R740", TestHost.Parameter(dev, "Server Model"));
            Assert.Equal("7XK2L13", TestHost.Parameter(dev, "Service Tag"));
            Assert.Equal("38.5 C", TestHost.Parameter(dev, "RAID Temperature"));
            Assert.Equal("1024 GB", TestHost.Parameter(dev, "RAID VDisk Capacity 01"));
            Assert.Equal("RAID 1", TestHost.Parameter(dev, "RAID VDisk Layout 01"));
            Assert.Equal("Online", TestHost.Parameter(dev, "RAID Disk Status 01"));
            Assert.Equal("Failed", TestHost.Parameter(dev, "RAID Disk Status 02"));
            Assert.Equal("OK", TestHost.Parameter(dev, "PSU Status 01"));
            Assert.Equal("AC Power Lost", TestHost.Parameter(dev, "PSU Status 02"));
        }

        [Fact]
        public void NoAgentOrAWrongCommunityLeavesSNMPOutAndTheScanGoesOn()
        {
            NeptusDroid.Device none = TestHost.NewDevice("127.0.0.29");
            // No agent listens at this address, so a single read is expected to end in "Error: "
            // text.
            Assert.StartsWith("Error: ", NeptusDroid.GetSNMPOID("1.3.6.1.2.1.1.1.0", none, SnmpVersion.Ver2, "neptus"));

            NeptusDroid.SnmpCommunity = "wrong";
            // With a community the agent rejects, the full scan still finishes with ScanStatus 3
            // but without SNMP, and the type falls back to the generic Network Device.
            NeptusDroid.Device dev = TestHost.Scan(TestHost.NewDevice(SnmpAgents.Addresses["generic"])).Device;
            Assert.DoesNotContain("SNMP", dev.Protocols);
            Assert.Equal(3, dev.ScanStatus);
            Assert.Equal("Network Device", dev.DeviceType);
        }

        [Fact]
        public void RunThreadTakesTheDeviceTypeFromTheAgent()
        {
            // A full scan lists ICMP before SNMP and takes the type from the agent; this agent
            // adds no switch table to LanSwitchList.
            NeptusDroid.Device dev = TestHost.Scan(TestHost.NewDevice(SnmpAgents.Addresses["generic"])).Device;
            Assert.Equal("ICMP;SNMP", dev.Protocols);
            Assert.Equal("HP LaserJet M402dn", dev.DeviceType);
            Assert.Equal("Online", dev.Status);
            Assert.Empty(NeptusDroid.LanSwitchList);
        }

        [Fact]
        public void SwitchTablesMapDevicesToSwitchPorts()
        {
            // The small switch yields no switch table. The full switch yields exactly one, with 10
            // ports and 3 MAC entries.
            NeptusDroid.Device small = SNMPInfo("smallswitch");
            NeptusDroid.GetSNMPSwitchMACTables(small);
            Assert.Empty(NeptusDroid.LanSwitchList);

            NeptusDroid.Device sw = SNMPInfo("switch");
            NeptusDroid.GetSNMPSwitchMACTables(sw);
            NeptusDroid.LANSwitch table = Assert.Single(NeptusDroid.LanSwitchList);
            Assert.Equal(10, table.Ports.Count);
            Assert.Equal(3, table.MACEntries.Count);
            // Port 3 carries the same MAC the generic agent reports, at 1Gb; port 4 is expected to
            // be an uplink and port 5 to be down.
            NeptusDroid.SwitchPort port3 = table.Ports.Single(o => o.PortNumber == 3);
            Assert.Equal("Normal", port3.PortType);
            Assert.Equal("001122334455", port3.DeviceMACAddress);
            Assert.Equal("1Gb", port3.PortSpeed);
            Assert.Equal("Uplink", table.Ports.Single(o => o.PortNumber == 4).PortType);
            Assert.Equal("Down", table.Ports.Single(o => o.PortNumber == 5).PortStatus);

            // UpdateTopology is given its devices through DeviceThreads, so the switch and a
            // device whose MAC matches port 3 are added first.
            NeptusDroid.Device camera = TestHost.NewDevice("127.0.0.26");
            camera.MACAddress = "001122334455";
            NeptusDroid.DeviceThreads.Add(new NeptusDroid.DeviceThread() { Device = sw });
            NeptusDroid.DeviceThreads.Add(new NeptusDroid.DeviceThread() { Device = camera });
            NeptusDroid.UpdateTopology();
            // The matched device gets the switch address and port name, and the switch gets
            // per-port parameters with two-digit numbers. Port 4 holds the other two of the three
            // MAC entries, so it shows a count instead of one device. The switch reports 4 of its
            // 10 ports up, and port 4's speed stays in raw bits per second while port 3 shows as
            // 1Gb.
            Assert.Equal("127.0.0.24 : Gi0/3", camera.SwitchIPAndPort);
            Assert.Equal("Gi0/3", TestHost.Parameter(sw, "Port Name 03"));
            Assert.Equal("Up", TestHost.Parameter(sw, "Port Status 03"));
            Assert.Equal("001122334455 : 127.0.0.26 :", TestHost.Parameter(sw, "Port Device Info 03"));
            Assert.Equal("<2 MACs Connected>", TestHost.Parameter(sw, "Port Device Info 04"));
            Assert.Equal("4 up of 10 total", TestHost.Parameter(sw, "Port Count"));
            Assert.Equal("4294967295b/s", TestHost.Parameter(sw, "Port Speed 04"));
            // Port 3's counters grow 100 Kb/s by the clock in whole seconds: both readings must lie seconds apart
            Assert.InRange(int.Parse(TestHost.Parameter(sw, "Port In 03").Replace(" Kb/s", "")), 80, 130);
            Assert.InRange(int.Parse(TestHost.Parameter(sw, "Port Out 03").Replace(" Kb/s", "")), 80, 130);
        }
    }
}
