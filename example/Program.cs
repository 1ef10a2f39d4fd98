using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using NeptusDroidLib;

namespace NeptusDroidExample
{
    // Scans the given addresses as a host program does:
    // NeptusDroidExample.exe [--ports 80,8000-8010] [--community public] [--options I] [--user U] [--password P] IP...
    class Program
    {
        static void Main(string[] args)
        {
            NeptusDroid.InitSystem();

            string Username = "";
            string Password = "";
            List<string> IPs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--ports": NeptusDroid.PortsToScan = args[++i]; break;
                    case "--community": NeptusDroid.SnmpCommunity = args[++i]; break;
                    case "--options": NeptusDroid.Options = args[++i]; break;
                    case "--user": Username = args[++i]; break;
                    case "--password": Password = args[++i]; break;
                    default: IPs.Add(args[i]); break;
                }
            }

            foreach (string IP in IPs)
            {
                NeptusDroid.Device Dev = new NeptusDroid.Device()
                {
                    IPAddress = IP,
                    Parameters = new List<NeptusDroid.Parameter>(),
                    DeviceImages = new List<NeptusDroid.DeviceImage>(),
                    Username = Username,
                    Password = NeptusDroid.Encode(Password)
                };
                NeptusDroid.DeviceThreads.Add(new NeptusDroid.DeviceThread() { Device = Dev, StartTime = DateTime.Now });
            }
            foreach (NeptusDroid.DeviceThread DT in NeptusDroid.DeviceThreads)
            {
                DT.Thread = new Thread(() => NeptusDroid.RunThread(DT));
                DT.Thread.Start();
            }
            foreach (NeptusDroid.DeviceThread DT in NeptusDroid.DeviceThreads)
                DT.Thread.Join();

            NeptusDroid.ReprocessARPInfo();
            NeptusDroid.UpdateTopology();

            foreach (NeptusDroid.DeviceThread DT in NeptusDroid.DeviceThreads)
                Console.WriteLine(JsonConvert.SerializeObject(DT.Device, Formatting.Indented, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            Console.WriteLine("Log: " + (NeptusDroid.AppLogPath + "NeptusDroid.log").Replace('\\', System.IO.Path.DirectorySeparatorChar));
        }
    }
}
