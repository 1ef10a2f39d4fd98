using System;
using System.Collections.Generic;
using System.Linq;
using SnmpSharpNet;

namespace NeptusDroidLib
{
    public static partial class NeptusDroid
    {
        public static string GetSNMPOID(string oid, Device Dev, SnmpVersion version, string community)
        {
            try
            {
                SimpleSnmp Snmp = new SimpleSnmp(Dev.IPAddress, 161, community, Timeout, 1);
                Snmp.SuppressExceptions = false;
                Dictionary<Oid, AsnType> Result = Snmp.Get(version, new string[] { oid });
                string Value = Result.First().Value.ToString();
                LogDebugIPToDisk("SNMP Read: " + oid + " Value: " + Value, Dev);
                return Value;
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("SNMP Error: " + oid + " : " + ex.Message, Dev);
                return "Error: " + ex.Message;
            }
        }

        public static List<OIDItem> GetSNMPOIDList(string rootOid, Device Dev, SnmpVersion version, string community)
        {
            List<OIDItem> Results = new List<OIDItem>();
            try
            {
                SimpleSnmp Snmp = new SimpleSnmp(Dev.IPAddress, 161, community, Timeout, 1);
                Snmp.SuppressExceptions = false;
                foreach (KeyValuePair<Oid, AsnType> Item in Snmp.Walk(version, rootOid))
                    Results.Add(new OIDItem() { OID = Item.Key.ToString(), Value = Item.Value.ToString() });
                LogDebugIPToDisk("SNMP Walk: " + rootOid + " found " + Results.Count + " records", Dev);
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("SNMP Error: " + rootOid + " : " + ex.Message, Dev);
                Results.Clear();
            }
            return Results;
        }
    }
}
