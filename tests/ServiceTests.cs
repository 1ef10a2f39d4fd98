/*
 * Starts a local web service process on port 18080 once per test class, serving tests/data, and
 * tests NeptusDroid's HTTP helpers against it. SendJSONString goes to the NeptusWebURL that
 * InitSystem reads from NeptusDroid.ini, so tests rewrite that line through PointAt and reload.
 * The constructor saves the file, and Dispose writes it back and reloads, so each test starts from
 * the saved URL. The plain HTTP helpers are given full URLs instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NeptusDroidLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NeptusDroidLib.Tests
{
    // The Neptus web service stand-in on localhost, serving the files of tests/data
    public class NeptusWebService : IDisposable
    {
        public const int Port = 18080;
        /// <summary>
        /// The process starts when xUnit builds the fixture, which happens once for the test class,
        /// because this field initializer runs then.
        /// </summary>
        private readonly Process service = TestHost.Start("mono", AppDomain.CurrentDomain.BaseDirectory + "NeptusWeb.exe " + Port + " " + Path.Combine(TestHost.Repo, "tests", "data"), "stand-in");

        public void Dispose()
        {
            TestHost.Stop(new[] { service });
        }
    }

    // Job 6: the Neptus web service and plain HTTP, with NeptusWebURL from NeptusDroid.ini
    public class ServiceTests : IClassFixture<NeptusWebService>, IDisposable
    {
        private readonly string ini = NeptusDroid.AppConfigPath + "NeptusDroid.ini";
        private readonly string saved;
        private readonly string url = "http://localhost:" + NeptusWebService.Port + "/";

        public ServiceTests()
        {
            // InitSystem runs first so the ini file exists before it is read and saved.
            NeptusDroid.InitSystem();
            saved = File.ReadAllText(ini);
        }

        public void Dispose()
        {
            File.WriteAllText(ini, saved);
            NeptusDroid.InitSystem();
        }

        private void PointAt(string neptusWebURL)
        {
            // Only the line starting with "NeptusWebURL: " is replaced and every other setting
            // stays; InitSystem is rerun so the new URL is read in.
            File.WriteAllLines(ini, File.ReadAllLines(ini).Select(o => o.StartsWith("NeptusWebURL: ") ? "NeptusWebURL: " + neptusWebURL : o));
            NeptusDroid.InitSystem();
        }

        [Fact]
        public void SendJSONStringReturnsTheAnswerOfTheWebService()
        {
            PointAt(url + "NeptusWeb/RESTService.svc/");
            // The test expects the answer to carry the same DroidID and device numbers as the
            // request.
            string answer = NeptusDroid.SendJSONString("UpdateDroid", "{\"DroidID\": \"" + NeptusDroid.DroidID + "\", \"Devices\": [1, 2]}");
            JObject json = JObject.Parse(answer);
            Assert.Equal(NeptusDroid.DroidID, (string)json["DroidID"]);
            Assert.Equal(new[] { 1, 2 }, json["Devices"].Select(o => (int)o));
        }

        [Fact]
        public void SendJSONStringGivesAnErrorAfterItsRetriesWhenNothingAnswers()
        {
            // Nothing listens on port 1, so every attempt fails. The call is expected to return
            // text starting with "Error: " rather than throw, and only after at least 9 seconds
            // have passed.
            PointAt("http://localhost:1/NeptusWeb/RESTService.svc/");
            DateTime start = DateTime.Now;
            Assert.StartsWith("Error: ", NeptusDroid.SendJSONString("UpdateDroid", "{}"));
            Assert.True(DateTime.Now.Subtract(start).TotalSeconds >= 9);
        }

        [Fact]
        public void SendHTTPPOSTRequestAndSendHTTPRequest()
        {
            string answer = NeptusDroid.SendHTTPPOSTRequest(url + "Upload", new NameValueCollection() { { "DroidID", "abc" }, { "Note", "a b&c" } });
            // The space and ampersand in "a b&c" must survive form encoding and come back as sent,
            // with one field per line.
            Assert.Equal("DroidID=abc\nNote=a b&c", answer);
            string data = Path.Combine(TestHost.Repo, "tests", "data");
            Assert.Equal(File.ReadAllText(Path.Combine(data, "arp")), NeptusDroid.SendHTTPRequest(url + "arp"));
            // With true as the second argument, the body is expected back as Base64 text of the
            // raw bytes.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(data, "image.jpg"))), NeptusDroid.SendHTTPRequest(url + "image.jpg", true));
            Assert.StartsWith("Error: ", NeptusDroid.SendHTTPRequest(url + "missing.txt"));
        }
    }
}
