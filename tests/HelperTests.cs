/*
 * Checks NeptusDroid's static helpers with no network or process: the Encrypt/Decrypt and
 * Encode/Decode round trips, replacing named parameters on a device, adding and removing protocols
 * and ports once each, and trimming or sanitising text.
 */
using System.Linq;
using NeptusDroidLib;
using Xunit;

namespace NeptusDroidLib.Tests
{
    // Jobs 8 and 10: encryption, encoding and the device and text helpers
    public class HelperTests
    {
        [Fact]
        public void EncryptAndDecryptRoundTrip()
        {
            // Non-ASCII text is used, so the round trip also covers characters outside ASCII.
            string secret = NeptusDroid.Encrypt("pässword 123");
            Assert.NotEqual("pässword 123", secret);
            Assert.Equal("pässword 123", NeptusDroid.Decrypt(secret));
        }

        [Fact]
        public void EncodeAndDecodeRoundTripAndShortTextDecodesToNothing()
        {
            string encoded = NeptusDroid.Encode("admin:Secret!");
            // The expected length is 72 characters, then two per input character, then 72 more:
            // for the 13-character "admin:Secret!" that is 72 + 26 + 72 = 170.
            Assert.Equal(72 + 2 * "admin:Secret!".Length + 72, encoded.Length);
            Assert.Equal("admin:Secret!", NeptusDroid.Decode(encoded));
            // Text shorter than the 144 characters that even an empty input encodes to, and null,
            // are both expected to decode to an empty string.
            Assert.Equal("", NeptusDroid.Decode("41424344"));
            Assert.Equal("", NeptusDroid.Decode(null));
        }

        [Fact]
        public void UpdateParameterReplacesAParameterOfTheSameName()
        {
            NeptusDroid.Device dev = TestHost.NewDevice("127.0.0.1");
            NeptusDroid.UpdateParameter(dev, "Uptime", " 1 Hours ");
            NeptusDroid.UpdateParameter(dev, "Model", null);
            // Setting Uptime again replaces the first entry and moves it after Model, so the list
            // goes [Uptime], then [Uptime, Model], then [Model, Uptime]. The null Model value
            // reads back as an empty string.
            NeptusDroid.UpdateParameter(dev, "Uptime", "2 Hours");
            Assert.Equal(new[] { "Model", "Uptime" }, dev.Parameters.Select(o => o.Name));
            Assert.Equal("2 Hours", TestHost.Parameter(dev, "Uptime"));
            Assert.Equal("", TestHost.Parameter(dev, "Model"));
        }

        [Fact]
        public void AddRemoveProtocolAndPortAddOnceAndRemove()
        {
            NeptusDroid.Device dev = TestHost.NewDevice("127.0.0.1");
            NeptusDroid.AddRemoveProtocol(dev, "ICMP", true);
            NeptusDroid.AddRemoveProtocol(dev, "HTTP", true);
            // The second HTTP add is ignored, and entries are joined with ';' in the order added;
            // the ports below follow the same rules.
            NeptusDroid.AddRemoveProtocol(dev, "HTTP", true);
            Assert.Equal("ICMP;HTTP", dev.Protocols);
            NeptusDroid.AddRemoveProtocol(dev, "ICMP", false);
            Assert.Equal("HTTP", dev.Protocols);

            NeptusDroid.AddRemovePort(dev, 80, true);
            NeptusDroid.AddRemovePort(dev, 443, true);
            NeptusDroid.AddRemovePort(dev, 80, true);
            Assert.Equal("80;443", dev.OpenPorts);
            NeptusDroid.AddRemovePort(dev, 80, false);
            Assert.Equal("443", dev.OpenPorts);
        }

        [Fact]
        public void CleanAndCleanFilenameAndRand()
        {
            Assert.Equal("ab", NeptusDroid.Clean("a\r\nb"));
            string cleaned = NeptusDroid.Clean(new string('x', 501));
            // Text over 500 characters is cut and ends with "...", so 501 characters become 498;
            // exactly 500 is left whole.
            Assert.Equal(498, cleaned.Length);
            Assert.EndsWith("x...", cleaned);
            Assert.Equal(500, NeptusDroid.Clean(new string('x', 500)).Length);
            Assert.Equal("a-b-c-d-e-f-g-h-i-j", NeptusDroid.CleanFilename("a\\b/c:d*e?f\"g<h>i|j"));
            // Rand(5, 7) is expected to stay within 5 to 6, so the upper bound is excluded.
            Assert.InRange(NeptusDroid.Rand(5, 7), 5, 6);
            Assert.Contains("Boom", NeptusDroid.CleanException(new System.Exception("Boom")));
        }
    }
}
