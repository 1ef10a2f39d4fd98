/*
 * Tests start-up and settings, the description of the local machine, and logging, through
 * NeptusDroid's statics and its NeptusDroid.ini file. The constructor runs InitSystem and saves
 * the ini, and Dispose writes the saved text back. Dispose does not reset statics, so each test
 * puts back the statics it changes. Restart clears DroidID and ProxyServer and sets FirstStart
 * before InitSystem, so the values checked afterwards must come from the file, or from a new file
 * if it was deleted.
 */
using System;
using System.IO;
using System.Linq;
using NeptusDroidLib;
using Xunit;

namespace NeptusDroidLib.Tests
{
    // Job 1 (start and settings), 2 (this machine) and 9 (logging)
    public class SettingsTests : IDisposable
    {
        private readonly string ini = NeptusDroid.AppConfigPath + "NeptusDroid.ini";
        private readonly string saved;

        public SettingsTests()
        {
            NeptusDroid.InitSystem();
            saved = File.ReadAllText(ini);
        }

        public void Dispose()
        {
            File.WriteAllText(ini, saved);
        }

        private static void Restart()
        {
            // Clearing these before InitSystem ensures a value seen afterwards can only have been
            // loaded or created by that call.
            NeptusDroid.DroidID = "";
            NeptusDroid.ProxyServer = "";
            NeptusDroid.FirstStart = true;
            NeptusDroid.InitSystem();
        }

        [Fact]
        public void InitSystemWritesANewIniAndReadsItBack()
        {
            // Deleting the whole config directory leaves InitSystem with no ini. It is expected to
            // create one whose first line holds the new 32-character DroidID.
            Directory.Delete(NeptusDroid.AppConfigPath, true);
            Restart();
            string id = NeptusDroid.DroidID;
            Assert.Equal(32, id.Length);
            Assert.StartsWith("DroidID: " + id, File.ReadAllText(ini));
            Assert.NotEmpty(NeptusDroid.LocalIPs);
            Assert.False(string.IsNullOrEmpty(NeptusDroid.Hostname));

            // An unchanged DroidID after the second restart shows it was read from the file and
            // not made anew. ProxyServer is cleared at the end because Dispose only restores the
            // file.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("ProxyServer: ", "ProxyServer: proxy.example"));
            Restart();
            Assert.Equal(id, NeptusDroid.DroidID);
            Assert.Equal("proxy.example", NeptusDroid.ProxyServer);
            Assert.Contains("NeptusWebURL: " + NeptusDroid.NeptusWebURL, File.ReadAllLines(ini));
            NeptusDroid.ProxyServer = "";
        }

        [Fact]
        public void InitSystemRewritesTheOldNeptusWebURL()
        {
            // An ini that still has the older NeptusDroidWeb path is expected to be rewritten to
            // NeptusWeb, both in memory and in the file, while the DroidID is kept and ProxyPort
            // 8080 is read.
            File.WriteAllLines(ini, new[] { "DroidID: 0123456789abcdef0123456789abcdef", "DebugIPs: ", "ProxyServer: ", "ProxyPort: 8080", "ProxyUsername: ", "ProxyPassword: ",
                "NeptusWebURL: https://old.example/NeptusDroidWeb/RESTService.svc/" });
            Restart();
            Assert.Equal("https://old.example/NeptusWeb/RESTService.svc/", NeptusDroid.NeptusWebURL);
            Assert.Equal(8080, NeptusDroid.ProxyPort);
            string[] lines = File.ReadAllLines(ini);
            Assert.Contains("NeptusWebURL: https://old.example/NeptusWeb/RESTService.svc/", lines);
            Assert.Contains("DroidID: 0123456789abcdef0123456789abcdef", lines);
            // ProxyPort and NeptusWebURL are static and this test changed them, so they are set
            // back by hand.
            NeptusDroid.ProxyPort = 80;
            NeptusDroid.NeptusWebURL = "https://www.cloud.example/NeptusWeb/RESTService.svc/";
        }

        [Fact]
        public void LogToDiskAppendsAndDebugLogsOnlyForDebugIPs()
        {
            string log = NeptusDroid.AppLogPath + "NeptusDroid.log";
            // The log is appended to across runs, so a fresh Guid marks this run's lines and
            // exactly two of them are expected.
            string mark = Guid.NewGuid().ToString();
            NeptusDroid.LogToDisk("first " + mark);
            NeptusDroid.LogToDisk("second " + mark);
            Assert.Equal(2, File.ReadAllLines(log).Count(o => o.Contains(mark)));

            // DebugIPs is written straight into the ini with no InitSystem call, and
            // LogDebugIPToDisk is expected to honour it at once. An address in the list gets its
            // own log file named after the IP, and an address outside it does not.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("DebugIPs: ", "DebugIPs: 127.0.0.98; 127.0.0.99"));
            string debugLog = NeptusDroid.AppLogPath + "NeptusDroid-Debug-127.0.0.99.log";
            string otherLog = NeptusDroid.AppLogPath + "NeptusDroid-Debug-127.0.0.97.log";
            NeptusDroid.LogDebugIPToDisk("listed " + mark, TestHost.NewDevice("127.0.0.99"));
            NeptusDroid.LogDebugIPToDisk("not listed " + mark, TestHost.NewDevice("127.0.0.97"));
            Assert.Contains("listed " + mark, File.ReadAllText(debugLog));
            // The other log may exist from earlier runs, so only this run's mark is checked.
            Assert.False(File.Exists(otherLog) && File.ReadAllText(otherLog).Contains(mark));
        }

        [Fact]
        public void UpdateDTAppInfoDescribesThisMachine()
        {
            NeptusDroid.UpdateDTAppInfo();
            Assert.Equal("Neptus", NeptusDroid.DtAppInfo.AppName);
            Assert.Equal(NeptusDroid.BuildVersion, NeptusDroid.DtAppInfo.BuildVersion);
            Assert.NotNull(NeptusDroid.BuildVersion);
            Assert.Equal(string.Join("; ", NeptusDroid.LocalIPs), NeptusDroid.DtAppInfo.LocalIPAddress);
            // Set after the WMI part, which fails under Mono
            Assert.False(string.IsNullOrEmpty(NeptusDroid.DtAppInfo.Hostname));
        }

        [Fact]
        public void GetWMIInfoRecordsWhyWMIFailed()
        {
            NeptusDroid.Device dev = TestHost.NewDevice("127.0.0.1");
            NeptusDroid.GetWMIInfo(dev);
            // WMI fails under Mono, so the call is expected to record a reason other than OK in
            // WMI State and to add no protocol, leaving Protocols null.
            Assert.False(string.IsNullOrEmpty(TestHost.Parameter(dev, "WMI State")));
            Assert.NotEqual("OK", TestHost.Parameter(dev, "WMI State"));
            Assert.Null(dev.Protocols);
        }
    }
}
