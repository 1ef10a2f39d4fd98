// Stand-in for the SnmpSharpNet package, which NuGet does not serve here. It holds only the members
// that NeptusDroid calls, under the package's public names: SimpleSnmp.Get and SimpleSnmp.Walk over
// SNMP v1 and v2c (GET and GETNEXT on UDP, BER encoded), with a timeout and retries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SnmpSharpNet
{
    public enum SnmpVersion { Ver1 = 0, Ver2 = 1 }

    public class SnmpException : Exception
    {
        public SnmpException(string message) : base(message) { }
    }

    public abstract class AsnType
    {
    }

    public class Oid : AsnType
    {
        private readonly uint[] ids;
        internal Oid(string value) { ids = value.Trim('.').Split('.').Select(uint.Parse).ToArray(); }
        internal Oid(uint[] value) { ids = value; }
        internal uint[] ToArray() { return ids; }
        internal bool IsRootOf(Oid leaf) { return leaf.ids.Length > ids.Length && ids.SequenceEqual(leaf.ids.Take(ids.Length)); }
        public override string ToString() { return string.Join(".", ids); }
    }

    public class OctetString : AsnType
    {
        private readonly byte[] data;
        internal OctetString(byte[] value) { data = value; }
        // Text where every byte is printable, else the bytes in hex separated by spaces
        public override string ToString()
        {
            if (data.All(b => (b >= 0x20 && b < 0x7F) || b == '\r' || b == '\n' || b == '\t'))
                return Encoding.ASCII.GetString(data);
            return BitConverter.ToString(data).Replace("-", " ");
        }
    }

    // The other values as the agent sent them, read as text
    public class Integer32 : AsnType { internal long Value; public override string ToString() { return Value.ToString(); } }
    public class Counter32 : Integer32 { }
    public class Gauge32 : Integer32 { }
    public class Counter64 : Integer32 { }
    public class TimeTicks : Integer32
    {
        public override string ToString()
        {
            TimeSpan t = TimeSpan.FromMilliseconds(Value * 10);
            return t.Days + "d " + t.Hours + "h " + t.Minutes + "m " + t.Seconds + "s " + t.Milliseconds + "ms";
        }
    }
    public class IpAddress : AsnType { internal byte[] Value; public override string ToString() { return new IPAddress(Value).ToString(); } }
    public class Null : AsnType { public override string ToString() { return "Null"; } }
    public class NoSuchObject : AsnType { public override string ToString() { return "SNMP No-Such-Object"; } }
    public class NoSuchInstance : AsnType { public override string ToString() { return "SNMP No-Such-Instance"; } }
    public class EndOfMibView : AsnType { public override string ToString() { return "SNMP End-of-MIB-View"; } }

    public class SimpleSnmp
    {
        private readonly string peerName;
        private readonly int peerPort;
        private readonly string community;
        private static int requestId = new Random().Next(1, 100000);

        public SimpleSnmp(string peerName, int peerPort, string community, int timeout, int retry)
        {
            this.peerName = peerName;
            this.peerPort = peerPort;
            this.community = community;
            Timeout = timeout;
            Retry = retry;
            SuppressExceptions = true;
        }

        public int Timeout { get; set; }
        public int Retry { get; set; }
        public bool SuppressExceptions { get; set; }

        public Dictionary<Oid, AsnType> Get(SnmpVersion version, string[] oidList)
        {
            try
            {
                int errorStatus;
                List<KeyValuePair<Oid, AsnType>> vbs = Request(version, 0xA0, oidList.Select(o => new Oid(o)), out errorStatus);
                if (errorStatus != 0)
                    throw new SnmpException("Agent returned error status " + errorStatus);
                return vbs.ToDictionary(o => o.Key, o => o.Value);
            }
            catch (Exception) when (SuppressExceptions)
            {
                return null;
            }
        }

        // GETNEXT from rootOid until the agent answers an OID outside its subtree or the end of its MIB
        public Dictionary<Oid, AsnType> Walk(SnmpVersion version, string rootOid)
        {
            try
            {
                Oid root = new Oid(rootOid);
                Oid next = root;
                Dictionary<Oid, AsnType> result = new Dictionary<Oid, AsnType>();
                while (true)
                {
                    int errorStatus;
                    KeyValuePair<Oid, AsnType> vb = Request(version, 0xA1, new[] { next }, out errorStatus).First();
                    if (errorStatus != 0 || vb.Value is EndOfMibView || !root.IsRootOf(vb.Key))
                        return result;
                    result.Add(vb.Key, vb.Value);
                    next = vb.Key;
                }
            }
            catch (Exception) when (SuppressExceptions)
            {
                return null;
            }
        }

        private List<KeyValuePair<Oid, AsnType>> Request(SnmpVersion version, byte pduType, IEnumerable<Oid> oids, out int errorStatus)
        {
            int id = ++requestId;
            byte[] varbinds = Tlv(0x30, oids.SelectMany(o => Tlv(0x30, Tlv(0x06, EncodeOid(o.ToArray())).Concat(new byte[] { 0x05, 0x00 }).ToArray())).ToArray());
            byte[] pdu = Tlv(pduType, Tlv(0x02, EncodeInt(id)).Concat(Tlv(0x02, EncodeInt(0))).Concat(Tlv(0x02, EncodeInt(0))).Concat(varbinds).ToArray());
            byte[] message = Tlv(0x30, Tlv(0x02, EncodeInt((int)version)).Concat(Tlv(0x04, Encoding.ASCII.GetBytes(community))).Concat(pdu).ToArray());

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.ReceiveTimeout = Timeout;
                socket.Connect(new IPEndPoint(IPAddress.Parse(peerName), peerPort));
                byte[] buffer = new byte[65535];
                for (int attempt = 0; attempt <= Retry; attempt++)
                {
                    socket.Send(message);
                    DateTime until = DateTime.Now.AddMilliseconds(Timeout);
                    while (DateTime.Now < until)
                    {
                        int length;
                        try
                        {
                            length = socket.Receive(buffer);
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                        {
                            break;
                        }
                        var reader = new BerReader(buffer, length);
                        reader.Enter(0x30);
                        reader.Read(0x02);
                        reader.Read(0x04);
                        reader.Enter(0xA2);
                        if (ToLong(reader.Read(0x02)) != id)
                            continue;  // an answer to an earlier request
                        errorStatus = (int)ToLong(reader.Read(0x02));
                        reader.Read(0x02);
                        int listEnd = reader.Enter(0x30);
                        var result = new List<KeyValuePair<Oid, AsnType>>();
                        while (reader.Position < listEnd)
                        {
                            reader.Enter(0x30);
                            Oid oid = DecodeOid(reader.Read(0x06));
                            byte type;
                            byte[] value = reader.Read(out type);
                            result.Add(new KeyValuePair<Oid, AsnType>(oid, Decode(type, value)));
                        }
                        return result;
                    }
                }
            }
            throw new SnmpException("Request has reached maximum retries (no answer from " + peerName + ":" + peerPort + ")");
        }

        private static AsnType Decode(byte type, byte[] value)
        {
            switch (type)
            {
                case 0x02: return new Integer32 { Value = ToLong(value, true) };
                case 0x04: return new OctetString(value);
                case 0x06: return DecodeOid(value);
                case 0x40: return new IpAddress { Value = value };
                case 0x41: return new Counter32 { Value = ToLong(value) };
                case 0x42: return new Gauge32 { Value = ToLong(value) };
                case 0x43: return new TimeTicks { Value = ToLong(value) };
                case 0x46: return new Counter64 { Value = ToLong(value) };
                case 0x80: return new NoSuchObject();
                case 0x81: return new NoSuchInstance();
                case 0x82: return new EndOfMibView();
                default: return new Null();
            }
        }

        private static long ToLong(byte[] value, bool signed = false)
        {
            long result = signed && value.Length > 0 && value[0] >= 0x80 ? -1 : 0;
            foreach (byte b in value)
                result = (result << 8) | b;
            return result;
        }

        private static byte[] EncodeInt(int value)
        {
            List<byte> bytes = BitConverter.GetBytes(value).Reverse().ToList();
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
                bytes.RemoveAt(0);
            return bytes.ToArray();
        }

        private static byte[] EncodeOid(uint[] ids)
        {
            List<byte> bytes = new List<byte> { (byte)(ids[0] * 40 + ids[1]) };
            foreach (uint id in ids.Skip(2))
            {
                List<byte> part = new List<byte> { (byte)(id & 0x7F) };
                for (uint rest = id >> 7; rest > 0; rest >>= 7)
                    part.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                bytes.AddRange(part);
            }
            return bytes.ToArray();
        }

        private static Oid DecodeOid(byte[] value)
        {
            List<uint> ids = new List<uint> { (uint)value[0] / 40, (uint)value[0] % 40 };
            uint id = 0;
            foreach (byte b in value.Skip(1))
            {
                id = (id << 7) | (uint)(b & 0x7F);
                if (b < 0x80)
                {
                    ids.Add(id);
                    id = 0;
                }
            }
            return new Oid(ids.ToArray());
        }

        private static byte[] Tlv(byte type, byte[] value)
        {
            List<byte> bytes = new List<byte> { type };
            if (value.Length < 0x80)
                bytes.Add((byte)value.Length);
            else
                bytes.AddRange(new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length });
            bytes.AddRange(value);
            return bytes.ToArray();
        }

        // Reads BER type-length-value items in order, stepping into constructed ones
        private class BerReader
        {
            private readonly byte[] data;
            private readonly int end;
            private int pos;

            public BerReader(byte[] data, int length) { this.data = data; end = length; }

            public int Position { get { return pos; } }

            // Steps into a constructed item; returns where it ends
            public int Enter(byte type) { int length = Header(type); return pos + length; }

            public byte[] Read(byte type) { int length = Header(type); return Take(length); }

            public byte[] Read(out byte type) { type = data[pos]; return Take(Header(type)); }

            private byte[] Take(int length)
            {
                byte[] value = new byte[length];
                Array.Copy(data, pos, value, 0, length);
                pos += length;
                return value;
            }

            private int Header(byte type)
            {
                if (pos >= end || data[pos] != type)
                    throw new InvalidDataException("Malformed SNMP answer at byte " + pos);
                pos++;
                int length = data[pos++];
                if (length >= 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < count; i++)
                        length = (length << 8) | data[pos++];
                }
                return length;
            }
        }
    }
}
