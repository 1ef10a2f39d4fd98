using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using NeptusDroidLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeptusDroidLib.Tests
{
    // What the tests share: the repository's folders, stand-ins started and stopped by process id, new devices
    public static class TestHost
    {
        public static readonly string Repo = FindRepo();
        public static readonly string Stubs = Path.Combine(Repo, "stubs");

        static TestHost()
        {
            // The stand-ins for Windows' tools come first on PATH; the library starts as a host program starts it
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            NeptusDroid.InitSystem();
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static NeptusDroid.Device NewDevice(string ip, string username = "", string password = "")
        {
            return new NeptusDroid.Device()
            {
                IPAddress = ip,
                Parameters = new List<NeptusDroid.Parameter>(),
                DeviceImages = new List<NeptusDroid.DeviceImage>(),
                Username = username,
                Password = NeptusDroid.Encode(password)
            };
        }

        public static NeptusDroid.DeviceThread Scan(NeptusDroid.Device dev)
        {
            NeptusDroid.DeviceThread dt = new NeptusDroid.DeviceThread() { Device = dev, StartTime = DateTime.Now };
            NeptusDroid.DeviceThreads.Add(dt);
            NeptusDroid.RunThread(dt);
            return dt;
        }

        public static string Parameter(NeptusDroid.Device dev, string name)
        {
            return dev.Parameters.Where(o => o.Name == name).Select(o => o.Value).SingleOrDefault();
        }

        // Starts a stand-in in the repository's folder and waits until it prints the line that says it is ready (on stdout, or on stderr, which C leaves unbuffered)
        public static Process Start(string file, string args, string ready, bool onStderr = false)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = !onStderr, RedirectStandardError = onStderr, WorkingDirectory = Repo });
            StreamReader output = onStderr ? p.StandardError : p.StandardOutput;
            string line;
            while ((line = output.ReadLine()) != null && !line.Contains(ready))
            {
            }
            Assert.False(line == null, file + " " + args + " did not start");
            new Thread(() => output.ReadToEnd()) { IsBackground = true }.Start();
            return p;
        }

        public static void Stop(IEnumerable<Process> processes)
        {
            foreach (Process p in processes)
            {
                p.Kill();
                p.WaitForExit();
            }
        }
    }
}
