/*
 * Scans network hosts and records what it learns on Device objects, as properties and a name/value
 * Parameter list. RunThread hands a DeviceThread to ScanIP, which pings, connects to the
 * configured TCP ports and resolves the name, then tries HTTP, SNMP, ONVIF, WMI and the remote
 * session list, with later steps reading what earlier ones left in OpenPortList and Protocols.
 * GetSNMPSwitchMACTables adds port tables to the shared LanSwitchList, which UpdateTopology later
 * matches to devices by MAC. InitSystem, through UpdateLocalDroidInfo, must first load the
 * settings file and local addresses into the static fields. Most methods catch and log their own
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Specialized;
using System.Text;
using System.Windows.Controls;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Globalization;
using SnmpSharpNet;

namespace NeptusDroidLib
{
    public static partial class NeptusDroid
    {
        /// <summary>
        /// Used both as the folder name under the common application data directory and as the stem
        /// of the settings file name, so the settings file resolves to AppName + "Droid.ini".
        /// LogDebugIPToDisk opens a hard-coded file name that matches this only while AppName keeps
        /// its current value.
        /// </summary>
        public static string AppName = "Neptus";
        /// <summary>
        /// Base directory of the running assembly. RestartSystem and UpdateLocalDroidInfo append
        /// file names to it by plain concatenation, so they rely on this path ending in a directory
        /// separator.
        /// </summary>
        public static string AppEXEPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Folder for the main log and the per-IP debug logs. It ends in a backslash because file
        /// names are appended directly. InitSystem recomputes the same value before creating the
        /// folders.
        /// </summary>
        public static string AppLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + AppName + "\\Log\\";
        /// <summary>
        /// Folder holding the settings file. UpdateLocalDroidInfo reads and rewrites that file, and
        /// LogDebugIPToDisk rereads it for the DebugIPs line on every call.
        /// </summary>
        public static string AppConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + AppName + "\\Config\\";
        /// <summary>
        /// Filled from the product version of the running executable in UpdateLocalDroidInfo and
        /// stamped on every log line. It stays null until that call succeeds.
        /// </summary>
        public static string BuildVersion;

        /// <summary>
        /// Display format used for the WMI install date. Day and month names come from the thread
        /// culture, which InitSystem sets to en-GB on its own thread only.
        /// </summary>
        public static string DateViewFormat = "ddd dd MMM yyyy HH:mm:ss";
        /// <summary>
        /// Millisecond timestamp format that starts every line written by LogToDisk and
        /// LogDebugIPToDisk.
        /// </summary>
        public static string DateISO = "yyyy-MM-dd HH:mm:ss.fff";
  
        /// <summary>
        /// Base address for SendJSONString, which appends the web method name directly, so the
        /// value must keep its trailing slash. The settings file can replace it, SendJSONString may
        /// switch its scheme between http and https, and IsServiceHost compares its host name when
        /// checking certificates.
        /// </summary>
        public static string NeptusWebURL = "https://www.cloud.example/NeptusWeb/RESTService.svc/";

        /// <summary>
        /// Only consulted here by IsServiceHost. Its host is the second of the two hosts whose
        /// certificates must validate without errors.
        /// </summary>
        public static string ElterixServiceURL = "https://www.services.example/RESTService.svc";
 
        /// <summary>
        /// Encode turns the text form of this Guid into the 72-digit frames around its output. It
        /// is Guid.Empty until something assigns it.
        /// </summary>
        public static Guid SessionID = Guid.Empty;
        /// <summary>
        /// Read from the settings file. When the file has no value, a new Guid without dashes (32
        /// hex digits) is generated and written back.
        /// </summary>
        public static string DroidID = "";
        /// <summary>
        /// Domain and account name of the identity running the process, captured once when the
        /// class is first used.
        /// </summary>
        public static string UserContext = WindowsIdentity.GetCurrent().Name;
        public static string Connection;
        public static string Status = "";
        /// <summary>
        /// This machine's IPv4 addresses joined with ";" and no space. UpdateLocalDroidInfo
        /// rebuilds it on each run.
        /// </summary>
        public static string IPAddress = "";
        /// <summary>
        /// MAC addresses of the active adapters that pass the filter in UpdateLocalDroidInfo,
        /// joined with ";".
        /// </summary>
        public static string MACAddress = "";
        /// <summary>
        /// Local host name with the DNS domain suffix appended when one is configured.
        /// </summary>
        public static string Hostname = "";
        /// <summary>
        /// Proxy settings read from the settings file. An empty ProxyServer makes every outbound
        /// sender use the system proxy with default credentials; otherwise these four values build
        /// an explicit WebProxy. ProxyPassword is used as stored, without Decode.
        /// </summary>
        public static string ProxyServer = "";
        /// <summary>
        /// Stays 80 when the settings file leaves ProxyPort blank, since a blank value is skipped
        /// rather than parsed.
        /// </summary>
        public static int ProxyPort = 80;
        public static string ProxyUsername = "";
        public static string ProxyPassword = "";
        public static string ServiceProviderName;
        public static string DroidLocation;
        /// <summary>
        /// Current process ID, set by InitSystem and written on every log line. It is 0 until then.
        /// </summary>
        public static int ProcessID;
        public static Guid ServiceProviderID;
        public static bool FirstScan = true;
        /// <summary>
        /// IPv4 addresses of this host from DNS, set by UpdateLocalDroidInfo. UpdateDTAppInfo joins
        /// them, and GetWMIInfo uses them to spot a scan of the local machine, so both need this
        /// list filled first.
        /// </summary>
        public static List<IPAddress> LocalIPs;
        /// <summary>
        /// IPs whose scan steps are written to their own debug log. LogDebugIPToDisk reloads this
        /// list from the settings file on every call, so an empty list turns per-IP logging off.
        /// </summary>
        public static List<string> DebugIPs = new List<string>();
        /// <summary>
        /// Comma-separated ports and inclusive ranges, for example "22, 80, 8000-8002", parsed by
        /// CheckOpenPorts. While it is empty no TCP ports are probed, and ScanIP can only mark a
        /// device online by ping.
        /// </summary>
        public static string PortsToScan = "";
        /// <summary>
        /// Community string passed to every SNMP get and walk in GetSNMPInfo and
        /// GetSNMPSwitchMACTables.
        /// </summary>
        public static string SnmpCommunity = "";
        public static DTAppInfo DtAppInfo;
        /// <summary>
        /// Countdown used by SendJSONString while NeptusWebURL uses plain http. Each call
        /// decrements it, and the call that finds it at zero switches the URL back to https.
        /// </summary>
        public static int RetrySSL = 0;
        public static int TimeOut = 5000;
        public static bool FirstStart = true;
        public static int ConnectionState = 0;
        /// <summary>
        /// Raw output of "arp -a", refreshed by ReprocessARPInfo. GetARPInfo searches this text and
        /// needs it set before it runs.
        /// </summary>
        public static string ArpResults;
        /// <summary>
        /// Shared list of devices being scanned. ScanIP counts entries with ScanStatus below 2 as
        /// still waiting, and UpdateTopology finds each switch's Device here by IP address.
        /// </summary>
        public static List<DeviceThread> DeviceThreads = new List<DeviceThread>();
        /// <summary>
        /// Filled by GetSNMPSwitchMACTables under a lock on this list, then sorted and read by
        /// UpdateTopology.
        /// </summary>
        public static List<LANSwitch> LanSwitchList = new List<LANSwitch>();
        public static int Timeout = 2000;
        /// <summary>
        /// Milliseconds ScanPort waits for each TCP connect. Ports are probed one after another, so
        /// a closed or filtered host costs up to this value per port, about 102 seconds for a
        /// 1-1024 range at 100 ms.
        /// </summary>
        public static int PortScanTimeout = 100;
        public static string LocalIPsSTR = "";
        public static DateTime StartTime;
        public static List<Switch> Switches = new List<Switch>();
        public static List<Device> LocalDevices = new List<Device>();
        public static System.Timers.Timer TmrFinaliseScan = new System.Timers.Timer(5000);
        public static bool IsScanning = true;
        /// <summary>
        /// When set to "I", GetHTTPInfo and GetONVIFInfo also download a still image for each
        /// camera they recognise and add it to Device.DeviceImages.
        /// </summary>
        public static string Options = "";

        /// <summary>
        /// WebClient whose requests time out after 120 seconds instead of the default.
        /// SendHTTPPOSTRequest and SendJSONString use it.
        /// </summary>
        public class MyWebClient : System.Net.WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                // The base request is created first and only its timeout is changed, so proxy and
                // credential settings made on the client still apply.
                var result = base.GetWebRequest(address);
                result.Timeout = 120 * 1000;
                return result;
            }
        }

        public class ByteFile
        {
            public string FileName { get; set; }
            public byte[] FileData { get; set; }
            public string FilePath { get; set; }
            public DateTime EditedOn { get; set; }
        }

        /// <summary>
        /// One scanned host. The properties backed by private fields raise PropertyChanged only
        /// when the new value differs, so a bound grid row refreshes only on real changes. The
        /// plain auto-properties below them never notify.
        /// </summary>
        public class Device : INotifyPropertyChanged
        {
            private int pingTTL;
            private string deviceType;
            private string openPorts;
            private string protocols;
            private string macAddress;
            private string vendor;
            private string switchIPAndPort;
            private string hostname;
            private string domain;
            private string usernames;
            private string manufacturer;
            private string model;
            private string chassisType;
            private string uptime;
            private string snmpDescription;
            private string snmpLocation;
            private string operation;
            private string status;
            private string pingResponse;

            public Guid ID { get; set; }
            public string IPAddressSortable { get; set; }
            public int PingTTL { get { return pingTTL; } set { if (pingTTL != value) { pingTTL = value; NotifyPropertyChanged("PingTTL"); } } }
            public string DeviceType { get { return deviceType; } set { if (deviceType != value) { deviceType = value; NotifyPropertyChanged("DeviceType"); } } }
            public string OpenPorts { get { return openPorts; } set { if (openPorts != value) { openPorts = value; NotifyPropertyChanged("OpenPorts"); } } }
            public string Protocols { get { return protocols; } set { if (protocols != value) { protocols = value; NotifyPropertyChanged("Protocols"); } } }
            public string MACAddress { get { return macAddress; } set { if (macAddress != value) { macAddress = value; NotifyPropertyChanged("MACAddress"); } } }
            public string Vendor { get { return vendor; } set { if (vendor != value) { vendor = value; NotifyPropertyChanged("Vendor"); } } }
            public string SwitchIPAndPort { get { return switchIPAndPort; } set { if (switchIPAndPort != value) { switchIPAndPort = value; NotifyPropertyChanged("SwitchIPAndPort"); } } }
            public string Hostname { get { return hostname; } set { if (Hostname != value) { hostname = value; NotifyPropertyChanged("Hostname"); } } }
            public string Domain { get { return domain; } set { if (domain != value) { domain = value; NotifyPropertyChanged("Domain"); } } }
            public string Usernames { get { return usernames; } set { if (usernames != value) { usernames = value; NotifyPropertyChanged("Usernames"); } } }
            public string Manufacturer { get { return manufacturer; } set { if (manufacturer != value) { manufacturer = value; NotifyPropertyChanged("Manufacturer"); } } }
            public string Model { get { return model; } set { if (model != value) { model = value; NotifyPropertyChanged("Model"); } } }
            public string ChassisType { get { return chassisType; } set { if (chassisType != value) { chassisType = value; NotifyPropertyChanged("ChassisType"); } } }
            public string Uptime { get { return uptime; } set { if (uptime != value) { uptime = value; NotifyPropertyChanged("Uptime"); } } }
            public string SNMPDescription { get { return snmpDescription; } set { if (snmpDescription != value) { snmpDescription = value; NotifyPropertyChanged("SNMPDescription"); } } }
            public string SNMPLocation { get { return snmpLocation; } set { if (snmpLocation != value) { snmpLocation = value; NotifyPropertyChanged("SNMPLocation"); } } }
            public string Operation { get { return operation; } set { if (operation != value) { operation = value; NotifyPropertyChanged("Operation"); } } }
            public string Status { get { return status; } set { if (status != value) { status = value; NotifyPropertyChanged("Status"); } } }
            public string PingResponse { get { return pingResponse; } set { if (pingResponse != value) { pingResponse = value; NotifyPropertyChanged("PingResponse"); } } }

            /// <summary>
            /// Target address as text. Every probe builds its URL, WMI path or SNMP request from
            /// it, and debug logging is keyed on it.
            /// </summary>
            public string IPAddress { get; set; }
            /// <summary>
            /// Set by ScanIP when a scan finishes: 2 means offline and 3 means online. Values below
            /// 2 count as still to be scanned.
            /// </summary>
            public int ScanStatus { get; set; }
            public int RetryCount { get; set; }
            public string DroidID { get; set; }
            public DataGridRow DataRow { get; set; }
            public string HTTPServer { get; set; }
            public string HardwareID { get; set; }
            public string SerialNumber { get; set; }
            /// <summary>
            /// Set by GetONVIFInfo after a successful device query, holding the username and the
            /// already decoded password it used.
            /// </summary>
            public string ONVIFUsername { get; set; }
            public string ONVIFPassword { get; set; }
            /// <summary>
            /// Ports found open by ScanPort. ScanIP replaces it with an empty list at the start of
            /// each scan, and ScanPort adds to it without a null check.
            /// </summary>
            public List<int> OpenPortList { get; set; }
            public string Version { get; set; }
            public string Location { get; set; }
            public string Username { get; set; }
            /// <summary>
            /// Kept in the hex-framed form produced by Encode. SendHTTPRequestText,
            /// SendHTTPRequestBinary, GetWMIInfo and GetONVIFInfo pass it through Decode before
            /// use.
            /// </summary>
            public string Password { get; set; }
            public string Notes { get; set; }
            public string LoggedOnUsers { get; set; }
            public string LastScanISO { get; set; }
            public string EditedBy { get; set; }
            public string TStamp { get; set; }
            /// <summary>
            /// Name/value results. UpdateParameter replaces the whole list on each call and keeps
            /// names unique, so code should read it back from the Device rather than hold an
            /// earlier list.
            /// </summary>
            public List<Parameter> Parameters { get; set; }
            /// <summary>
            /// Images gathered when Options is "I". GetHTTPInfo and GetONVIFInfo add to it without
            /// creating it, so it must be non-null before those methods run with that option.
            /// </summary>
            public List<DeviceImage> DeviceImages { get; set; }
            public bool Upload { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raises PropertyChanged with the given name. The property setters call it after
            /// storing the new value.
            /// </summary>
            public void NotifyPropertyChanged(String propName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public class Parameter
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        public class DeviceImage
        {
            public byte[] Image { get; set; }
        }

        /// <summary>
        /// Pairs a Device with the thread scanning it. StartTime is the base for the elapsed
        /// seconds ScanIP logs.
        /// </summary>
        public class DeviceThread
        {
            public Device Device { get; set; }
            public Thread Thread { get; set; }
            public DateTime StartTime { get; set; }
        }

        /// <summary>
        /// One SNMP variable. OID holds the full dotted identifier as returned, which callers strip
        /// down to the trailing table index before matching.
        /// </summary>
        public class OIDItem
        {
            public string OID { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Port and forwarding tables read from one switch by GetSNMPSwitchMACTables.
        /// </summary>
        public class LANSwitch
        {
            public string SwitchIPAddress { get; set; }
            public List<SwitchPort> Ports { get; set; }
            public List<SwitchMACEntry> MACEntries { get; set; }
        }

        /// <summary>
        /// One switch interface, keyed by PortNumber, the table index taken from the end of the
        /// SNMP OIDs. The text fields hold display values, and PortSpeedInt holds the raw bits per
        /// second used for utilisation.
        /// </summary>
        public class SwitchPort
        {
            public int PortNumber { get; set; }
            public string PortName { get; set; }
            public string PortType { get; set; }
            public string PortStatus { get; set; }
            public string PortSpeed { get; set; }
            public long PortSpeedInt { get; set; }
            public long InOctets { get; set; }
            public long OutOctets { get; set; }
            public string InBitrate { get; set; }
            public string OutBitrate { get; set; }
            public string InUtilisation { get; set; }
            public string OutUtilisation { get; set; }
            public string PoEStatus { get; set; }
            public string PoEClass { get; set; }
            public string PoEPower { get; set; }
            public string DeviceMACAddress { get; set; }
            public string DeviceIPAddress { get; set; }
        }

        /// <summary>
        /// One learned address from the switch forwarding table: the port it was seen on and the
        /// OID of the port entry.
        /// </summary>
        public class SwitchMACEntry
        {
            public int PortNumber { get; set; }
            public string DeviceMACAddress { get; set; }
            public string OID { get; set; }
        }

        /// <summary>
        /// Description of the machine running the scanner, filled by UpdateDTAppInfo.
        /// </summary>
        public class DTAppInfo
        {
            public Guid ID { get; set; }
            public string AppName { get; set; }
            public string EventSource { get; set; }
            public string EventType { get; set; }
            public string EventDetails { get; set; }
            public string AppPath { get; set; }
            public string BuildVersion { get; set; }
            public string LocalIPAddress { get; set; }
            public string OpenPorts { get; set; }
            public string Protocols { get; set; }
            public string MACAddress { get; set; }
            public string Vendor { get; set; }
            public string SNMPDescription { get; set; }
            public string SNMPLocation { get; set; }
            public string DeviceName { get; set; }
            public string DeviceType { get; set; }
            public string Domain { get; set; }
            public string Usernames { get; set; }
            public string ADUsername { get; set; }
            public string Hostname { get; set; }
            public string Manufacturer { get; set; }
            public string Model { get; set; }
            public string ChassisType { get; set; }
            public string RemoteIPAddress { get; set; }
            public string GeoLocation { get; set; }
        }

        private delegate IPHostEntry GetHostEntryHandler(string ip);

        ///////////////////////////////////////////////////////////////////////////////

        public static void InitSystem()
        {
            // Sets the culture, process ID and data folders, then loads settings and local
            // addresses through UpdateLocalDroidInfo. The culture change applies only to the
            // calling thread, so threads created later keep their own culture for number parsing
            // and date names.
            try
            {
                CultureInfo Culture = new CultureInfo("en-GB");
                System.Threading.Thread.CurrentThread.CurrentCulture = Culture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = Culture;

                ProcessID = Process.GetCurrentProcess().Id;

                // Create folders
                AppLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + AppName + "\\Log\\";
                // The paths are recomputed from the same expression as their initializers before
                // CheckAppDataFolders creates them.
                AppConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + AppName + "\\Config\\";
                CheckAppDataFolders();

                // Get local device info
                UpdateLocalDroidInfo();

            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + NeptusDroid.CleanException(Ex));
            }
        }

        /// <summary>
        /// Builds a fresh DTAppInfo for this machine from environment values, LocalIPs and a WMI
        /// read of the local machine through GetWMIInfo. It needs LocalIPs set by
        /// UpdateLocalDroidInfo. On any exception the object stays partly filled and the error is
        /// only logged.
        /// </summary>
        public static void UpdateDTAppInfo()
        {
            try
            {
                DtAppInfo = new DTAppInfo();

                DtAppInfo.AppName = AppName;
                DtAppInfo.AppPath = AppEXEPath;
                DtAppInfo.BuildVersion = BuildVersion;
                DtAppInfo.DeviceName = Environment.MachineName;
                DtAppInfo.ADUsername = Environment.UserName;
                for (int i = 0; i < LocalIPs.Count; i++)
                    DtAppInfo.LocalIPAddress += LocalIPs[i].ToString() + "; ";
                if (DtAppInfo.LocalIPAddress.EndsWith("; "))
                    DtAppInfo.LocalIPAddress = DtAppInfo.LocalIPAddress.Substring(0, DtAppInfo.LocalIPAddress.Length - 2);

                // Get local machine info
                Device Dev = new Device();
                // Loopback points GetWMIInfo and the reverse lookup at this machine. The temporary
                // Device only carries the results across.
                Dev.IPAddress = "127.0.0.1";
                GetWMIInfo(Dev);
                DtAppInfo.ChassisType = Dev.ChassisType;

                // Reflection yields the declaring type's full name plus this method's name as the
                // event source.
                DtAppInfo.EventSource = MethodBase.GetCurrentMethod().ReflectedType.FullName + "." + MethodBase.GetCurrentMethod().Name;
                // Reverse lookup of the loopback address gives the name this machine reports for
                // itself.
                DtAppInfo.Hostname = Dns.GetHostEntry(Dev.IPAddress).HostName;
                DtAppInfo.MACAddress = Dev.MACAddress;
                DtAppInfo.Manufacturer = Dev.Manufacturer;
                DtAppInfo.Model = Dev.Model;
                DtAppInfo.Vendor = Dev.Vendor;
                DtAppInfo.Domain = Dev.Domain;
                DtAppInfo.DeviceType = Dev.DeviceType;
            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("ERROR: " + NeptusDroid.CleanException(Ex));
            }
        }

        /// <summary>
        /// Creates the data folder and its Log and Config subfolders, and adds a rule giving the
        /// built-in Administrators group full control on each. The rule uses ObjectInherit only, so
        /// it reaches files inside a folder but not its subfolders, which is why each folder gets
        /// its own rule. Failures such as missing rights are logged and the method returns.
        /// </summary>
        private static void CheckAppDataFolders()
        {
            try
            {
                string Folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + AppName;
                if (!Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                }
                Directory.CreateDirectory(AppLogPath);  // Create the folders before the access rules, which not every platform has
                Directory.CreateDirectory(AppConfigPath);
                DirectorySecurity Security = Directory.GetAccessControl(Folder);
                // The group is named by well-known SID rather than by account name, so the rule
                // does not depend on the system language.
                SecurityIdentifier Admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                FileSystemAccessRule Rule = new FileSystemAccessRule(Admins, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow);
                Security.AddAccessRule(Rule);
                Directory.SetAccessControl(Folder, Security);

                if (!Directory.Exists(AppLogPath))
                {
                    Directory.CreateDirectory(AppLogPath);
                }
                Folder = AppLogPath;
                Security = Directory.GetAccessControl(Folder);
                Admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                Rule = new FileSystemAccessRule(Admins, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow);
                Security.AddAccessRule(Rule);
                Directory.SetAccessControl(Folder, Security);

                if (!Directory.Exists(AppConfigPath))
                {
                    Directory.CreateDirectory(AppConfigPath);
                }
                Folder = AppConfigPath;
                Security = Directory.GetAccessControl(Folder);
                Admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                Rule = new FileSystemAccessRule(Admins, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow);
                Security.AddAccessRule(Rule);
                Directory.SetAccessControl(Folder, Security);
            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + NeptusDroid.CleanException(Ex));
            }
        }

        /// <summary>
        /// Turns on lenient HTTP header parsing for the whole process, forces TLS 1.2 and installs
        /// the certificate callback. The first part reaches the internal settings object through
        /// reflection and sets the flag that the useUnsafeHeaderParsing configuration switch
        /// controls. Each null check lets it stop quietly when the internal type or member is
        /// absent. The HTTP senders call this before every request, so the settings are reapplied
        /// each time.
        /// </summary>
        public static void SetUnsafeHeaders()
        {
            try
            {
                Assembly assy = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
                if (assy != null)
                {
                    Type type = assy.GetType("System.Net.Configuration.SettingsSectionInternal");
                    if (type != null)
                    {
                        object obj = type.InvokeMember("Section", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetProperty, null, null, new object[] { });
                        if (obj != null)
                        {
                            FieldInfo fiUnsafeHeaderParsing = type.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
                            if (fiUnsafeHeaderParsing != null)
                            {
                                fiUnsafeHeaderParsing.SetValue(obj, true);
                            }
                        }
                    }
                }
                // Set to true here. SendHTTPRequest, SendHTTPPOSTRequest and SendJSONString reset
                // it to false when no proxy is configured, because this method runs first inside
                // each of them. With a proxy it stays true.
                System.Net.ServicePointManager.Expect100Continue = true;
                // The assignment replaces any other enabled protocols, so hosts that only offer
                // older TLS versions fail to connect.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Require valid certificates for the web service hosts; local devices often use their own certificates
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            }
            catch (Exception Ex)
            {
                LogToDisk("Application Exception: " + CleanException(Ex));
            }
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            HttpWebRequest request = sender as HttpWebRequest;
            // A sender that is not an HttpWebRequest gives no URL to compare, so its certificate
            // is accepted.
            if (request == null)
                return true;
            // Both the original request URI and the current Address are checked. Address changes
            // when a redirect is followed, and either one pointing at a service host must fail.
            return !IsServiceHost(request.RequestUri) && !IsServiceHost(request.Address);
        }

        /// <summary>
        /// Compares only host names, case-insensitively, against the hosts of the two service URLs.
        /// Scheme, port and path are ignored, and a URL that does not parse as absolute is skipped.
        /// </summary>
        private static bool IsServiceHost(Uri target)
        {
            if (target == null)
                return false;
            foreach (string serviceUrl in new[] { NeptusWebURL, ElterixServiceURL })
            {
                Uri serviceUri;
                if (serviceUrl != null && Uri.TryCreate(serviceUrl, UriKind.Absolute, out serviceUri)
                    && string.Equals(serviceUri.Host, target.Host, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Loads settings from the "Key: value" settings file, creating or migrating it when
        /// needed, then refreshes BuildVersion, the IPv4 list, the MAC list and the fully qualified
        /// host name. InitSystem calls it at start, and calling it again picks up edits; only
        /// changed values are logged. Any exception, such as a non-numeric ProxyPort, stops the
        /// rest of the method, so later settings and the address fields keep their previous values.
        /// </summary>
        public static void UpdateLocalDroidInfo()
        {
            try
            {
                // Startup-only work. FirstStart is cleared only at the end of a successful run, so
                // a run that throws repeats this step next time.
                if (FirstStart)
                {
                    // Update on startup
                    CheckAppDataFolders();
                    LogToDisk("Reading Settings");
                }

                // The DebugIPs value is only carried through so that a rewrite keeps it;
                // LogDebugIPToDisk reads that line itself.
                string DebugIPsSTR = ""; // Used for writing config file

                // The version comes from the executable named after the current process in
                // AppEXEPath. If no such file exists the call throws and nothing below runs.
                BuildVersion = FileVersionInfo.GetVersionInfo(Path.Combine(NeptusDroid.AppEXEPath, Process.GetCurrentProcess().ProcessName + ".exe")).ProductVersion;

                // Applied here so the header, TLS and certificate settings are in place before any
                // request is made.
                SetUnsafeHeaders();


                // Read Config File
                string configPath = AppConfigPath + AppName + "Droid.ini";
                // Lines are matched by exact prefix, including the space after the colon. The
                // value is everything after the first ": ", trimmed, and unknown lines are
                // ignored.
                if (File.Exists(configPath))
                {
                    bool SettingsChanged = false;

                    using (StreamReader sr = new StreamReader(configPath))
                    {
                        String line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.StartsWith("DroidID: "))
                            {
                                line = line.Substring(line.IndexOf(": ") + 2).Trim();
                                if (DroidID != line)
                                {
                                    LogToDisk("Droid ID changed from " + DroidID + " to " + line);
                                    DroidID = line.Trim();
                                }
                            }
                            else if (line.StartsWith("DebugIPs: "))
                            {
                                DebugIPsSTR = line.Substring(line.IndexOf(": ") + 2).Trim();
                            }
                            else if (line.StartsWith("ProxyServer: "))
                            {
                                line = line.Substring(line.IndexOf(": ") + 2).Trim();
                                if (ProxyServer != line)
                                {
                                    LogToDisk("Proxy Server changed from " + ProxyServer + " to " + line);
                                    ProxyServer = line.Trim();
                                }
                            }
                            else if (line.StartsWith("ProxyPort: "))
                            {
                                // A blank port keeps the current value. A non-numeric one throws
                                // from int.Parse and aborts the whole method.
                                line = line.Substring(line.IndexOf(": ") + 2).Trim();
                                if (line.Length > 0)
                                {
                                    if (ProxyPort != int.Parse(line))
                                    {
                                        LogToDisk("Proxy Port changed from " + ProxyPort + " to " + line);
                                        ProxyPort = int.Parse(line.Trim());
                                    }
                                }
                            }
                            else if (line.StartsWith("ProxyUsername: "))
                            {
                                line = line.Substring(line.IndexOf(": ") + 2).Trim();
                                if (ProxyUsername != line)
                                {
                                    LogToDisk("Proxy Username changed from " + ProxyUsername + " to " + line);
                                    ProxyUsername = line.Trim();
                                }
                            }
                            else if (line.StartsWith("ProxyPassword: "))
                            {
                                // Unlike the other keys, a password change is applied without
                                // writing the old or new value to the log.
                                line = line.Substring(line.IndexOf(": ") + 2).Trim();
                                if (ProxyPassword != line)
                                {
                                    ProxyPassword = line.Trim();
                                }
                            }
                            else if (line.StartsWith("NeptusWebURL: "))
                            {
                                // A URL that still contains the older path segment is rewritten to
                                // the current one and flagged, so the file is saved with the new
                                // value.
                                line = line.Substring(line.IndexOf(": ") + 2).Trim();
                                if (NeptusWebURL != line)
                                {
                                    LogToDisk("Neptus URL changed from " + NeptusWebURL + " to " + line);
                                    NeptusWebURL = line.Trim();
                                    if (NeptusWebURL.Contains("/NeptusDroidWeb/RESTService.svc/"))
                                    {
                                        NeptusWebURL = NeptusWebURL.Replace("/NeptusDroidWeb/RESTService.svc/", "/NeptusWeb/RESTService.svc/");
                                        LogToDisk("Old Neptus URL changed from " + line + " to " + NeptusWebURL);
                                        SettingsChanged = true;
                                    }
                                }
                            }
                        }
                        sr.Close();
                    }

                    // The rewrite writes all seven known keys from current values, so any other
                    // lines in the file are dropped.
                    if (SettingsChanged)
                    {
                        // Rewrite config file
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(configPath, false))
                        {
                            sw.WriteLine("DroidID: " + DroidID);
                            sw.WriteLine("DebugIPs: " + DebugIPsSTR);
                            sw.WriteLine("ProxyServer: " + ProxyServer);
                            sw.WriteLine("ProxyPort: " + ProxyPort);
                            sw.WriteLine("ProxyUsername: " + ProxyUsername);
                            sw.WriteLine("ProxyPassword: " + ProxyPassword);
                            sw.WriteLine("NeptusWebURL: " + NeptusWebURL);
                            sw.Close();
                        }
                        LogToDisk("New NeptusWebURL Settings Saved");
                    }

                    // An empty DroidID gets a new Guid with its dashes removed, 32 hex digits. The
                    // file is rewritten at once so the ID stays the same across restarts.
                    if (DroidID == "")  // Create a new random ID if empty
                    {
                        DroidID = System.Guid.NewGuid().ToString().Replace("-", "");

                        // Rewrite config file
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(configPath, false))
                        {
                            sw.WriteLine("DroidID: " + DroidID);
                            sw.WriteLine("DebugIPs: " + DebugIPsSTR);
                            sw.WriteLine("ProxyServer: " + ProxyServer);
                            sw.WriteLine("ProxyPort: " + ProxyPort);
                            sw.WriteLine("ProxyUsername: " + ProxyUsername);
                            sw.WriteLine("ProxyPassword: " + ProxyPassword);
                            sw.WriteLine("NeptusWebURL: " + NeptusWebURL);
                            sw.Close();
                        }
                        LogToDisk("New DroidID Settings Saved");
                    }
                }
                else
                {
                    // Check for a config file in the local folder
                    string OldPath = AppEXEPath + AppName + "Droid.ini";
                    // A settings file beside the executable is copied to the Config folder but not
                    // parsed in this call. Its values take effect the next time this method runs,
                    // and DroidID stays as it was until then.
                    if (System.IO.File.Exists(OldPath))
                    {
                        System.IO.File.Copy(OldPath, configPath);
                        LogToDisk("Copied old config file");
                    }
                    else
                    {
                        // Write a new config file if it doesn't exist
                        DroidID = System.Guid.NewGuid().ToString().Replace("-", "");
                        // A brand-new file gets a fresh DroidID and blank values. The blank
                        // ProxyPort is skipped on later reads, so 80 stays the port.
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(configPath, false))
                        {
                            sw.WriteLine("DroidID: " + DroidID);
                            sw.WriteLine("DebugIPs: ");
                            sw.WriteLine("ProxyServer: ");
                            sw.WriteLine("ProxyPort: ");
                            sw.WriteLine("ProxyUsername: ");
                            sw.WriteLine("ProxyPassword: ");
                            sw.WriteLine("NeptusWebURL: " + NeptusWebURL);
                            sw.Close();
                        }
                        LogToDisk("New Settings File Saved");
                    }
                }

                // Get local IP addresses
                var hostName = Dns.GetHostName();
                LocalIPs = Dns.GetHostAddresses(hostName).Where(o => o.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();
                IPAddress = "";
                for (int i = 0; i < LocalIPs.Count; i++)
                    IPAddress += LocalIPs[i]?.ToString() + ";";
                if (IPAddress.EndsWith(";"))
                    IPAddress = IPAddress.Substring(0, IPAddress.Length - 1);

                // Get local MAC Addresses
                NetworkInterface[] nic = NetworkInterface.GetAllNetworkInterfaces();
                // Only interfaces that are up are listed, and only when their address is exactly
                // 12 hex digits and does not start with 000000. This leaves out adapters whose
                // address is empty, of another length or zero-prefixed.
                MACAddress = "";
                for (int i = 0; i < nic.Length; i++)
                {
                    if (nic[i].OperationalStatus == OperationalStatus.Up && nic[i].GetPhysicalAddress().ToString().Length == 12 && !nic[i].GetPhysicalAddress().ToString().StartsWith("000000"))
                        MACAddress += nic[i].GetPhysicalAddress().ToString() + ";";
                }
                if (MACAddress.EndsWith(";"))
                    MACAddress = MACAddress.Substring(0, MACAddress.Length - 1);

                // Get Hostname
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                // The domain suffix is appended only when the host name does not already end with
                // it. With no domain, EndsWith("") is true and the bare name is kept. So "pc01" in
                // "example.local" becomes "pc01.example.local".
                string Domain = "";
                if (properties.DomainName.Length > 0)
                    Domain = "." + properties.DomainName;
                string s = Dns.GetHostName();
                if (!s.EndsWith(Domain))
                    s += Domain;
                Hostname = s;

                // Debug
                if (FirstStart)
                {
                    LogToDisk("Settings Read");
                    FirstStart = false;
                }
            }
            catch (Exception Ex)
            {
                LogToDisk("Application Exception: " + CleanException(Ex));
            }
        }

        /// <summary>
        /// Kills every running process with the scanner's process name, then starts the swapper
        /// executable from the application folder. SendJSONString calls this after an unexpected
        /// failure. If a Kill throws, for example for lack of rights, the swapper is not started.
        /// </summary>
        public static void RestartSystem()
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName("NeptusScan"))
                {
                    LogToDisk("Killing NeptusScan Process: " + p.Id.ToString());
                    p.Kill();
                }
                string swapperPath = AppEXEPath + "NeptusSwapper.exe";
                Process.Start(swapperPath);
            }
            catch (Exception Ex)
            {
                LogToDisk("Application Exception: " + CleanException(Ex));
            }
        }

        /// <summary>
        /// Returns a value from Min up to but not including Max, so Rand(0, 500) gives 0 to 499.
        /// Each call seeds a new generator from the current millisecond (0 to 999), so calls in the
        /// same millisecond return the same value. Min greater than Max throws, and the method
        /// returns 100.
        /// </summary>
        public static int Rand(int Min = 0, int Max = 100)
        {
            int Result;
            try
            {
                Random Rnd = new Random(DateTime.Now.Millisecond);
                Result = Rnd.Next(Min, Max);
            }
            catch (Exception Ex)
            {
                LogToDisk("Application Exception: " + CleanException(Ex));
                Result = 100;
            }
            return Result;
        }

        /// <summary>
        /// Runs every probe for one device in a fixed order and leaves Status and ScanStatus set: 2
        /// for offline, 3 for online. Later steps depend on earlier ones: HTTP and ONVIF need port
        /// 80 or 443 in OpenPortList, the session listing needs WMI in Protocols, and the switch
        /// tables need SNMP. A device with no ping reply and no open port returns early, before any
        /// of the slower probes.
        /// </summary>
        public static void ScanIP(DeviceThread DT)
        {
            try
            {
                // Reset device
                DT.Device.Status = "";
                // Clearing these first keeps results from a previous scan of the same Device from
                // carrying over, and gives ScanPort a fresh list to add to.
                DT.Device.Protocols = "";
                DT.Device.OpenPorts = "";
                DT.Device.OpenPortList = new List<int>();

                // Ping device
                using (Ping ping = new Ping())
                {
                    // Up to four pings of 1.5 seconds each, stopping at the first reply, so an
                    // unreachable host costs about six seconds here. PingResponse holds status and
                    // round trip, for example "Success-3" or "TimedOut-0".
                    for (int i = 0; i < 4; i++)
                    {
                        LogDebugIPToDisk("Pinging Device [Pre Scan] (" + (i + 1) + ")...", DT.Device);
                        PingReply pingReply = ping.Send(DT.Device.IPAddress, 1500);
                        DT.Device.PingResponse = pingReply.Status + "-" + pingReply.RoundtripTime;
                        UpdateParameter(DT.Device, "Ping Response", DT.Device.PingResponse);
                        LogDebugIPToDisk("Ping Reply (" + (i + 1) + "): " + pingReply.Status + "-" + pingReply.RoundtripTime, DT.Device);
                        if (pingReply.Status == IPStatus.Success)
                        {
                            AddRemoveProtocol(DT.Device, "ICMP", true);

                            // The TTL of the reply is kept for display. A successful ping alone is
                            // enough to mark the device online.
                            DT.Device.PingTTL = pingReply.Options.Ttl;
                            DT.Device.Status = "Online";
                            break;
                        }
                        else
                            LogDebugIPToDisk("Retrying Ping (" + (i + 1) + ")", DT.Device);
                    }

                    // ICMP is removed from Protocols only after all four attempts fail.
                    if (DT.Device.Status != "Online")
                    {
                        AddRemoveProtocol(DT.Device, "ICMP", false);
                        LogDebugIPToDisk("Device failed Ping", DT.Device);
                    }

                    ping.Dispose();
                }

                LogDebugIPToDisk("Ping response: " + DT.Device.PingResponse + " TTL: " + DT.Device.PingTTL, DT.Device);

                // Do a port scan - slow (2s marked as offline)
                LogDebugIPToDisk("Checking Open Ports...", DT.Device);
                // CheckOpenPorts fills OpenPortList and OpenPorts, and ScanPort also sets Status
                // to Online for each open port it finds.
                NeptusDroid.CheckOpenPorts(DT.Device);
                // No open ports and no ping reply means offline, and the scan ends here. A ping
                // reply with no open port continues, so SNMP and the later steps still run.
                if (DT.Device.OpenPortList.Count == 0)
                {
                    if (DT.Device.Status != "Online")
                    {
                        DT.Device.Status = "Offline";
                        DT.Device.ScanStatus = 2;
                        LogDebugIPToDisk("Device failed Port Scan - exiting ***********************************************************************************************************************", DT.Device);
                        return;
                    }
                    else
                        LogDebugIPToDisk("Device has no ports open but is Online from Ping", DT.Device);
                }
                else
                {
                    DT.Device.Status = "Online";
                    LogDebugIPToDisk("Device marked Online as " + DT.Device.OpenPortList.Count + " ports open (" + DT.Device.OpenPorts + ")", DT.Device);
                }

                // Get Hostname
                if (DT.Device.Hostname == null || DT.Device.Hostname.StartsWith("<") || DT.Device.Hostname == "")
                {
                    // A name is looked up only when none is known yet or the previous attempt
                    // stored an error. Errors are stored as "<message>" so that WMI and ONVIF can
                    // later replace them.
                    LogDebugIPToDisk("Getting Hostname...", DT.Device);
                    try
                    {
                        DT.Device.Hostname = Dns.GetHostEntry(DT.Device.IPAddress).HostName;
                    }
                    catch (Exception Ex)
                    {
                        DT.Device.Hostname = "<" + Ex.Message + ">";
                    }
                    LogDebugIPToDisk("Hostname: " + DT.Device.Hostname, DT.Device);
                }

                // Get Page name
                if (DT.Device.OpenPortList.Contains(80))
                {
                    // Port 80 runs first and port 443 second, so a device type found on 443
                    // overwrites one found on 80.
                    LogDebugIPToDisk("Getting HTTP Info...", DT.Device);
                    NeptusDroid.GetHTTPInfo(DT.Device, 80);
                }
                if (DT.Device.OpenPortList.Contains(443))
                {
                    LogDebugIPToDisk("Getting HTTPS Info...", DT.Device);
                    NeptusDroid.GetHTTPInfo(DT.Device, 443);
                }

                // Get SNMP name - null / SNMP timeout process is slow
                LogDebugIPToDisk("Getting SNMP Info...", DT.Device);
                // SNMP is tried on every device that got this far, since UDP ports are not part of
                // the TCP scan. A reply marks the device online even if ping failed.
                NeptusDroid.GetSNMPInfo(DT.Device);
                // Make sure not marked as offline if SNMP Protocol is found
                if (DT.Device.Protocols.Contains("SNMP"))
                    DT.Device.Status = "Online";

                // Get ONVIF vendor
                if (DT.Device.OpenPortList.Contains(80))
                {
                    // ONVIF is only tried when port 80 is open, the port GetONVIFInfo connects to.
                    LogDebugIPToDisk("Getting ONVIF info...", DT.Device);
                    NeptusDroid.GetONVIFInfo(DT.Device);
                }

                // Get HTTPS Headers
                if (DT.Device.OpenPortList.Contains(443))
                {
                    // Headers are read for 443 first and 80 second, so when both answer, the
                    // Server header from port 80 is the one kept.
                    LogDebugIPToDisk("Getting HTTPS Headers...", DT.Device);
                    GetHTTPHeaders(DT.Device, 443);
                }

                // Get HTTP Headers
                if (DT.Device.OpenPortList.Contains(80))
                {
                    LogDebugIPToDisk("Getting HTTP Headers...", DT.Device);
                    GetHTTPHeaders(DT.Device, 80);
                }

                // Get WMI Info - slow if it times out (need to have 135 open)
                if (NeptusDroid.ScanPort(DT.Device, 135))
                {
                    // Get WMI - slow as it times out
                    LogDebugIPToDisk("Getting WMI Info...", DT.Device);
                    // The port 135 check above is a fresh connect, made even when 135 was not in
                    // PortsToScan. An open result is recorded in OpenPortList and OpenPorts like
                    // any other open port.
                    NeptusDroid.GetWMIInfo(DT.Device);

                    // Get Logged On Users
                    if (DT.Device.Protocols.Contains("WMI"))
                    {
                        // The session listing runs only when a WMI read succeeded, which
                        // ProcessWMI signals by adding WMI to Protocols.
                        LogDebugIPToDisk("Getting QWINSTA Info...", DT.Device);
                        NeptusDroid.GetQWinstaInfo(DT.Device);
                    }
                    else
                        LogDebugIPToDisk("QWINSTA skipped as WMI not found", DT.Device);
                }
                else
                    LogDebugIPToDisk("Not checking WMI or Qwinsta as Ping TTL is not between 100 and 128: " + DT.Device.PingTTL, DT.Device);

                // Check if it's a switch
                if (DT.Device.Protocols.Contains("SNMP"))
                {
                    // Only SNMP devices are checked here; GetSNMPSwitchMACTables applies further
                    // tests before treating one as a switch.
                    LogDebugIPToDisk("Getting SNMP Switch MAC Table Info...", DT.Device);
                    NeptusDroid.GetSNMPSwitchMACTables(DT.Device);
                }

                // Check not marked as offline
                if (DT.Device.Status != "Online")
                {
                    AddRemoveProtocol(DT.Device, "ICMP", false);
                    DT.Device.Status = "Offline";
                    DT.Device.ScanStatus = 2;
                }
                else
                {
                    // ScanStatus 3 marks a finished online scan. A device that no probe could name
                    // gets the generic type.
                    DT.Device.ScanStatus = 3;

                    if (DT.Device.DeviceType == null)
                    {
                        DT.Device.DeviceType = "Network Device";
                        LogDebugIPToDisk("Device Type set to " + DT.Device.DeviceType, DT.Device);
                    }
                }
                // The HTTP Server header is appended to the type, so a header value X turns
                // "Network Device" into "Network Device [X]".
                if (DT.Device.HTTPServer != null && DT.Device.HTTPServer.Length > 0)
                    DT.Device.DeviceType += " [" + DT.Device.HTTPServer + "]";

                // The remaining count reads the shared DeviceThreads list and counts entries whose
                // ScanStatus is still below 2.
                NeptusDroid.LogToDisk("Finished Scanning Device: " + DT.Device.IPAddress + " (" + DT.Device.Status + ") in " + DateTime.Now.Subtract(DT.StartTime).TotalSeconds.ToString("#,###.0") + " seconds (" + (DeviceThreads.Where(o => o.Device.ScanStatus < 2).Count()) + " left to scan) [" + DT.Device.DeviceType + "]");
                NeptusDroid.LogDebugIPToDisk("Finished Scanning Device (" + DT.Device.Status + ") in " + DateTime.Now.Subtract(DT.StartTime).TotalSeconds.ToString("#,###.0") + " seconds [" + DT.Device.DeviceType + "] ***********************************************************************************************************************", DT.Device);
            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + DT.Device.IPAddress + ": " + NeptusDroid.CleanException(Ex));
            }
        }

        /// <summary>
        /// Posts form fields to a URL and returns the response body decoded as UTF-8. Failures are
        /// returned as "Error: " plus the message, with a proxy hint when one is configured, so
        /// callers must test for that prefix instead of catching an exception.
        /// </summary>
        public static string SendHTTPPOSTRequest(string url, NameValueCollection data)
        {
            String Response = "";
            try
            {
                SetUnsafeHeaders();

                using (var wb = new MyWebClient())
                {
                    byte[] Result;
                    // Without a configured proxy, the system proxy is used with the process's
                    // default credentials. With one, an explicit proxy is built that bypasses
                    // local addresses. It authenticates with the stored name and password, or with
                    // default credentials when no name is set.
                    if (ProxyServer.Length == 0)
                    {
                        ServicePointManager.Expect100Continue = false;
                        wb.Proxy = WebRequest.GetSystemWebProxy();
                        wb.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    else
                    {
                        System.Net.WebProxy PxyServer = new System.Net.WebProxy(ProxyServer, ProxyPort);
                        PxyServer.BypassProxyOnLocal = true;
                        string DebugMsg = "Using Proxy Scheme: " + PxyServer.Address.Scheme + " Server: " + ProxyServer + " port: " + ProxyPort;
                        if (ProxyUsername.Length > 0)
                        {
                            DebugMsg += " Username/Password: " + ProxyUsername + " (" + ProxyPassword.Length + ")";
                            PxyServer.Credentials = new System.Net.NetworkCredential(ProxyUsername, ProxyPassword);
                        }
                        else
                            wb.UseDefaultCredentials = true;

                        wb.Proxy = PxyServer;
                    }
                    // UploadValues sends the collection as form-urlencoded POST data through the
                    // 120-second MyWebClient.
                    Result = wb.UploadValues(url, "POST", data);

                    // Decode returned data
                    Response = System.Text.Encoding.UTF8.GetString(Result);
                }
                return Response;
            }
            catch (Exception ex)
            {
                // The proxy hint is added to both the log line and the returned text, so a caller
                // showing the error also names the proxy.
                string Proxy = "";
                if (ProxyServer.Length > 0)
                    Proxy = " - Check Proxy Connection: " + ProxyServer;
                LogToDisk("Error: " + ex.Message + Proxy + " : " + url);

                return ("Error: " + ex.Message + Proxy);
            }
        }

        /// <summary>
        /// GETs a URL with a 20-second timeout and no keep-alive, using the same proxy choice as
        /// the other senders. Text is returned as read. With isBinary, the body, capped at 10 MiB,
        /// is returned as base64, so the caller gets a string either way. Errors come back as
        /// "Error: " plus the message.
        /// </summary>
        public static string SendHTTPRequest(string url, bool isBinary = false)
        {
            try
            {
                SetUnsafeHeaders();

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.KeepAlive = false;
                req.Method = "GET";
                req.Timeout = 20000;
                if (ProxyServer.Length == 0)
                {
                    ServicePointManager.Expect100Continue = false;
                    req.Proxy = WebRequest.GetSystemWebProxy();
                    req.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                else
                {
                    System.Net.WebProxy PxyServer = new System.Net.WebProxy(ProxyServer, ProxyPort);
                    PxyServer.BypassProxyOnLocal = true;
                    string DebugMsg = "Using Proxy Scheme: " + PxyServer.Address.Scheme + " Server: " + ProxyServer + " port: " + ProxyPort;
                    if (ProxyUsername.Length > 0)
                    {
                        DebugMsg += " Username/Password: " + ProxyUsername + " (" + ProxyPassword.Length + ")";
                        PxyServer.Credentials = new System.Net.NetworkCredential(ProxyUsername, ProxyPassword);
                    }
                    else
                        req.UseDefaultCredentials = true;
                    // Only this sender writes the proxy description it builds to the log.
                    LogToDisk(DebugMsg);
                    req.Proxy = PxyServer;
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (!isBinary)
                    {
                        // Content as Text
                        using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                    else
                    {
                        // Content as Binary
                        using (BinaryReader reader = new BinaryReader(resp.GetResponseStream()))
                        {
                            // ReadBytes stops at 10 × 1,048,576 = 10,485,760 bytes, and anything
                            // longer is cut off without notice.
                            byte[] bytes = reader.ReadBytes(10 * 1048576);
                            return Convert.ToBase64String(bytes);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string Proxy = "";
                if (ProxyServer.Length > 0)
                    Proxy = " - Check Proxy Connection: " + ProxyServer;
                LogToDisk("Error: " + ex.Message + Proxy + " : " + url);
                return ("Error: " + ex.Message + Proxy);
            }
        }

        /// <summary>
        /// GETs a path on the device and returns at most 1,000 characters of the body, or "Error: "
        /// plus the exception message. GetHTTPInfo depends on that message text, such as "(401)
        /// Unauthorized" from a WebException and the timeout message, to tell a wrong login from a
        /// silent host.
        /// </summary>
        public static string SendHTTPRequestText(Device dev, string url, int port = 80)
        {
            HttpWebResponse resp = null;
            StreamReader reader = null;
            string output = "";
            try
            {
                if (port == 443)
                    url = "https://" + dev.IPAddress + ":" + port + url;
                else
                    url = "http://" + dev.IPAddress + ":" + port + url;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.KeepAlive = false;
                req.Method = "GET";
                // A 2-second timeout keeps a chain of probes against a silent device short.
                req.Timeout = 2000;
                // Credentials are sent only when the device has a username, and its stored
                // password is decoded first.
                if (dev.Username != null && dev.Username.Length > 0)
                {
                    req.Credentials = new NetworkCredential(dev.Username, Decode(dev.Password));
                }

                resp = (HttpWebResponse)req.GetResponse();
                reader = new StreamReader(resp.GetResponseStream());
                output = reader.ReadToEnd();
                // The 1,000-character cap is what GetHTTPInfo's over-500 test relies on to reject
                // ordinary web pages.
                if (output.Length > 1000)
                    output = output.Substring(0, 1000);
                LogDebugIPToDisk("HTTP Read: " + url + " Response: " + output, dev);
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception: " + url + " Response: " + output + " : " + ex.Message, dev);
                if (resp != null)
                    resp.Close();
                // The response, if any, is closed before the error text is returned.
                return ("Error: " + ex.Message);
            }
            resp.Close();
            reader.Close();
            reader.Dispose();
            return output;
        }

        public static byte[] SendHTTPRequestBinary(Device dev, string url, string username, string password)
        {
            byte[] bytes = new byte[0];
            try
            {
                if (!url.ToLower().Contains("http://"))
                    url = "http://" + dev.IPAddress + url;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.KeepAlive = false;
                req.Method = "GET";
                if (username != null)
                    req.Credentials = new NetworkCredential(username, Decode(password));
                req.Timeout = 10000;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    using (BinaryReader reader = new BinaryReader(resp.GetResponseStream()))
                    {
                        // The read is capped at 10 × 1,048,576 bytes, the same limit as
                        // SendHTTPRequest.
                        bytes = reader.ReadBytes(10 * 1048576);  // 10MB
                    }
                }
                NeptusDroid.LogDebugIPToDisk("HTTP Read: " + url + " Binary Length: " + (bytes.Length / 1024) + " KB", dev);
                // A successful download also records HTTP in the device's Protocols.
                AddRemoveProtocol(dev, "HTTP", true);
            }
            catch (Exception ex)
            {
                NeptusDroid.LogDebugIPToDisk("Application Exception: " + url + " Binary Length: " + (bytes.Length / 1024) + " KB : " + ex.Message, dev);
                return null;
            }
            return bytes;
        }

        /// <summary>
        /// Posts a JSON body to NeptusWebURL plus WebMethod. It returns the value of the first
        /// property of the JSON object that comes back, or "Error: " plus the last failure message.
        /// Up to ten attempts are made, one second apart; with the 120-second client timeout, a
        /// server that never answers holds the caller for up to 10 × 121 = 1,210 seconds.
        /// </summary>
        public static string SendJSONString(string WebMethod, string JSONParameters)
        {
            try
            {
                SetUnsafeHeaders();
                String Response = "";

                // Send HTTPS login and swap to HTTP if failure
                if (NeptusWebURL.StartsWith("http://") && !NeptusWebURL.Contains("localhost"))
                {
                    // While the URL is plain http and not localhost, each call spends one unit of
                    // RetrySSL. The call that finds it at zero switches the URL back to https, so
                    // RetrySSL = 3 allows three more http calls.
                    if (RetrySSL > 0)
                        RetrySSL--;
                    else
                    {
                        NeptusDroid.LogToDisk("Switching back to SSL");
                        NeptusWebURL = NeptusWebURL.Replace("http://", "https://");
                    }
                }

                for (int i = 0; i < 10; i++)
                {
                    string URL = NeptusWebURL + WebMethod;
                    try
                    {
                        var wb = new MyWebClient();
                        if (ProxyServer.Length == 0)
                        {
                            ServicePointManager.Expect100Continue = false;
                            wb.Proxy = WebRequest.GetSystemWebProxy();
                            wb.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                        else
                        {
                            System.Net.WebProxy PxyServer = new System.Net.WebProxy(ProxyServer, ProxyPort);
                            PxyServer.BypassProxyOnLocal = true;
                            string DebugMsg = "Using Proxy Scheme: " + PxyServer.Address.Scheme + " Server: " + ProxyServer + " port: " + ProxyPort;
                            if (ProxyUsername.Length > 0)
                            {
                                DebugMsg += " Username/Password: " + ProxyUsername + " (" + ProxyPassword.Length + ")";
                                PxyServer.Credentials = new System.Net.NetworkCredential(ProxyUsername, ProxyPassword);
                            }
                            else
                                wb.UseDefaultCredentials = true;
                            wb.Proxy = PxyServer;
                        }
                        // The body is sent as UTF-8 JSON, and the response string is decoded with
                        // the same encoding.
                        wb.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                        wb.Encoding = Encoding.UTF8;
                        Response = wb.UploadString(URL, JSONParameters);

                        // The reply must be a JSON object. First is its first property and
                        // First.First is that property's value, so {"Result":"ok"} returns "ok". A
                        // reply that is not an object fails the cast and counts as a failed
                        // attempt.
                        JObject jsonObj = (JObject)JsonConvert.DeserializeObject(Response);

                        Response = jsonObj.First.First.ToString();
                        break;
                    }
                    catch (Exception ex)
                    {
                        // The message of the latest failure is kept, so after ten failures the
                        // returned text describes the last one.
                        Response = "Error: " + ex.Message;

                        NeptusDroid.LogToDisk("Warning (R" + (i + 1) + ") | " + CleanException(ex));
                        Thread.Sleep(1000);
                    }
                }

                // After the loop, an "Error: " prefix means every attempt failed; the log line
                // adds the request size in KB.
                if (Response.StartsWith("Error: "))
                {
                    NeptusDroid.LogToDisk("Application Exception: " + Response + " (" + (JSONParameters.Length / 1024) + " KB)");
                }
                return Response;
            }
            catch (Exception ex)
            {
                // Only an exception outside the retry loop reaches here. It restarts the scanner
                // through RestartSystem before returning the error text.
                NeptusDroid.LogToDisk("Application Exception: " + CleanException(ex));
                RestartSystem();
                return ("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts a command with a hidden window and redirected standard output, reads all of the
        /// output and returns it, or returns null if the process cannot be started. ReadToEnd
        /// blocks until the process closes its output, so a command that keeps running holds the
        /// caller. Standard error is not captured.
        /// </summary>
        public static string RunCMD(string Command, string Args)
        {
            try
            {
                ProcessStartInfo pInfo = new ProcessStartInfo(Command, Args);

                pInfo.RedirectStandardOutput = true;
                pInfo.Verb = "runas";
                pInfo.UseShellExecute = false;
                pInfo.CreateNoWindow = true;
                pInfo.WindowStyle = ProcessWindowStyle.Hidden;

                Process p = Process.Start(pInfo);

                string result = p.StandardOutput.ReadToEnd();
                p.Dispose();

                return result;
            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + Command + " : " + Args + " : " + NeptusDroid.CleanException(Ex));
                return null;
            }
        }

        /// <summary>
        /// Strips line breaks and shortens text over 500 characters to its first 495 plus "...", so
        /// 600 characters become 498. A null input throws inside the try and comes back null.
        /// </summary>
        public static string Clean(string Value)
        {
            try
            {
                Value = Value.Replace("\n", "").Replace("\r", "");
                if (Value.Length > 500)
                    Value = Value.Substring(0, 495) + "...";
            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + NeptusDroid.CleanException(Ex));
            }
            return Value;
        }

        /// <summary>
        /// Reverses Encrypt. Base64 text is decoded, decrypted with AES and read back as UTF-8;
        /// null is returned when the input is not base64 or does not decrypt. Both methods derive
        /// the key and then the IV from the same fixed password and salt with PBKDF2, in that
        /// order, so any change must be made to both.
        /// </summary>
        public static string Decrypt(string base64Input)
        {
            try
            {
                // Covert to bytes array
                byte[] encryptedData = Convert.FromBase64String(base64Input);

                byte[] salt = System.Text.Encoding.UTF8.GetBytes("ENCRYPTION_SALT_PLACEHOLDER");
                AesManaged aes = new AesManaged();
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes("ENCRYPTION_PASSWORD_PLACEHOLDER", salt);
                // For AES the first legal sizes give a 128-bit block and a 256-bit maximum key, so
                // 32 key bytes are drawn and then 16 IV bytes.
                aes.BlockSize = aes.LegalBlockSizes[0].MaxSize;
                aes.KeySize = aes.LegalKeySizes[0].MaxSize;
                aes.Key = pdb.GetBytes(aes.KeySize / 8);
                aes.IV = pdb.GetBytes(aes.BlockSize / 8);

                ICryptoTransform decryptor = aes.CreateDecryptor();
                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);
                cryptoStream.Write(encryptedData, 0, encryptedData.Length);
                cryptoStream.Flush();
                // Closing the CryptoStream processes the final block and strips the padding, which
                // is why the memory stream is only read after this.
                cryptoStream.Close();
                byte[] descryptedData = memoryStream.ToArray();

                // The decrypted bytes are read as UTF-8, matching how Encrypt turned the text into
                // bytes.
                string outputString = Encoding.UTF8.GetString(descryptedData, 0, descryptedData.Length);
                return outputString;
            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + NeptusDroid.CleanException(Ex));
                return null;
            }
        }

        /// <summary>
        /// Encrypts UTF-8 text with the same derived AES key and IV as Decrypt and returns base64.
        /// A null input throws inside the try and returns null.
        /// </summary>
        public static string Encrypt(string input)
        {
            try
            {
                string inputString = input;
                byte[] dataBytes = Encoding.UTF8.GetBytes(inputString);
                byte[] salt = System.Text.Encoding.UTF8.GetBytes("ENCRYPTION_SALT_PLACEHOLDER");
                AesManaged aes = new AesManaged();
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes("ENCRYPTION_PASSWORD_PLACEHOLDER", salt);
                aes.BlockSize = aes.LegalBlockSizes[0].MaxSize;
                aes.KeySize = aes.LegalKeySizes[0].MaxSize;
                aes.Key = pdb.GetBytes(aes.KeySize / 8);
                aes.IV = pdb.GetBytes(aes.BlockSize / 8);
                ICryptoTransform encryptor = aes.CreateEncryptor();

                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
                cryptoStream.Write(dataBytes, 0, dataBytes.Length);
                cryptoStream.Flush();
                cryptoStream.Close();

                byte[] encryptedData = memoryStream.ToArray();

                string base64String = Convert.ToBase64String(encryptedData);

                return base64String;
            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + NeptusDroid.CleanException(Ex));
                return null;
            }
        }

        /// <summary>
        /// Wraps the text between two 72-digit hex frames built from SessionID, the form Decode
        /// expects for stored device passwords. Each character becomes its code in hex padded to
        /// two digits, so "Ab" becomes "4162"; codes above 255 give more than two digits and do not
        /// survive Decode. The leading frame adds 13 to each Guid character code and the trailing
        /// frame adds 27, so '0' (0x30) gives "3D" in front and "4B" behind.
        /// </summary>
        public static string Encode(string Text)
        {
            try
            {
                string NewString = "";
                for (int i = 0; i < Text.Length; i++)
                {
                    string tempstring = ((int)Text[i]).ToString("X");
                    NewString += tempstring.PadLeft(2, '0');
                }

                string Prependstring = "";
                // The Guid text is 36 characters, 32 hex digits and four dashes, so each frame
                // holds 72 hex digits.
                string tmpSessionID = SessionID.ToString();
                for (int i = 0; i < tmpSessionID.Length; i++)
                {
                    if (tmpSessionID[i] > 200)
                        Prependstring += ((Int32)tmpSessionID[i] - 13).ToString("X").PadLeft(2, '0');
                    else
                        Prependstring += ((Int32)tmpSessionID[i] + 13).ToString("X").PadLeft(2, '0');
                }

                Prependstring += NewString;

                for (int i = 0; i < tmpSessionID.Length; i++)
                {
                    if (tmpSessionID[i] > 200)
                        Prependstring += ((Int32)tmpSessionID[i] - 27).ToString("X").PadLeft(2, '0');
                    else
                        Prependstring += ((Int32)tmpSessionID[i] + 27).ToString("X").PadLeft(2, '0');
                }
                return Prependstring;
            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + NeptusDroid.CleanException(Ex));
                return null;
            }
        }

        /// <summary>
        /// Drops 72 characters from each end and turns the rest, two hex digits at a time, back
        /// into characters. The frames are not compared with the current SessionID, so text encoded
        /// under any session decodes the same. Null or text shorter than 72 returns "". Text of 72
        /// to 143 characters throws inside the try and also returns "". An odd number of middle
        /// digits throws at the last pair and returns the characters decoded so far.
        /// </summary>
        public static string Decode(string Text)
        {
            string Result = "";
            try
            {
                if (Text == null || Text.Length < 72)
                    return Result;
                string FriendlyText = Text.Substring(72);
                FriendlyText = FriendlyText.Substring(0, FriendlyText.Length - 72);
                for (int i = 0; i < FriendlyText.Length; i += 2)
                {
                    string S = FriendlyText.Substring(i, 2);
                    uint num = Convert.ToUInt32(S, 16);
                    char c = Convert.ToChar(Convert.ToUInt32(S, 16));
                    Result += c.ToString();
                }
            }
            catch (Exception ex)
            {
                LogToDisk("Application Exception: " + ex.Message + " : " + Text);
            }
            return Result;
        }

        /// <summary>
        /// Reads hardware, OS, load, disk, security and session details from a Windows host over
        /// WMI. The first query runs as the current process. If it fails and the device has a
        /// username and is not this machine, the credentials go into Options for every later scope.
        /// A device without a username stops there. Each later query waits 200 ms first and has its
        /// own 5.0 to 5.5 second timeout, and an unexpected exception ends all remaining queries in
        /// the outer catch.
        /// </summary>
        public static void GetWMIInfo(Device Dev)
        {
            try
            {
                int BaseTimeout = 5000;
                ConnectionOptions Options = new ConnectionOptions();
                // Rand(0, 500) adds 0 to 499 ms, so the connect timeout falls between 5,000 and
                // 5,499 ms.
                Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                Options.EnablePrivileges = true;
                ManagementObjectSearcher Query = null;
                ManagementObjectCollection MC = null;
                ManagementScope Scope;
                ObjectQuery WMIQuery;
                List<List<string>> Results;
                string Q = "";

                Thread.Sleep(200);

                // Test options - these may fail with a wrong login
                Scope = new ManagementScope(@"\\" + Dev.IPAddress + @"\root\cimv2", Options);
                // This probe only tests access. If it succeeds its result is not used, and the
                // same class is queried again near the end.
                Q = "select chassistypes from win32_systemenclosure";
                LogDebugIPToDisk("WMI Beginning first read with no login: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                try
                {
                    MC = Query.Get();
                }
                catch (Exception ex)
                {
                    // If local device need to use local creds
                    if (Dev.Username != null && Dev.Username.Length > 0)
                    {
                        // WMI refuses explicit credentials on a connection to the local machine,
                        // so a target that is one of LocalIPs keeps running as the current
                        // process. IPAddress.Parse throws for an address that is not literal,
                        // ending the method in the outer catch.
                        if (!NeptusDroid.LocalIPs.Contains(System.Net.IPAddress.Parse(Dev.IPAddress)))
                        {
                            // A name without a domain part is sent as ".\name", which refers to a
                            // local account on the target.
                            if (!Dev.Username.Contains(@"\"))
                            {
                                Options.Username = @".\" + Dev.Username;
                            }
                            else
                                Options.Username = Dev.Username;
                            // Options is shared by reference with every scope built from it below,
                            // so setting the credentials here applies to all of them.
                            Options.Password = NeptusDroid.Decode(Dev.Password);
                            LogDebugIPToDisk("WMI Failed with blank login, trying: " + Options.Username + " (" + NeptusDroid.Decode(Dev.Password).Length + ") - " + ex.Message, Dev);
                        }
                        else
                            LogDebugIPToDisk("WMI Local IP (login skipped): " + LocalIPsSTR, Dev);
                    }
                    else
                    {
                        LogDebugIPToDisk("WMI Failed with blank login and no login set: " + Dev.Username + " (" + NeptusDroid.Decode(Dev.Password).Length + ") - " + ex.Message, Dev);
                        UpdateParameter(Dev, "WMI State", CleanException(ex));
                        // An access-denied answer still shows that a WMI service replied, so a
                        // device with no better type is labelled a Windows device.
                        if (ex.Message.ToLower().Contains("denied") && (Dev.DeviceType == "Network Device" || Dev.DeviceType == ""))
                        {
                            Dev.DeviceType = "Windows Device";
                            LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                        }
                        return;  // Means if a PC with wrong username and password, you wont get any other details
                    }
                }

                // After this pause the scope is rebuilt, so the connection uses Options as it now
                // stands, with credentials when they were added above.
                Thread.Sleep(200);

                // Create a new scope with the required credentials
                Scope = new ManagementScope(@"\\" + Dev.IPAddress + @"\root\cimv2", Options);

                // Get MAC Address
                if (Dev.MACAddress == null || Dev.MACAddress.Length != 12)  // Only check if we do not already have the MAC Address
                {
                    // The MAC is read only when the device has no 12-character MAC yet. The value
                    // from the first connected adapter loses its colons, so 00:1A:2B:3C:4D:5E
                    // becomes 001A2B3C4D5E.
                    Q = "select macaddress from win32_networkadapter where netconnectionstatus=2";
                    LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                    WMIQuery = new ObjectQuery(Q);
                    Query = new ManagementObjectSearcher(Scope, WMIQuery);
                    Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                    MC = Query.Get();
                    Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                    if (Results[0][0] != "Error")
                    {
                        Dev.MACAddress = Results[0][0].Replace(":", "");
                        LogDebugIPToDisk("MAC found via WMI: " + Dev.MACAddress, Dev);
                        Query.Dispose();
                        MC.Dispose();
                    }
                }

                Thread.Sleep(200);

                // WinUpdate - HKLM\Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired
                try
                {
                    // Registry values are read through the StdRegProv class. This switches the
                    // shared Scope to root\default, which is why the namespace is set back to
                    // root\cimv2 before the board query. A reboot is reported as needed when
                    // EnumValues returns a names array for the key.
                    Scope.Options.EnablePrivileges = true;
                    Scope.Path.NamespacePath = @"root\default";
                    Scope.Connect();
                    ManagementClass reg = new ManagementClass(Scope, new ManagementPath("StdRegProv"), null);
                    ManagementBaseObject inParams = reg.GetMethodParameters("EnumValues");
                    inParams.SetPropertyValue("sSubKeyName", @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
                    string RebootRequired = "NO";
                    String[] ResultsKeys = (String[])reg.InvokeMethod("EnumValues", inParams, null).Properties["sNames"].Value;
                    if (ResultsKeys != null)
                        RebootRequired = "YES";
                    UpdateParameter(Dev, "Windows Update Reboot Required", RebootRequired);
                }
                catch (Exception ex)
                {
                    LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
                    UpdateParameter(Dev, "Windows Update Reboot Required", CleanException(ex));
                }

                Thread.Sleep(200);

                // Get Firewall Status
                try
                {
                    Scope = new ManagementScope(@"\\" + Dev.IPAddress + @"\root\CIMV2", Options);
                    Scope.Connect();
                    ManagementClass mc = new ManagementClass(Scope, new ManagementPath("StdRegProv"), null);
                    ManagementBaseObject inParams = mc.GetMethodParameters("EnumKey");

                    inParams["hDefKey"] = 0x80000002;
                    string fwresult = "";
                    string fwbasekey = "SOFTWARE\\Policies\\Microsoft\\WindowsFirewall";
                    inParams["sSubKeyName"] = fwbasekey;
                    ManagementBaseObject outParams = mc.InvokeMethod("EnumKey", inParams, null);
                    // The names array is null when the key does not exist, which triggers the
                    // fallback below.
                    String[] fwsubkeys = (String[])outParams["sNames"];

                    // The policy key is tried first. When it gives no subkeys array, the local
                    // firewall policy key is used instead.
                    if (fwsubkeys == null)
                    {
                        LogDebugIPToDisk("Domain Firewall Reg Failed", Dev);
                        fwbasekey = "SYSTEM\\CurrentControlSet\\services\\SharedAccess\\Parameters\\FirewallPolicy";
                        inParams["sSubKeyName"] = fwbasekey;
                        outParams = mc.InvokeMethod("EnumKey", inParams, null);
                        fwsubkeys = (String[])outParams["sNames"];
                    }

                    // Each profile subkey's EnableFirewall value is read. "1" is shown as ON and
                    // anything else as OFF, with "Profile" cut from the name, so DomainProfile
                    // with 1 and StandardProfile with 0 give "Domain(ON)  Standard(OFF)".
                    foreach (string subkey in fwsubkeys)
                    {
                        inParams = mc.GetMethodParameters("GetStringValue");

                        inParams["sSubKeyName"] = fwbasekey + @"\" + subkey;
                        inParams["sValueName"] = "EnableFirewall";
                        outParams = mc.InvokeMethod("GetDWORDValue", inParams, null);

                        if (outParams.Properties["uValue"].Value != null)
                        {
                            string fw = outParams.Properties["uValue"].Value.ToString();

                            LogDebugIPToDisk("Firewall State: " + inParams["sSubKeyName"] + " | " + fw, Dev);
                            if (fw == "1")
                                fwresult += subkey.Replace("Profile", "") + "(ON)  ";
                            else
                                fwresult += subkey.Replace("Profile", "") + "(OFF)  ";
                        }
                        else
                        {
                            LogDebugIPToDisk("Firewall Profile: " + fwbasekey + @"\" + subkey + " | Not Found ", Dev);
                            fwresult += subkey.Replace("Profile", "") + "(Not Found)  ";
                        }
                    }
                    outParams.Dispose();
                    mc.Dispose();
                    inParams.Dispose();
                    // The profile states are stored together as one trimmed line.
                    UpdateParameter(Dev, "Firewall State", fwresult.Trim());
                }
                catch (Exception ex)
                {
                    LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
                    UpdateParameter(Dev, "Firewall State", CleanException(ex));
                }


                Thread.Sleep(200);

                // Moved down as not always supported
                // Mainboard Details
                Scope.Path.NamespacePath = @"root\cimv2";
                // Columns are read by position, so every index below follows the select list,
                // which is written in alphabetical order; adding or reordering a property shifts
                // the indexes. A board result without exactly four columns is stored as Mainboard
                // Result instead.
                Q = "select manufacturer, product, serialnumber, version from win32_baseboard";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error" && Results[0].Count == 4)
                {
                    UpdateParameter(Dev, "Mainboard Make", Results[0][0]);
                    UpdateParameter(Dev, "Mainboard Model", Results[0][1]);
                    UpdateParameter(Dev, "Mainboard Serial", Results[0][2]);
                    UpdateParameter(Dev, "Mainboard Version", Results[0][3]);
                }
                else
                    UpdateParameter(Dev, "Mainboard Result", Results[0][0]);
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // Computer Details
                Q = "select Caption, DNSHostName, Domain, Manufacturer, Model, Name, PartOfDomain, UserName from win32_computersystem";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error")
                {
                    UpdateParameter(Dev, "Caption", Results[0][0]);
                    UpdateParameter(Dev, "DNSHostName", Results[0][1]);
                    // The host name is filled only if still unknown or an error placeholder,
                    // trying DNSHostName, then Name, then Caption. A short name then gets the
                    // domain appended, so "pc01" in "example.local" becomes "pc01.example.local".
                    if (Dev.Hostname == null || Dev.Hostname.StartsWith("<") || Dev.Hostname == "")
                        Dev.Hostname = Results[0][1];
                    UpdateParameter(Dev, "Domain", Results[0][2]);
                    Dev.Domain = Results[0][2];
                    UpdateParameter(Dev, "Manufacturer", Results[0][3]);
                    UpdateParameter(Dev, "Model", Results[0][4]);
                    UpdateParameter(Dev, "Name", Results[0][5]);
                    if (Dev.Hostname == null || Dev.Hostname.StartsWith("<") || Dev.Hostname == "")
                        Dev.Hostname = Results[0][5];
                    UpdateParameter(Dev, "PartOfDomain", Results[0][6]);
                    UpdateParameter(Dev, "UserName", Results[0][7]);
                    if (Dev.Hostname == null || Dev.Hostname.StartsWith("<") || Dev.Hostname == "")
                        Dev.Hostname = Results[0][0];
                    if (Dev.Hostname != null && !Dev.Hostname.StartsWith("<") && Dev.Hostname != "" && !Dev.Hostname.Contains(".") && Dev.Domain != null && Dev.Domain != "")
                    {
                        LogDebugIPToDisk("Combining Hostname " + Dev.Hostname + " and Domain " + Dev.Domain, Dev);
                        Dev.Hostname = Dev.Hostname + "." + Dev.Domain;
                    }
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // CPU
                int TotalNumLogicalProcs = 0;
                double TotalCPUUsage = 0;
                Q = "select LoadPercentage, name, NumberOfLogicalProcessors from win32_processor";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error")
                {
                    UpdateParameter(Dev, "CPU Type", Results[0][1]);
                    // A single processor row is used as it is. Several rows are averaged for load
                    // and summed for logical cores, so two sockets at 20 % and 40 % with 8 cores
                    // each give 30 and 16.
                    if (Results.Count == 1)
                    {
                        TotalCPUUsage = double.Parse(Results[0][0]);
                        TotalNumLogicalProcs = int.Parse(Results[0][2]);
                    }
                    else
                    {
                        for (int i = 0; i < Results.Count; i++)
                        {
                            TotalCPUUsage += double.Parse(Results[i][0]);
                            TotalNumLogicalProcs += int.Parse(Results[i][2]);
                        }
                        TotalCPUUsage = TotalCPUUsage / Results.Count;
                    }
                    UpdateParameter(Dev, "CPU Usage", TotalCPUUsage.ToString());
                    UpdateParameter(Dev, "CPU Cores", TotalNumLogicalProcs.ToString());
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // Per-process performance data. Its processor time is summed over cores, which is
                // why the top list divides it by the core count from the query above.
                Q = "select idprocess, name, percentprocessortime, privatebytes from Win32_PerfFormattedData_PerfProc_Process";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                // Idle, the _Total row and the scanner's own processes are removed before ranking.
                if (Results[0][0] != "Error")
                {
                    // Remove idle and total
                    Results = Results.Where(o => o[1] != "Idle" && o[1] != "_Total" && o[1] != "NeptusScan" && o[1] != "NeptusDroidWatchdog").ToList();

                    // Process CPU Top 4
                    Results = Results.OrderByDescending(o => long.Parse(o[2])).ToList();
                    // Only the first four rows after sorting by processor time are stored, so 150
                    // on a 4-core machine shows as 37 %.
                    for (int i = 0; i < Results.Count; i++)
                    {
                        if (i == 4)
                            break;

                        List<string> rec = Results[i];
                        string Val = rec[1] + "  ID:" + rec[0] + " (" + (int)((double.Parse(rec[2]) / TotalNumLogicalProcs)) + " %)";
                        UpdateParameter(Dev, "Top CPU Process " + (i + 1), Val);
                    }

                    // Process RAM Top 4
                    Results = Results.OrderByDescending(o => long.Parse(o[3])).ToList();
                    for (int i = 0; i < Results.Count; i++)
                    {
                        if (i == 4)
                            break;
                        List<string> rec = Results[i];
                        // Private bytes are shown in MB by dividing by 1,048,576, so 524,288,000
                        // becomes 500 MB.
                        string Val = rec[1] + "  ID:" + rec[0] + " (" + (long.Parse(rec[3]) / (1024 * 1024)) + " MB)";
                        UpdateParameter(Dev, "Top RAM Process " + (i + 1), Val);
                    }
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // Disk Physical Model
                Q = "select model, size from win32_diskdrive";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error")
                {
                    for (int i = 0; i < Results.Count; i++)
                    {
                        // Counters are two digits, such as "01" and "02", so the parameter names
                        // sort in order.
                        string Ctr = (i + 1).ToString().PadLeft(2, '0');
                        UpdateParameter(Dev, "Disk Phys Model " + Ctr, Results[i][0]);
                        double S = 0;
                        // Size in bytes is divided by 1,048,576 and again by 1,024 to give GB,
                        // rounded by the format, so 500,107,862,016 bytes shows as 466 GB.
                        if (double.TryParse(Results[i][1], out S))
                            UpdateParameter(Dev, "Disk Phys Size " + Ctr, (S / 1048576 / 1024).ToString("#0") + " GB");
                    }
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // Disk Logical
                Q = "select description, deviceid, freespace, providername, size, volumename from win32_logicaldisk";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error")
                {
                    for (int i = 0; i < Results.Count; i++)
                    {
                        // Logical disks are keyed by device ID, as in "Disk Logcl Type C:". Free
                        // space and size are shown in MB without a unit, and empty values are
                        // skipped.
                        UpdateParameter(Dev, "Disk Logcl Type " + Results[i][1], Results[i][0]);
                        if (Results[i][2].Length > 0)
                            UpdateParameter(Dev, "Disk Logcl Free Space " + Results[i][1], (long.Parse(Results[i][2]) / 1048576).ToString("#0"));
                        if (Results[i][3].Length > 0)
                            UpdateParameter(Dev, "Disk Logcl Net Path " + Results[i][1], Results[i][3]);
                        if (Results[i][4].Length > 0)
                            UpdateParameter(Dev, "Disk Logcl Size " + Results[i][1], (long.Parse(Results[i][4]) / 1048576).ToString("#0"));
                        UpdateParameter(Dev, "Disk Logcl Vol Name " + Results[i][1], Results[i][5]);
                    }
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // Disk Performance
                Q = "select name, percentdiskreadtime, percentdiskwritetime, percentidletime from Win32_PerfFormattedData_PerfDisk_LogicalDisk";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error")
                {
                    for (int i = 0; i < Results.Count; i++)
                    {
                        // Only instances whose name contains a colon, the drive letters, are kept,
                        // which leaves out the _Total row.
                        if (Results[i][0].Contains(":"))
                        {
                            UpdateParameter(Dev, "Disk Perf Read % " + Results[i][0], Results[i][1]);
                            UpdateParameter(Dev, "Disk Perf Write % " + Results[i][0], Results[i][2]);
                            UpdateParameter(Dev, "Disk Perf Idle % " + Results[i][0], Results[i][3]);
                        }
                    }
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // Video
                Q = "select adapterRam, caption, VideoModeDescription from win32_VideoController";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error")
                {
                    for (int i = 0; i < Results.Count; i++)
                    {
                        int intRes = 0;
                        // Adapter memory in bytes is turned into MB. A value above 2,147,483,647
                        // does not fit an int, so TryParse fails and it shows as 0 MB.
                        if (int.TryParse(Results[i][0], out intRes))
                            intRes = intRes / 1048576;
                        UpdateParameter(Dev, "Video RAM " + (i + 1), intRes.ToString() + " MB");
                        UpdateParameter(Dev, "Video Card Type " + (i + 1), Results[i][1]);
                        UpdateParameter(Dev, "Video Mode " + (i + 1), Results[i][2]);
                    }
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // OS & RAM & DateTime
                Q = "select caption from win32_operatingsystem";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                // The caption is read first only to choose the second query. Captions containing
                // "Windows XP" get the list without osarchitecture, which gives six columns
                // instead of seven and selects the branch below.
                if (Results[0][0].Contains("Windows XP"))
                    Q = "select caption, csdversion, freephysicalmemory, installdate, lastbootuptime, totalvisiblememorysize from win32_operatingsystem";
                else
                    Q = "select caption, csdversion, freephysicalmemory, installdate, lastbootuptime, osarchitecture, totalvisiblememorysize from win32_operatingsystem";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error")
                {
                    // The device type becomes the caption, with " : " and the service pack text
                    // appended when csdversion is not empty.
                    if (Results[0][1] == "")
                        Dev.DeviceType = Results[0][0];
                    else
                        Dev.DeviceType = Results[0][0] + " : " + Results[0][1];
                    LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                    // For server systems, any earlier parameter whose value is exactly "Invalid
                    // namespace" is dropped.
                    if (Dev.DeviceType.Contains("Server"))
                        Dev.Parameters = Dev.Parameters.Where(o => o.Value != "Invalid namespace").ToList();
                    // Free and total memory arrive in KB, so dividing by 1,024 gives MB.
                    UpdateParameter(Dev, "Memory Free", (long.Parse(Results[0][2]) / 1024) + " MB");
                    // Install and boot times arrive as CIM datetime strings and are converted with
                    // ManagementDateTimeConverter.
                    DateTime InstallDate = ManagementDateTimeConverter.ToDateTime(Results[0][3]);
                    UpdateParameter(Dev, "Install Date", InstallDate.ToString(DateViewFormat));
                    InstallDate = ManagementDateTimeConverter.ToDateTime(Results[0][4]);
                    // Uptime is now minus the last boot, shown as days:hh:mm:ss, so 3 days 4 hours
                    // 5 minutes 6 seconds becomes "3:04:05:06".
                    TimeSpan duration = DateTime.Now.Subtract(InstallDate);
                    UpdateParameter(Dev, "Uptime", duration.Days.ToString() + ":" + duration.Hours.ToString("00") + ":" + duration.Minutes.ToString("00") + ":" + duration.Seconds.ToString("00"));
                    if (Results[0].Count == 6)
                    {
                        UpdateParameter(Dev, "Memory Total", (long.Parse(Results[0][5]) / 1024) + " MB");
                    }
                    else
                    {
                        UpdateParameter(Dev, "OS Architecture", Results[0][5]);
                        UpdateParameter(Dev, "Memory Total", (long.Parse(Results[0][6]) / 1024) + " MB");
                    }
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // Chassis Type
                Q = "select chassistypes from win32_systemenclosure";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error")
                {
                    // Source: https://msdn.microsoft.com/en-us/library/aa394474(v=vs.85).aspx
                    string Result = "";
                    // chassistypes is an array, which ProcessWMI joins with ";". Only a single
                    // code matches a case, so "9" gives Laptop, while "9;10" or an unlisted code
                    // leaves the parameter empty.
                    string Res = Results[0][0].Replace("{", "").Replace("}", "").Trim();
                    switch (Res)
                    {
                        case "1":
                            Result = "Other";
                            break;
                        case "2":
                            Result = "Unknown";
                            break;
                        case "3":
                            Result = "Desktop";
                            break;
                        case "4":
                            Result = "Low Profile Desktop";
                            break;
                        case "5":
                            Result = "Pizza Box";
                            break;
                        case "6":
                            Result = "Mini Tower";
                            break;
                        case "7":
                            Result = "Tower";
                            break;
                        case "8":
                            Result = "Portable";
                            break;
                        case "9":
                            Result = "Laptop";
                            break;
                        case "10":
                            Result = "Notebook";
                            break;
                        case "11":
                            Result = "Hand Held";
                            break;
                        case "12":
                            Result = "Docking Station";
                            break;
                        case "13":
                            Result = "All in One";
                            break;
                        case "14":
                            Result = "Sub Notebook";
                            break;
                        case "15":
                            Result = "Space-Saving";
                            break;
                        case "16":
                            Result = "Lunch Box";
                            break;
                        case "17":
                            Result = "Main System Chassis";
                            break;
                        case "18":
                            Result = "Expansion Chassis";
                            break;
                        case "19":
                            Result = "SubChassis";
                            break;
                        case "20":
                            Result = "Bus Expansion Chassis";
                            break;
                        case "21":
                            Result = "Peripheral Chassis";
                            break;
                        case "22":
                            Result = "Storage Chassis";
                            break;
                        case "23":
                            Result = "Rack Mount Chassis";
                            break;
                        case "24":
                            Result = "Sealed-Case PC";
                            break;
                    }
                    UpdateParameter(Dev, "Chassis Type", Result);
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // Lock State
                Q = "select caption from win32_process where caption='logonui.exe'";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                MC = Query.Get();
                Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                if (Results[0][0] != "Error")
                {
                    string Lockstate = "No";
                    // The lock-screen process running means the session is locked. With no match,
                    // ProcessWMI returns one "None Found" row, which gives No.
                    if (Results.Count == 1 && Results[0][0] != "None Found")
                        Lockstate = "Yes";
                    UpdateParameter(Dev, "Locked", Lockstate);
                }
                Query.Dispose();
                MC.Dispose();

                Thread.Sleep(200);

                // Antivirus
                Scope = new ManagementScope(@"\\" + Dev.IPAddress + @"\root\securitycenter2", Options);
                // The security centre data lives in its own namespace, so a new scope is built
                // with the same Options. A failed query here is caught locally and does not stop
                // the final WMI State.
                Q = "select displayname, pathToSignedProductExe, productstate from antivirusproduct";
                LogDebugIPToDisk("WMI Beginning Read: " + Q, Dev);
                WMIQuery = new ObjectQuery(Q);
                Query = new ManagementObjectSearcher(Scope, WMIQuery);
                Query.Options.Timeout = TimeSpan.FromMilliseconds(BaseTimeout + Rand(0, 500));
                try
                {
                    MC = Query.Get();
                    Results = NeptusDroid.ProcessWMI(MC, Dev, Q);
                    if (Results[0][0] != "Error")
                    {
                        List<string> AVS = new List<string>();

                        // Process antivirus info into ready strings
                        for (int i = 0; i < Results.Count; i++)
                        {
                            string Name = Results[i][0];
                            string Path = Results[i][1];
                            // productstate is turned into hex and read by position. Characters 1-2
                            // of "10" or "11" mean enabled, and characters 3-4 of "00" mean up to
                            // date. For example 266240 is 0x41000, giving "10" and "00", so
                            // Enabled & Up to date. A state with fewer than five hex digits
                            // throws, and no antivirus entries are stored.
                            string S = Int32.Parse(Results[i][2]).ToString("X");

                            LogDebugIPToDisk("WMI AV State: " + Results[i][2] + ":" + S + ":" + S.Substring(1, 2) + ":" + S.Substring(3, 2) + " (" + Path + ")", Dev);

                            string Enabled = "";
                            string Updated = "";

                            if (S.Substring(1, 2) == "10" || S.Substring(1, 2) == "11")
                                Enabled = "Enabled";
                            else
                                Enabled = "Disabled";

                            if (S.Substring(3, 2) == "00")
                                Updated = "Up to date";
                            else
                                Updated = "Out of date";

                            // Save string in list
                            Name += " (" + Enabled + " & " + Updated + ")";
                            // Products without an executable path are left out.
                            if (Path.Trim().Length > 0)
                                AVS.Add(Name);
                        }

                        // Only list the Enabled and Up to date entries if there are any
                        if (AVS.Count(o => o.Contains("(Enabled & Up to date)")) > 0)
                        {
                            // When any product is enabled and current, only those are stored,
                            // numbered 1, 2 and so on by j. Otherwise every product is stored with
                            // its state.
                            for (int i = 0, j = 1; i < AVS.Count; i++)
                            {
                                if (AVS[i].Contains("(Enabled & Up to date)"))
                                    UpdateParameter(Dev, "Antivirus " + (j++).ToString(), AVS[i]);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < AVS.Count; i++)
                            {
                                UpdateParameter(Dev, "Antivirus " + (i + 1), AVS[i]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
                }
                Query.Dispose();
                if (MC != null)
                    MC.Dispose();

                // OK is written only when every step above finished; the catch below writes the
                // exception text instead.
                UpdateParameter(Dev, "WMI State", "OK");
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
                UpdateParameter(Dev, "WMI State", CleanException(ex));
                if (ex.Message.ToLower().Contains("denied") && (Dev.DeviceType == "Network Device" || Dev.DeviceType == ""))
                {
                    Dev.DeviceType = "Windows Device";
                    LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                }
            }
        }

        /// <summary>
        /// Turns a WMI result into rows of strings, one per object, with columns in the order the
        /// object lists its properties. Arrays are joined with ";" and nulls become "". No objects
        /// gives a single "None Found" row, and an exception gives a row of "Error" and the
        /// message, which is what callers test Results[0][0] against. Any read that does not throw
        /// adds WMI to the device's Protocols, even when nothing was found.
        /// </summary>
        public static List<List<string>> ProcessWMI(ManagementObjectCollection vMOC, Device Dev, string Query)
        {
            List<List<string>> Results = new List<List<string>>();

            // Process return list
            try
            {
                List<ManagementObject> objects = vMOC.Cast<ManagementObject>().ToList();
                for (int i = 0; i < objects.Count; i++)
                {
                    ManagementObject mo = objects[i];

                    List<string> Row = new List<string>();
                    List<string> PropertyNames = new List<string>();
                    List<System.Management.PropertyData> mdata = mo.Properties.Cast<System.Management.PropertyData>().ToList();
                    for (int j = 0; j < mdata.Count; j++)
                    {
                        System.Management.PropertyData pd = mdata[j];

                        if (i == 0)
                            PropertyNames.Add(pd.Name);

                        if (pd.IsArray && pd.Value != null)
                        {
                            string Val = "";
                            for (int k = 0; k < ((Array)pd.Value).Length; k++)
                            {
                                Val += ((Array)pd.Value).GetValue(k) + ";";
                            }
                            if (Val.EndsWith(";"))
                                Val = Val.Substring(0, Val.Length - 1);
                            Row.Add(Val);
                            // Only values read while fewer than five rows are complete are logged,
                            // which keeps large results such as the process list short in the
                            // debug log.
                            if (Results.Count < 5)
                                LogDebugIPToDisk("WMI Read: " + Query + " Result: " + Val, Dev);
                        }
                        else
                        {
                            object val = pd.Value ?? "";
                            Row.Add(val.ToString());
                            if (Results.Count < 5)
                                LogDebugIPToDisk("WMI Read: " + Query + " Result: " + val.ToString(), Dev);
                        }
                    }
                    Results.Add(Row);
                }
                if (Results.Count == 0)
                    Results.Add(new List<string>() { "None Found" });
                AddRemoveProtocol(Dev, "WMI", true);
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception: " + Query + " : " + ex.Message, Dev);
                Results.Add(new List<string>() { "Error", ex.Message });
            }
            return Results;
        }

        /// <summary>
        /// Stores a name/value pair on the device, replacing any entry with the same name; the
        /// replaced entry moves to the end. A null value becomes "" and values are trimmed. A new
        /// list is assigned each time, so an earlier reference to Parameters does not see the
        /// change.
        /// </summary>
        public static void UpdateParameter(Device Dev, string Name, string Value)
        {
            try
            {
                if (Dev.Parameters == null)
                    Dev.Parameters = new List<Parameter>();
                if (Value == null)
                    Value = "";
                Dev.Parameters = Dev.Parameters.Where(o => o.Name != Name).ToList();  // Push any dupes out of the list
                Dev.Parameters.Add(new Parameter() { Name = Name, Value = Value.Trim() });
                LogDebugIPToDisk("Parameter: " + Name + " Value: " + Value.Trim(), Dev);
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception:" + ex.Message, Dev);
            }
        }

        /// <summary>
        /// Thread entry point for one device: it calls ScanIP when the DeviceThread has a Device.
        /// The first log call does not fail even when Device is null, since LogDebugIPToDisk
        /// catches its own errors.
        /// </summary>
        public static void RunThread(DeviceThread DT)
        {
            try
            {
                LogDebugIPToDisk("RunThread Beginning", DT.Device);
                if (DT.Device != null)
                {
                    ScanIP(DT);
                    LogDebugIPToDisk("RunThread Ending", DT.Device);
                }
            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + NeptusDroid.CleanException(Ex));
            }
        }

        /// <summary>
        /// Appends one line to the main log: timestamp, process ID, build, an optional retry tag,
        /// the calling method and the message. When the direct caller is in this class, the method
        /// one frame further up is named instead, so messages from helpers point at the code that
        /// called into them. The file is moved to -Previous.log once it passes 50,000,000 bytes,
        /// keeping one old copy. Up to three writes are tried 100 ms apart, and every error is
        /// swallowed.
        /// </summary>
        public static void LogToDisk(string Msg)
        {
            try
            {
                // Get the method name of the calling function
                StackFrame callStack = new StackFrame(1);
                MethodBase Method = callStack.GetMethod();
                Type ClassType = Method.DeclaringType;
                if (ClassType == typeof(NeptusDroid))
                {
                    callStack = new StackFrame(2);
                    Method = callStack.GetMethod();
                    ClassType = Method.DeclaringType;
                }
                // A caller from the watchdog type is logged by class name alone instead of class
                // and method.
                string AllText = ClassType + "." + Method.Name;

                // Clean up text returned by Dispatcher Timer events
                if (AllText.StartsWith("NeptusDroidWatchdog.NeptusDroidWatchdog"))
                    AllText = ClassType.Name;

                string Path = AppLogPath + "NeptusDroid";
                try
                {
                    // Archive log file
                    if (File.Exists(Path + ".log"))
                    {
                        FileInfo FI = new FileInfo(Path + ".log");
                        if (FI.Length > 50 * 1000000)
                        {
                            if (File.Exists(Path + "-Previous.log"))
                                File.Delete(Path + "-Previous.log");
                            FI.MoveTo(Path + "-Previous.log");
                        }
                    }
                }
                catch (Exception)
                {
                    // in use - drop through
                }

                string RetryText = "";
                // Retries cover another thread holding the file. The retry number is written as
                // R(1) or R(2) before the caller name.
                for (int i = 0; i < 3; i++) // Retry in case locked by another thread
                {
                    try
                    {
                        if (i > 0)
                            RetryText = "R(" + i + ")";
                        string Value = DateTime.Now.ToString(DateISO) + ", PID:" + ProcessID + ", Build:" + BuildVersion + ", " + RetryText + AllText + "," + Msg;
                        using (StreamWriter sw = new StreamWriter(Path + ".log", true))
                        {
                            sw.WriteLine(Value);
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes a line to a separate log for one device, but only when its IP is listed in
        /// DebugIPs. The settings file is read on every call to refresh that list, so edits apply
        /// without a restart. When the file is missing, a note goes to the main log each time and
        /// the previous list is kept. Every error is swallowed.
        /// </summary>
        public static void LogDebugIPToDisk(string Msg, Device Dev)
        {
            try
            {
                if (File.Exists(AppConfigPath + "NeptusDroid.ini"))
                {
                    // Read debug IP settings
                    StreamReader sr = new StreamReader(AppConfigPath + "NeptusDroid.ini");
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith("DebugIPs: "))
                        {
                            line = line.Substring(line.IndexOf(": ") + 2).Trim();
                            line = line.Replace(";", ",").Replace(" ", ",");
                            DebugIPs = line.Split(',').ToList();
                            for (int i = 0; i < DebugIPs.Count; i++)
                                DebugIPs[i] = DebugIPs[i].Trim();
                        }
                    }
                    sr.Close();

                    DebugIPs = DebugIPs.Distinct().ToList();
                }
                else
                    LogToDisk(AppConfigPath + "NeptusDroid.ini not found");

                // Nothing is written for an IP that is not in the list, even though the settings
                // file has already been read.
                if (DebugIPs.Count == 0 || !DebugIPs.Contains(Dev.IPAddress))
                    return;

                // Get the method name of the calling function
                Msg = Msg.Replace("\n", "").Replace("\r", "");
                // Unlike LogToDisk, this always names the direct caller, even when it is a helper
                // in this class.
                StackFrame callStack = new StackFrame(1);
                MethodBase Method = callStack.GetMethod();
                Type ClassType = Method.DeclaringType;
                string AllText = ClassType + "." + Method.Name;

                // Archive log file
                if (File.Exists(NeptusDroid.AppLogPath + "NeptusDroid-Debug-" + Dev.IPAddress + ".log"))
                {
                    FileInfo FI = new FileInfo(NeptusDroid.AppLogPath + "NeptusDroid-Debug-" + Dev.IPAddress + ".log");
                    // Each per-IP file rotates at 50,000,000 bytes to a -Previous.log with the
                    // same IP in its name.
                    if (FI.Length > 50 * 1000000)
                    {
                        if (File.Exists(NeptusDroid.AppLogPath + "NeptusDroid-Debug-" + Dev.IPAddress + "-Previous.log"))
                            File.Delete(NeptusDroid.AppLogPath + "NeptusDroid-Debug-" + Dev.IPAddress + "-Previous.log");
                        FI.MoveTo(NeptusDroid.AppLogPath + "NeptusDroid-Debug-" + Dev.IPAddress + "-Previous.log");
                    }
                }
                string RetryText = "";
                // Two attempts, with a random pause of 0 to 99 ms between them, since other
                // threads may be writing the same device's file.
                for (int i = 0; i < 2; i++) // Retry in case locked by another thread
                {
                    try
                    {
                        if (i > 0)
                            RetryText = "R(" + i + ")";
                        String Value = DateTime.Now.ToString(DateISO) + ", PID:" + NeptusDroid.ProcessID + ", Build:" + BuildVersion + ", " + Dev.IPAddress + ", " + RetryText + AllText + ", " + Msg;
                        using (StreamWriter sw = new StreamWriter(NeptusDroid.AppLogPath + "NeptusDroid-Debug-" + Dev.IPAddress + ".log", true))
                        {
                            sw.WriteLine(Value);
                            sw.Close();
                            sw.Dispose();
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(NeptusDroid.Rand(0, 100));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs "arp -a" once and retries the MAC lookup for online devices that still have no MAC,
        /// logging whether each was found. It does nothing when every online device already has a
        /// MAC.
        /// </summary>
        public static void ReprocessARPInfo()
        {
            try
            {
                // Redo ARP results for any devices not found in previous cycle
                List<DeviceThread> DevicesWithNoMAC = DeviceThreads.Where(o => o.Device.Status == "Online" && o.Device.MACAddress == null).ToList();
                if (DevicesWithNoMAC.Count > 0)
                {
                    // Update ARP Results
                    ArpResults = NeptusDroid.RunCMD("arp", "-a");
                    LogToDisk("Reprocessing " + DevicesWithNoMAC.Count + " MAC Addresses");
                    for (int i = 0; i < DevicesWithNoMAC.Count; i++)
                    {
                        GetARPInfo(DevicesWithNoMAC[i].Device);
                        if (DevicesWithNoMAC[i].Device.MACAddress != null)
                            LogDebugIPToDisk("Found MAC: " + DevicesWithNoMAC[i].Device.MACAddress, DevicesWithNoMAC[i].Device);
                        else
                            LogDebugIPToDisk("Still can't find MAC via ARP", DevicesWithNoMAC[i].Device);

                    }
                }

            }
            catch (Exception Ex)
            {
                NeptusDroid.LogToDisk("Application Exception: " + NeptusDroid.CleanException(Ex));
            }
        }

        public static void GetARPInfo(Device Dev)
        {
            try
            {
                // Look for MAC Addresses in the ARP results which contains the IP address and "dynamic"
                int Index;
                string Results = "";
                if (ArpResults.Contains(" " + Dev.IPAddress + "  ") && ArpResults.ToLower().Contains("dynamic"))
                {
                    // The start is the match position plus the IP length plus 3, covering the
                    // leading space and the two trailing spaces. The text up to the next "dynamic"
                    // must not cross a line break; if it does, the word belongs to a later entry
                    // and this IP is treated as not found.
                    Index = ArpResults.IndexOf(" " + Dev.IPAddress + "  ") + Dev.IPAddress.Length + 3;
                    int Length = ArpResults.IndexOf("dynamic", Index) - Index;
                    if (Length > 0 && !ArpResults.Substring(Index, Length).Contains('\n'))
                    {
                        // After trimming, the first 17 characters are the dashed MAC, so
                        // "00-1a-2b-3c-4d-5e" becomes "001A2B3C4D5E". A MAC that already has 12
                        // characters is kept.
                        Results = ArpResults.Substring(Index, ArpResults.IndexOf("dynamic", Index) - Index).Trim();
                        if (Dev.MACAddress == null || Dev.MACAddress.Length != 12)  // Update MAC Address only if not already set
                            Dev.MACAddress = Results.Substring(0, 17).Replace("-", "").ToUpper();
                        // ARP is recorded as a protocol whenever the entry is found, even when the
                        // existing MAC was kept.
                        AddRemoveProtocol(Dev, "ARP", true);
                        LogDebugIPToDisk("MAC found via ARP: " + Dev.MACAddress, Dev);
                    }
                    else
                    {
                        AddRemoveProtocol(Dev, "ARP", false);
                        LogDebugIPToDisk("MAC not found via ARP", Dev);
                    }
                }
                else
                {
                    AddRemoveProtocol(Dev, "ARP", false);
                    LogDebugIPToDisk("MAC not found via ARP (Probably over VPN or L3 segment)", Dev);
                }
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
            }
        }

        /// <summary>
        /// Parses PortsToScan, connects to each port in turn through ScanPort, then stores
        /// OpenPorts as a parameter. Entries are split on commas with spaces removed, and "a-b" is
        /// an inclusive range, so "22, 80, 8000-8002" scans 22, 80, 8000, 8001 and 8002. Any
        /// malformed, reversed or out-of-range entry is logged, and the method returns before
        /// scanning anything.
        /// </summary>
        public static void CheckOpenPorts(Device Dev)
        {
            try
            {
                // OpenPorts is cleared here, but OpenPortList is left to the caller; ScanIP resets
                // it before calling.
                Dev.OpenPorts = "";

                // Exit for no scan
                if (PortsToScan.Length == 0)
                {
                    LogToDisk("No Ports To Scan: " + PortsToScan);
                    return;
                }

                // Parse ports to check
                List<int> Ports = new List<int>();
                List<string> Check = PortsToScan.Split(',').ToList();

                for (int i = 0; i < Check.Count; i++)
                {
                    Check[i] = Check[i].Replace(" ", "");
                    if (Check[i].Contains("-"))
                    {
                        string[] Splits = Check[i].Split('-');
                        if (Splits.Length != 2)
                        {
                            LogToDisk("Invalid Port Range: " + Check[i]);
                            return;
                        }
                        int StartPort;
                        if (!int.TryParse(Splits[0], out StartPort))
                        {
                            LogToDisk("Invalid End Port: " + Splits[0]);
                            return;
                        }
                        int EndPort;
                        if (!int.TryParse(Splits[1], out EndPort))
                        {
                            LogToDisk("Invalid Start Port: " + Splits[1]);
                            return;
                        }
                        if (StartPort > EndPort)
                        {
                            LogToDisk("Invalid Port Range: Start port must be smaller than End port");
                            return;
                        }
                        if (StartPort < 1 || StartPort > 65535)
                        {
                            LogToDisk("Invalid Start Port: " + StartPort);
                            return;
                        }
                        if (EndPort < 1 || EndPort > 65535)
                        {
                            LogToDisk("Invalid End Port: " + EndPort);
                            return;
                        }
                        for (int j = StartPort; j <= EndPort; j++)
                            Ports.Add(j);
                    }
                    else
                    {
                        int intRes;
                        if (!int.TryParse(Check[i], out intRes))
                        {
                            LogToDisk("Invalid Port: " + Check[i]);
                            return;
                        }
                        if (intRes < 1 || intRes > 65535)
                        {
                            LogToDisk("Invalid Port: " + intRes);
                            return;
                        }
                        Ports.Add(intRes);
                    }
                }

                // Scan ports
                for (int i = 0; i < Ports.Count; i++)
                    ScanPort(Dev, Ports[i]);
                // Stored after all ports have been tried, listing each open port with its connect
                // time.
                UpdateParameter(Dev, "Open Ports", Dev.OpenPorts);
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
            }
        }

        /// <summary>
        /// Tries a TCP connect and reports whether it completed within PortScanTimeout. An open
        /// port also marks the device Online, is added to OpenPortList and is appended to OpenPorts
        /// with its connect time in ms, giving text like "80 (3); 443 (5)". A refused connection
        /// ends the wait quickly but leaves Connected false, so it counts as closed.
        /// </summary>
        public static bool ScanPort(Device Dev, int Port)
        {
            bool Success = false;
            try
            {
                DateTime ScanStart = DateTime.Now;
                TcpClient tcpClient = new TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
                DateTime ConnectStart = DateTime.Now;
                // BeginConnect starts the attempt, and the wait handle bounds how long the scan
                // waits for it.
                IAsyncResult result = tcpClient.BeginConnect(Dev.IPAddress, Port, null, null);

                // Max wait
                if (result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(PortScanTimeout)) && tcpClient.Connected)
                {
                    int DurationInMs = (int)DateTime.Now.Subtract(ConnectStart).TotalMilliseconds;

                    // mark the status as online if at least one port is open
                    Dev.Status = "Online";
                    Dev.OpenPortList.Add(Port);
                    NeptusDroid.LogDebugIPToDisk("Open Port: " + Port + "(" + DateTime.Now.Subtract(ScanStart).TotalSeconds.ToString("0.0000") + "s)", Dev);

                    // Save the port number.
                    if (Dev.OpenPorts.Length > 0)
                    {
                        // A port whose "port (" text is already in OpenPorts is not appended
                        // again.
                        if (!Dev.OpenPorts.Contains(Port + " ("))
                            Dev.OpenPorts += "; " + Port + " (" + DurationInMs + ")";
                    }
                    else
                        Dev.OpenPorts += Port + " (" + DurationInMs + ")";

                    Success = true;
                }
                else
                    NeptusDroid.LogDebugIPToDisk("Closed Port: " + Port + "(Timeout of " + PortScanTimeout + "ms used)", Dev);

                // The client is closed whether or not the connect finished, which abandons an
                // attempt still pending.
                tcpClient.Close();
            }
            catch (Exception ex)
            {
                NeptusDroid.LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
            }
            return Success;
        }

        /// <summary>
        /// Adds or removes a port number in OpenPorts as a semicolon list, then collapses doubled
        /// separators and drops a leading one, so removing 80 from "80;443" leaves "443".
        /// </summary>
        public static void AddRemovePort(Device Dev, int Port, bool IsAdding)
        {
            try
            {
                if (Dev.OpenPorts == null)
                    Dev.OpenPorts = "";
                if (IsAdding)
                {
                    if (!Dev.OpenPorts.Contains(Port.ToString()))
                    {
                        Dev.OpenPorts += ";" + Port;
                        NeptusDroid.LogDebugIPToDisk("Port Added " + Port, Dev);
                    }
                }
                else
                {
                    if (Dev.OpenPorts.Contains(Port.ToString()))
                    {
                        Dev.OpenPorts = Dev.OpenPorts.Replace(Port.ToString(), "");
                        NeptusDroid.LogDebugIPToDisk("Port Removed " + Port, Dev);
                    }
                }
                Dev.OpenPorts = Dev.OpenPorts.Replace(";;", ";");
                if (Dev.OpenPorts.StartsWith(";"))
                    Dev.OpenPorts = Dev.OpenPorts.Substring(1);
            }
            catch (Exception ex)
            {
                NeptusDroid.LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
            }
        }

        /// <summary>
        /// Identifies a device from SNMP system values and, for some device families, reads vendor
        /// tables. A first SNMPv1 read of the system name decides whether the controller branch
        /// runs. Otherwise SNMPv2 reads set the type, contact, name, location, uptime and a MAC,
        /// then vendor checks run in order and the first match returns. Results beginning with
        /// "Error: " are treated as no reply, and a failed first v2 read removes SNMP from
        /// Protocols and ends the method.
        /// </summary>
        public static void GetSNMPInfo(Device Dev)
        {
            try
            {
                List<OIDItem> SNMPRecords = new List<OIDItem>();

                // Controller Records
                string StrValue = GetSNMPOID("1.3.6.1.2.1.1.5.0", Dev, SnmpVersion.Ver1, SnmpCommunity);
                // This branch uses v1 throughout and returns at its end, so none of the v2 reads
                // below run for these devices.
                if (StrValue.ToLower().Contains("pacom system number"))
                {
                    AddRemoveProtocol(Dev, "SNMP", true);

                    StrValue = GetSNMPOID("1.3.6.1.2.1.1.1.0", Dev, SnmpVersion.Ver1, SnmpCommunity).Trim();
                    // Convert the hex in the return to Ascii e.g. 3137342E372E372E33 is 174.7.7.3
                    try
                    {
                        // Spaces are removed and each pair of hex digits becomes a byte. Text that
                        // is not hex throws and StrValue keeps the raw trimmed value, and an odd
                        // final digit is ignored.
                        string ByteStr = StrValue.Replace(" ", "");
                        Byte[] Data = new byte[ByteStr.Length / 2];
                        for (int i = 0; i < Data.Length; i++)
                        {
                            Data[i] = Convert.ToByte(ByteStr.Substring(i * 2, 2), 16);
                        }
                        StrValue = System.Text.Encoding.ASCII.GetString(Data);
                    }
                    catch(Exception)
                    {
                        // Can't do anything here
                    }
                    Dev.DeviceType = "Pacom Controller " + StrValue;
                    LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                    // The raw values are read again for the parameters, so Version holds the
                    // undecoded text.
                    StrValue = GetSNMPOID("1.3.6.1.2.1.1.5.0", Dev, SnmpVersion.Ver1, SnmpCommunity);
                    UpdateParameter(Dev, "Controller ID", StrValue);
                    StrValue = GetSNMPOID("1.3.6.1.2.1.1.1.0", Dev, SnmpVersion.Ver1, SnmpCommunity);
                    UpdateParameter(Dev, "Version", StrValue);
                    StrValue = GetSNMPOID("1.3.6.1.2.1.1.3.0", Dev, SnmpVersion.Ver1, SnmpCommunity);
                    UpdateParameter(Dev, "Uptime", StrValue);
                    StrValue = GetSNMPOID("1.3.6.1.2.1.1.4.0", Dev, SnmpVersion.Ver1, SnmpCommunity);
                    UpdateParameter(Dev, "SNMP Contact", StrValue);
                    StrValue = GetSNMPOID("1.3.6.1.2.1.1.5.0", Dev, SnmpVersion.Ver1, SnmpCommunity);
                    UpdateParameter(Dev, "SNMP Name", StrValue);
                    StrValue = GetSNMPOID("1.3.6.1.2.1.1.6.0", Dev, SnmpVersion.Ver1, SnmpCommunity);
                    UpdateParameter(Dev, "SNMP Location", StrValue);

                    // Fix up missing MAC Address
                    if (Dev.MACAddress == null)
                    {
                        // With no MAC yet, the address of interface 1 is used if it has 12
                        // characters after removing spaces and dashes.
                        StrValue = GetSNMPOID("1.3.6.1.2.1.2.2.1.6.1", Dev, SnmpVersion.Ver1, SnmpCommunity);
                        StrValue = StrValue.Replace(" ", "").Replace("-", "").ToUpper();
                        if (StrValue.Length == 12)
                        {
                            Dev.MACAddress = StrValue.Replace(" ", "").Replace("-", "").ToUpper();
                            LogDebugIPToDisk("MAC found via SNMP: " + Dev.MACAddress, Dev);
                        }
                    }
                    return;
                }
                StrValue = GetSNMPOID("1.3.6.1.2.1.1.1.0", Dev, SnmpVersion.Ver2, SnmpCommunity);
                if (StrValue.StartsWith("Error: "))
                {
                    AddRemoveProtocol(Dev, "SNMP", false);
                    return;  // If error abort
                }
                else
                    AddRemoveProtocol(Dev, "SNMP", true);
                // The system description becomes the device type and is used again below to pick
                // the vendor branches.
                Dev.DeviceType = StrValue;
                StrValue = GetSNMPOID("1.3.6.1.2.1.1.4.0", Dev, SnmpVersion.Ver2, SnmpCommunity);
                UpdateParameter(Dev, "SNMP Contact", StrValue);
                StrValue = GetSNMPOID("1.3.6.1.2.1.1.5.0", Dev, SnmpVersion.Ver2, SnmpCommunity);
                UpdateParameter(Dev, "SNMP Name", StrValue);
                StrValue = GetSNMPOID("1.3.6.1.2.1.1.6.0", Dev, SnmpVersion.Ver2, SnmpCommunity);
                UpdateParameter(Dev, "SNMP Location", StrValue);
                // A location with this prefix adds the same prefix to the type, which later keeps
                // the Windows branch from replacing it.
                if (StrValue.StartsWith("iSTAR"))
                    Dev.DeviceType = "iStar - " + Dev.DeviceType;
                LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                StrValue = GetSNMPOID("1.3.6.1.2.1.1.3.0", Dev, SnmpVersion.Ver2, SnmpCommunity);
                UpdateParameter(Dev, "Uptime", StrValue);

                // This MAC candidate is accepted only when it is 12 characters after removing
                // spaces and dashes, not an error, not all zeros, and the device has no MAC yet.
                // Otherwise the address of interface 2 is tried, rejecting values that contain
                // "?".
                StrValue = GetSNMPOID("1.3.6.1.2.1.17.1.1.0", Dev, SnmpVersion.Ver2, SnmpCommunity);
                string S = StrValue.Replace(" ", "").Replace("-", "");  // Remove spaces or dashes
                if (S.Length == 12 && !S.StartsWith("Error:") && Dev.MACAddress == null && S != "000000000000")
                {
                    Dev.MACAddress = S.ToUpper();
                    LogDebugIPToDisk("MAC found via SNMP2: " + Dev.MACAddress, Dev);
                }
                else if (Dev.MACAddress == null)
                {
                    StrValue = GetSNMPOID("1.3.6.1.2.1.2.2.1.6.2", Dev, SnmpVersion.Ver2, SnmpCommunity);
                    if (!StrValue.Contains("?") && StrValue.Replace(" ", "").Replace("-", "").Length == 12)
                    {
                        Dev.MACAddress = StrValue.Replace(" ", "").Replace("-", "").ToUpper();
                        LogDebugIPToDisk("MAC found via SNMP: " + Dev.MACAddress, Dev);
                    }
                }

                //.1.3.6.1.4.1.39165.1.5.0- PartNO
                //.1.3.6.1.4.1.39165.1.3.0 - Ver
                //.1.3.6.1.4.1.39165.1.4.0 - MAC ADDR (hardware add), 'Device MAC Address'
                //.1.3.6.1.4.1.39165.1.6.0 - OID, 'Manufacturer Identification Information' 
                //.1.3.6.1.4.1.39165.1.1.0 - Model #, 'Device Model'
                // Check for Hikvision
                StrValue = GetSNMPOID("1.3.6.1.4.1.39165.1.6.0", Dev, SnmpVersion.Ver2, SnmpCommunity);
                // An exact match of this value selects one vendor. Its model, version and MAC OIDs
                // are read and the method returns.
                if (StrValue == "Hikvision")
                {
                    Dev.DeviceType = "Hikvision " + GetSNMPOID("1.3.6.1.4.1.39165.1.1.0", Dev, SnmpVersion.Ver2, SnmpCommunity);
                    LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                    Dev.Version = GetSNMPOID("1.3.6.1.4.1.39165.1.3.0", Dev, SnmpVersion.Ver2, SnmpCommunity);

                    // Get MAC Address for Hikvision Only
                    StrValue = GetSNMPOID("1.3.6.1.4.1.39165.1.4.0", Dev, SnmpVersion.Ver2, SnmpCommunity);
                    if (Dev.MACAddress == null && StrValue.Replace(" ", "").Replace("-", "").Length == 12)
                    {
                        Dev.MACAddress = StrValue.Replace(" ", "").Replace("-", "").ToUpper();
                        LogDebugIPToDisk("MAC found via SNMP: " + Dev.MACAddress, Dev);
                    }
                    return;  // Found Hikvision
                }
                // The system description is read again and trimmed for the vendor checks that look
                // inside it.
                StrValue = GetSNMPOID("1.3.6.1.2.1.1.1.0", Dev, SnmpVersion.Ver2, SnmpCommunity).Trim();
                if (StrValue.Contains("Hikvision"))
                {
                    Dev.DeviceType = "Hikvision Device";
                    LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);

                    // Get Disk Status
                    SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.50001.1.241.1.3", Dev, SnmpVersion.Ver2, SnmpCommunity);
                    // Disk status codes 0 and 5 get names; other codes are stored as returned.
                    for (int i = 0; i < SNMPRecords.Count; i++)
                    {
                        if (SNMPRecords[i].Value == "0")
                            SNMPRecords[i].Value = "Normal";
                        else if (SNMPRecords[i].Value == "5")
                            SNMPRecords[i].Value = "Sleeping";
                        UpdateParameter(Dev, "Disk Status " + (i + 1), SNMPRecords[i].Value);
                    }

                    // Get Disk Capacities
                    SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.50001.1.241.1.5", Dev, SnmpVersion.Ver2, SnmpCommunity);
                    for (int i = 0; i < SNMPRecords.Count; i++)
                    {
                        // Capacity divided by 1,024 is labelled GB, so 4,096,000 shows as "4000
                        // GB". A value that is not an int throws and ends the method.
                        int Capacity = int.Parse(SNMPRecords[i].Value);
                        UpdateParameter(Dev, "Disk Size " + (i + 1), (Capacity / 1024) + " GB");
                    }
                    return;
                }

                // https://www.oidview.com/mibs/674/ENTITY-MIB.html
                if (StrValue.Contains("Windows") && !Dev.DeviceType.StartsWith("iStar - "))
                {
                    // A description containing Windows, on a device not given the location prefix
                    // above, selects the server branch. Its tables are only read when the model
                    // OID exists, and the method returns either way.
                    Dev.DeviceType = StrValue;
                    LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);

                    // Get Server Model
                    StrValue = GetSNMPOID("1.3.6.1.4.1.674.10892.1.300.10.1.9.1", Dev, SnmpVersion.Ver2, SnmpCommunity);
                    if (!StrValue.Contains("SNMP No-Such-Object"))
                    {
                        UpdateParameter(Dev, "Server Model", StrValue);

                        // Get RAID Temperature
                        StrValue = GetSNMPOID("1.3.6.1.4.1.674.10892.1.700.20.1.6.1.1", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        double result;
                        if (double.TryParse(StrValue, out result))
                        {
                            // The raw value is in tenths, so 385 is shown as "38.5 C".
                            UpdateParameter(Dev, "RAID Temperature", (result / 10).ToString("##.#") + " C");
                        }

                        // Get Service Tag
                        StrValue = GetSNMPOID("1.3.6.1.4.1.674.10892.1.300.10.1.11.1", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        UpdateParameter(Dev, "Service Tag", StrValue);

                        // Get RAID Controller List https://www.oidview.com/mibs/674/PERC6-MIB.html
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.130.1.1.2", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        // Each table walk stores one parameter per row with a two-digit counter,
                        // such as "01" and "02", so the names sort in row order.
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            UpdateParameter(Dev, "RAID Controller " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get RAID Controller Versions
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.130.1.1.8", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            UpdateParameter(Dev, "RAID Controller Version " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get RAID Virtual Disk Capacities
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.140.1.1.6", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            // Capacity divided by 1,024 is labelled GB, so 571,392 becomes 558 GB.
                            UpdateParameter(Dev, "RAID VDisk Capacity " + Ctr, (long.Parse(SNMPRecords[i].Value) / 1024).ToString() + " GB");
                        }

                        // Get RAID VDisk Layout
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.140.1.1.13", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');

                            // Codes with a case become names; unlisted codes are stored as the raw
                            // number.
                            switch (SNMPRecords[i].Value)
                            {
                                case "1":
                                    SNMPRecords[i].Value = "Concatenated";
                                    break;
                                case "2":
                                    SNMPRecords[i].Value = "RAID 0";
                                    break;
                                case "3":
                                    SNMPRecords[i].Value = "RAID 1";
                                    break;
                                case "4":
                                    SNMPRecords[i].Value = "RAID 2";
                                    break;
                                case "5":
                                    SNMPRecords[i].Value = "RAID 3";
                                    break;
                                case "6":
                                    SNMPRecords[i].Value = "RAID 4";
                                    break;
                                case "7":
                                    SNMPRecords[i].Value = "RAID 5";
                                    break;
                                case "8":
                                    SNMPRecords[i].Value = "RAID 6";
                                    break;
                                case "9":
                                    SNMPRecords[i].Value = "RAID 7";
                                    break;
                                case "10":
                                    SNMPRecords[i].Value = "RAID 10";
                                    break;
                                case "11":
                                    SNMPRecords[i].Value = "RAID 30";
                                    break;
                                case "12":
                                    SNMPRecords[i].Value = "RAID 50";
                                    break;
                                case "13":
                                    SNMPRecords[i].Value = "Add Spares";
                                    break;
                                case "14":
                                    SNMPRecords[i].Value = "Delete Logical";
                                    break;
                                case "15":
                                    SNMPRecords[i].Value = "Transform Logical";
                                    break;
                                case "18":
                                    SNMPRecords[i].Value = "RAID 0 Plus 1";
                                    break;
                                case "19":
                                    SNMPRecords[i].Value = "Concat RAID 1";
                                    break;
                                case "20":
                                    SNMPRecords[i].Value = "Concat RAID 5";
                                    break;
                                case "21":
                                    SNMPRecords[i].Value = "No RAID";
                                    break;
                                case "22":
                                    SNMPRecords[i].Value = "Volume";
                                    break;
                                case "23":
                                    SNMPRecords[i].Value = "RAID Morph";
                                    break;
                            }
                            UpdateParameter(Dev, "RAID VDisk Layout " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get RAID VDisk in Disk Lookup Table
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.140.3.1.5", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            UpdateParameter(Dev, "RAID Disk to VDisk Map " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get RAID Physical Disk Name
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.130.4.1.2", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            UpdateParameter(Dev, "RAID Disk Name " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get RAID Physical Disk Capacity
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.130.4.1.11", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            UpdateParameter(Dev, "RAID Disk Capacity " + Ctr, (long.Parse(SNMPRecords[i].Value) / 1024).ToString() + " GB");
                        }

                        // Get Physical Disk Make
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.130.4.1.3", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            UpdateParameter(Dev, "RAID Disk Make " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get Physical Disk Model
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.130.4.1.6", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            UpdateParameter(Dev, "RAID Disk Model " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get Physical Disk Status
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.130.4.1.4", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');

                            switch (SNMPRecords[i].Value)
                            {
                                case "0": SNMPRecords[i].Value = "Unknown"; break;
                                case "1": SNMPRecords[i].Value = "Ready, Not Used"; break;
                                case "2": SNMPRecords[i].Value = "Failed"; break;
                                case "3": SNMPRecords[i].Value = "Online"; break;
                                case "4": SNMPRecords[i].Value = "Offline"; break;
                                case "6": SNMPRecords[i].Value = "Degraded"; break;
                                case "7": SNMPRecords[i].Value = "Recovering"; break;
                                case "11": SNMPRecords[i].Value = "Removed"; break;
                                case "15": SNMPRecords[i].Value = "Resynching"; break;
                                case "24": SNMPRecords[i].Value = "Rebuild"; break;
                                case "25": SNMPRecords[i].Value = "No Media"; break;
                                case "26": SNMPRecords[i].Value = "Formatting"; break;
                                case "28": SNMPRecords[i].Value = "Diagnostics"; break;
                                case "35": SNMPRecords[i].Value = "Initializing"; break;
                            }
                            UpdateParameter(Dev, "RAID Disk Status " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get Physical Disk State
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.130.4.1.23", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            switch (SNMPRecords[i].Value)
                            {
                                case "1": SNMPRecords[i].Value = "Other"; break;
                                case "2": SNMPRecords[i].Value = "Unknown"; break;
                                case "3": SNMPRecords[i].Value = "OK"; break;
                                case "4": SNMPRecords[i].Value = "Non-critical"; break;
                                case "5": SNMPRecords[i].Value = "Critical"; break;
                                case "6": SNMPRecords[i].Value = "Non-recoverable"; break;
                            }
                            UpdateParameter(Dev, "RAID Disk State " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get Controller Status
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10893.1.20.130.1.1.37", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            switch (SNMPRecords[i].Value)
                            {
                                case "1": SNMPRecords[i].Value = "Other"; break;
                                case "2": SNMPRecords[i].Value = "Unknown"; break;
                                case "3": SNMPRecords[i].Value = "OK"; break;
                                case "4": SNMPRecords[i].Value = "Non-critical"; break;
                                case "5": SNMPRecords[i].Value = "Critical"; break;
                                case "6": SNMPRecords[i].Value = "Non-recoverable"; break;
                            }
                            UpdateParameter(Dev, "RAID Controller Status " + Ctr, SNMPRecords[i].Value);
                        }

                        // Get PSU Status
                        SNMPRecords = GetSNMPOIDList("1.3.6.1.4.1.674.10892.1.600.12.1.11", Dev, SnmpVersion.Ver2, SnmpCommunity);
                        for (int i = 0; i < SNMPRecords.Count; i++)
                        {
                            string Ctr = (i + 1).ToString().PadLeft(2, '0');
                            switch (SNMPRecords[i].Value)
                            {
                                case "1": SNMPRecords[i].Value = "OK"; break;
                                case "9": SNMPRecords[i].Value = "AC Power Lost"; break;
                                // Unlike the other tables, every power supply code other than 1
                                // and 9 is stored as Error.
                                default: SNMPRecords[i].Value = "Error"; break;
                            }
                            UpdateParameter(Dev, "PSU Status " + Ctr, SNMPRecords[i].Value);
                        }
                    }
                    return;
                }

                // Get device name instead
                if (Dev.DeviceType == null || Dev.DeviceType.Trim().Length == 0)
                {
                    // A device still without a type, such as one with an empty description, falls
                    // back to the system name.
                    StrValue = GetSNMPOID("1.3.6.1.2.1.1.5.0", Dev, SnmpVersion.Ver2, SnmpCommunity).Trim();
                    Dev.DeviceType = StrValue;
                }
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
            }
        }

        /// <summary>
        /// Sends a HEAD request to the device's default HTTP or HTTPS port with a 5-second timeout
        /// and keeps the Server header in HTTPServer. A 4xx or 5xx answer throws from GetResponse,
        /// so such a device leaves HTTPServer unchanged.
        /// </summary>
        public static void GetHTTPHeaders(Device Dev, int Port)
        {
            HttpWebResponse resp;
            WebHeaderCollection headerscol = null;
            List<string> Headers = new List<string>();

            string Prefix = "http";
            if (Port == 443)
                Prefix = "https";
            string Url = Prefix + "://" + Dev.IPAddress;

            try
            {
                HttpWebRequest objHttpWebRequest = WebRequest.Create(Url) as HttpWebRequest;
                objHttpWebRequest.Method = "HEAD";
                objHttpWebRequest.Timeout = 5000;

                using (resp = ((HttpWebResponse)objHttpWebRequest.GetResponse()))
                {
                    // The header collection stays readable after the response is disposed, so it
                    // is read outside the using block.
                    headerscol = resp.Headers;
                }

                if (headerscol != null)
                {
                    foreach (String strHeader in headerscol.Keys)
                    {
                        // Header names are compared case-insensitively to find Server.
                        if (strHeader.ToLower() == "server")
                        { 
                            Dev.HTTPServer = headerscol[strHeader];
                        }
                        Headers.Add(strHeader + " : " + headerscol[strHeader]);
                    }
                }
                
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
            }
        }

        /// <summary>
        /// Guesses a device type from the root page on Port, then probes known camera URLs on port
        /// 80 in a fixed chain, stopping at the first family that answers in its format. Because
        /// the probes always use port 80, a device scanned on both 80 and 443 runs the chain twice.
        /// A "(401) Unauthorized" answer records HTTP and a login warning that shows only the
        /// password length.
        /// </summary>
        public static void GetHTTPInfo(Device Dev, int Port)
        {
            try
            {
                string Result = NeptusDroid.SendHTTPRequestText(Dev, "", Port);

                string Title = "";

                // Page scan: .* | Title: $title$ | Body: $body$
                if (Result.ToLower().Contains("<title>"))
                {
                    // Text between <title> and </title> is found case-insensitively.
                    Title = Result.Substring(Result.ToLower().IndexOf("<title>") + 7);
                    Title = Title.Substring(0, Title.ToLower().IndexOf("</title>"));
                }
                // A "title=" assignment followed by a semicolon overrides the page title: "var
                // title='Login';" gives Login once the quotes are removed.
                if(Result.ToLower().Contains("title=") && Result.Substring(Result.ToLower().IndexOf("title=")).Contains(";"))
                {
                    Title = Result.Substring(Result.ToLower().IndexOf("title=") + 6);
                    Title = Title.Substring(0, Title.IndexOf(";"));
                    Title = Title.Replace("'", "");
                    LogDebugIPToDisk("HTML title found: " + Title, Dev);
                }
                // Specific markers in the page override any title found.
                if (Result.ToLower().Contains("istarultra"))
                {
                    Title = "iStar Ultra";
                }
                if (Result.ToLower().Contains(">click here to login<"))
                {
                    Title = "ExacqVision NVR";
                }

                // Only a non-empty title replaces the type. Without one, a particular login path
                // in the page sets a vendor device type.
                if (Title != "")
                {
                    Dev.DeviceType = Title;
                }
                else
                {
                    if (Result.Contains("/doc/page/login.asp?_"))
                    {
                        Dev.DeviceType = "Hikvision Device";
                    }
                }

                if (Dev.DeviceType != null && Dev.DeviceType != "")
                {
                    LogDebugIPToDisk("Device type found: " + Dev.DeviceType, Dev);
                }

                // add own credentials for camera
                // Avigilon
                LogDebugIPToDisk("Retrieving Camera Information (Avigilon)...", Dev);
                // With images enabled, two still-image paths are tried first. A device that
                // returns an image ends the method there and skips the camera probes.
                if (NeptusDroid.Options == "I")
                {
                    DeviceImage DI = new DeviceImage();
                    DI.Image = SendHTTPRequestBinary(Dev, "/media/still.jpg", Dev.Username, Dev.Password);
                    if (DI.Image == null || DI.Image.Length == 0)
                        DI.Image = SendHTTPRequestBinary(Dev, "/media/cam0/still.jpg", Dev.Username, Dev.Password);
                    if (DI.Image != null && DI.Image.Length > 0)
                    {
                        Dev.DeviceImages.Add(DI);
                        return;
                    }
                }

                // Arecont (and verify the login first)
                LogDebugIPToDisk("Retrieving Camera Information (Arecont)...", Dev);
                Result = SendHTTPRequestText(Dev, "/get?model=releasename", 80);
                // A timeout is recognised by the exact error text SendHTTPRequestText returns, and
                // it ends the method before any camera probe.
                if (Result == "Error: The operation has timed out")  // Camera page has timed out
                {
                    LogDebugIPToDisk("HTTP Timed Out " + Dev.DeviceType, Dev);
                    return;
                }
                else if (Result.Length > 500)  // This is an HTML page - not a Camera
                {
                    // More than 500 characters means an ordinary web page rather than a short
                    // key=value reply. Since SendHTTPRequestText caps replies at 1,000, anything
                    // from 501 to 1,000 lands here.
                    LogDebugIPToDisk("HTTP Result Too Big: " + Result.Length + Dev.DeviceType + " : " + Result.Substring(0, 200), Dev);
                    return;
                }
                if (Result.Contains("(401) Unauthorized"))
                {
                    AddRemoveProtocol(Dev, "HTTP", true);
                    LogDebugIPToDisk("HTTP Access (401) Unauthorized: " + Dev.IPAddress + " for " + Dev.Username + " (" + Dev.Password.Length + ")", Dev);
                    UpdateParameter(Dev, "HTTP Warning", "Login Incorrect for " + Dev.Username + " (" + Dev.Password.Length + ")");
                }
                if (Result.StartsWith("model="))
                {
                    AddRemoveProtocol(Dev, "HTTP", true);
                    // The value after "=" is the model. A "make=" reply is put in front of it with
                    // no space, so model X100 from make Acme gives "AcmeX100".
                    Dev.DeviceType = Result.Substring(Result.IndexOf('=') + 1).Trim();
                    // Add Arecont prefix incase the model name is ambiguous
                    Result = SendHTTPRequestText(Dev, "/get?make", 80);
                    if (Result != null && Result.StartsWith("make="))
                        Dev.DeviceType = Result.Substring(Result.IndexOf('=') + 1).Trim() + Dev.DeviceType;
                    LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                    // Add other useful camera info
                    Result = SendHTTPRequestText(Dev, "/get?mac", 80);
                    if (Result != null && Result.StartsWith("mac=") && Dev.MACAddress == null)
                    {
                        // MACs from HTTP replies lose spaces, colons and dashes and are
                        // upper-cased, and are only used when no MAC is known yet.
                        Dev.MACAddress = Result.Substring(Result.IndexOf('=') + 1).Trim().Replace(" ", "").Replace(":", "").Replace("-", "").ToUpper();
                        LogDebugIPToDisk("MAC found via HTTP: " + Dev.MACAddress, Dev);
                    }
                    Result = SendHTTPRequestText(Dev, "/get?fwversion", 80);
                    if (Result != null && Result.StartsWith("fwversion="))
                        Dev.Version = Result.Substring(Result.IndexOf('=') + 1).Trim();
                    Result = SendHTTPRequestText(Dev, "/get?maxsensorwidth", 80);
                    if (Result != null && Result.StartsWith("maxsensorwidth="))
                        UpdateParameter(Dev, "MaxSensorWidth", Result.Substring(Result.IndexOf('=') + 1).Trim());
                    Result = SendHTTPRequestText(Dev, "/get?maxsensorheight", 80);
                    if (Result != null && Result.StartsWith("maxsensorheight="))
                        UpdateParameter(Dev, "MaxSensorHeight", Result.Substring(Result.IndexOf('=') + 1).Trim());

                    if(NeptusDroid.Options=="I")
                        Dev.DeviceImages.Add(new DeviceImage() {Image= SendHTTPRequestBinary(Dev, "/image?res=half", Dev.Username, Dev.Password)});
                }
                else
                {
                    // Axis (new)
                    LogDebugIPToDisk("Retrieving Camera Information (Axis V4)...", Dev);
                    // Each later family is tried only when the earlier ones did not answer in
                    // their own format. Each match stores what it found and returns.
                    Result = SendHTTPRequestText(Dev, "/axis-cgi/admin/param.cgi?action=list&group=root.Brand.ProdFullName", 80);
                    if (Result.Contains("(401) Unauthorized"))
                    {
                        AddRemoveProtocol(Dev, "HTTP", true);
                        LogDebugIPToDisk("HTTP Access (401) Unauthorized: " + Dev.IPAddress + " for " + Dev.Username + " (" + Dev.Password.Length + ")", Dev);
                        UpdateParameter(Dev, "HTTP Warning", "Login Incorrect for " + Dev.Username + " (" + Dev.Password.Length + ")");
                    }
                    if (Result.StartsWith("root.Brand.ProdFullName="))
                    {
                        AddRemoveProtocol(Dev, "HTTP", true);
                        Dev.DeviceType = Result.Substring(Result.IndexOf('=') + 1).Trim();
                        LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);

                        // Add other useful camera info
                        Result = SendHTTPRequestText(Dev, "/axis-cgi/admin/param.cgi?action=list&group=root.Properties.System.SerialNumber", 80);
                        if (Result != null && Result.StartsWith("root.Properties.System.SerialNumber=") && Dev.MACAddress == null)
                        {
                            Dev.MACAddress = Result.Substring(Result.IndexOf('=') + 1).Trim().Replace(" ", "").Replace(":", "").Replace("-", "").ToUpper();
                            LogDebugIPToDisk("MAC found via HTTP: " + Dev.MACAddress, Dev);
                        }
                        Result = SendHTTPRequestText(Dev, "/axis-cgi/admin/param.cgi?action=list&group=root.Properties.Firmware.Version", 80);
                        if (Result != null && Result.StartsWith("root.Properties.Firmware.Version="))
                            Dev.Version = Result.Substring(Result.IndexOf('=') + 1).Trim();
                        Result = SendHTTPRequestText(Dev, "/axis-cgi/admin/param.cgi?action=list&group=root.Properties.Image.Resolution", 80);
                        if (Result != null && Result.StartsWith("root.Properties.Image.Resolution="))
                            UpdateParameter(Dev, "Resolutions", Result.Substring(Result.IndexOf('=') + 1).Trim());
                        Result = SendHTTPRequestText(Dev, "/axis-cgi/admin/param.cgi?action=list&group=root.SNMP.Enabled", 80);
                        if (Result != null && Result.StartsWith("root.SNMP.Enabled="))
                            UpdateParameter(Dev, "SNMP Enabled", Result.Substring(Result.IndexOf('=') + 1).Trim());
                        Result = SendHTTPRequestText(Dev, "/axis-cgi/admin/param.cgi?action=list&group=root.Time.NTP.Server", 80);
                        if (Result != null && Result.StartsWith("root.Time.NTP.Server="))
                            UpdateParameter(Dev, "NTP Server", Result.Substring(Result.IndexOf('=') + 1).Trim());
                        if (NeptusDroid.Options == "I")
                        {
                            Dev.DeviceImages.Add(new DeviceImage() { Image = SendHTTPRequestBinary(Dev, "/axis-cgi/jpg/image.cgi?resulution=640x480&compression=30", Dev.Username, Dev.Password) });
                        }
                        return;
                    }
                    // Dahua
                    if (Result.StartsWith("Brand.ProdShortName="))
                    {
                        // This test reads the reply of the previous request, not a new one.
                        LogDebugIPToDisk("Retrieving Camera Information (Dahua)...", Dev);
                        AddRemoveProtocol(Dev, "HTTP", true);

                        Dev.DeviceType = "Dahua";
                        if(NeptusDroid.Options=="I")
                        {
                            // Store device image
                            LogDebugIPToDisk("Retrieving Camera Image (Dahua)...", Dev);
                            Dev.DeviceImages.Add(new DeviceImage() { Image = SendHTTPRequestBinary(Dev, "/cgi-bin/snapshot.cgi?chn=1", Dev.Username, Dev.Password) });
                        }
                        else
                        {
                            LogDebugIPToDisk("Skipping Camera Image Retrieval (Dahua)", Dev);
                        }
                        return;
                    }
                    else
                    {
                        LogDebugIPToDisk("Retrieving Camera Information (Axis V5)...", Dev);
                        Result = SendHTTPRequestText(Dev, "/axis-cgi/param.cgi?action=list&group=root.Brand.ProdFullName", 80);
                        if (Result.Contains("(401) Unauthorized"))
                        {
                            AddRemoveProtocol(Dev, "HTTP", true);
                            LogDebugIPToDisk("HTTP Access (401) Unauthorized: " + Dev.IPAddress + " for " + Dev.Username + " (" + Dev.Password.Length + ")", Dev);
                            UpdateParameter(Dev, "HTTP Warning", "Login Incorrect for " + Dev.Username + " (" + Dev.Password.Length + ")");
                        }
                        if (Result.StartsWith("root.Brand.ProdFullName="))
                        {
                            AddRemoveProtocol(Dev, "HTTP", true);
                            Dev.DeviceType = Result.Substring(Result.IndexOf('=') + 1).Trim();
                            LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                            // Add other useful camera info
                            Result = SendHTTPRequestText(Dev, "/axis-cgi/param.cgi?action=list&group=root.Network.eth0.MACAddress", 80);
                            if (Result != null && Result.StartsWith("root.Network.eth0.MACAddress=") && Dev.MACAddress == null)
                            {
                                Dev.MACAddress = Result.Substring(Result.IndexOf('=') + 1).Trim().Replace(" ", "").Replace(":", "").Replace("-", "").ToUpper();
                                LogDebugIPToDisk("MAC found via HTTP: " + Dev.MACAddress, Dev);
                            }
                            Result = SendHTTPRequestText(Dev, "/axis-cgi/param.cgi?action=list&group=root.Properties.Firmware.Version", 80);
                            if (Result != null && Result.StartsWith("root.Properties.Firmware.Version="))
                                Dev.Version = Result.Substring(Result.IndexOf('=') + 1).Trim();
                            Result = SendHTTPRequestText(Dev, "/axis-cgi/param.cgi?action=list&group=root.Properties.Image.Resolution", 80);
                            if (Result != null && Result.StartsWith("root.Properties.Image.Resolution="))
                                UpdateParameter(Dev, "Resolutions", Result.Substring(Result.IndexOf('=') + 1).Trim());
                            Result = SendHTTPRequestText(Dev, "/axis-cgi/param.cgi?action=list&group=root.Properties.LocalStorage.LocalStorage", 80);
                            if (Result != null && Result.StartsWith("root.Properties.LocalStorage.LocalStorage="))
                                UpdateParameter(Dev, "Local Storage", Result.Substring(Result.IndexOf('=') + 1).Trim());
                            Result = SendHTTPRequestText(Dev, "/axis-cgi/param.cgi?action=list&group=root.SNMP.Enabled", 80);
                            if (Result != null && Result.StartsWith("root.SNMP.Enabled="))
                                UpdateParameter(Dev, "SNMP Enabled", Result.Substring(Result.IndexOf('=') + 1).Trim());
                            Result = SendHTTPRequestText(Dev, "/axis-cgi/param.cgi?action=list&group=root.Time.NTP.Server", 80);
                            if (Result != null && Result.StartsWith("root.Time.NTP.Server="))
                                UpdateParameter(Dev, "NTP Server", Result.Substring(Result.IndexOf('=') + 1).Trim());
                            if (NeptusDroid.Options == "I")
                                Dev.DeviceImages.Add(new DeviceImage() { Image = SendHTTPRequestBinary(Dev, "/axis-cgi/jpg/image.cgi?resulution=640x480&compression=30", Dev.Username, Dev.Password) });
                            return;
                        }
                        else
                        {
                            // Sony
                            LogDebugIPToDisk("Retrieving Camera Information (Sony)...", Dev);
                            Result = SendHTTPRequestText(Dev, "/command/inquiry.cgi?inq=system", 80);
                            if (Result.Contains("(401) Unauthorized"))
                            {
                                AddRemoveProtocol(Dev, "HTTP", true);
                                LogDebugIPToDisk("HTTP Access (401) Unauthorized: " + Dev.IPAddress + " for " + Dev.Username + " (" + Dev.Password.Length + ")", Dev);
                                UpdateParameter(Dev, "HTTP Warning", "Login Incorrect for " + Dev.Username + " (" + Dev.Password.Length + ")");
                            }
                            if (Result.StartsWith("ModelName="))
                            {
                                AddRemoveProtocol(Dev, "HTTP", true);
                                // The reply is a list of key=value pairs joined by "&". Each field
                                // is used only when it appears exactly once, since Single would
                                // throw on a duplicate.
                                List<string> SubResults = Result.Split('&').ToList();
                                string Field = "";
                                if (SubResults.Count(o => o.StartsWith("ModelName=")) == 1)
                                {
                                    Field = SubResults.Single(o => o.StartsWith("ModelName="));
                                    Dev.DeviceType = "Sony Network Camera " + Field.Substring(Field.IndexOf('=') + 1).Trim();
                                    LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                                }
                                if (SubResults.Count(o => o.StartsWith("Serial=")) == 1)
                                {
                                    Field = SubResults.Single(o => o.StartsWith("Serial="));
                                    UpdateParameter(Dev, "Serial Number", Field.Substring(Field.IndexOf('=') + 1).Trim());
                                }
                                if (SubResults.Count(o => o.StartsWith("SoftVersion=")) == 1)
                                {
                                    Field = SubResults.Single(o => o.StartsWith("SoftVersion="));
                                    Dev.Version = Field.Substring(Field.IndexOf('=') + 1).Trim();
                                }
                                if (SubResults.Count(o => o.StartsWith("NtpServer=")) == 1)
                                {
                                    Field = SubResults.Single(o => o.StartsWith("NtpServer="));
                                    UpdateParameter(Dev, "NTP Server", Field.Substring(Field.IndexOf('=') + 1).Trim());
                                }

                                // A second inquiry gives the MAC and then the SNMP community. A
                                // 401 here only records a generic login warning.
                                Result = SendHTTPRequestText(Dev, "/command/inquiry.cgi?inq=network", 80);
                                if (Result.Contains("(401) Unauthorized"))
                                {
                                    UpdateParameter(Dev, "HTTP Warning", "Login Incorrect");
                                }
                                else
                                {
                                    SubResults = Result.Split('&').ToList();
                                    Field = "";
                                    if (SubResults.Count(o => o.StartsWith("MacAddress=")) == 1 && Dev.MACAddress == null)
                                    {
                                        Field = SubResults.Single(o => o.StartsWith("MacAddress="));
                                        Dev.MACAddress = Field.Substring(Field.IndexOf('=') + 1).Trim().Replace(" ", "").Replace(":", "").Replace("-", "").ToUpper();
                                        LogDebugIPToDisk("MAC found via HTTP: " + Dev.MACAddress, Dev);
                                    }

                                    Result = SendHTTPRequestText(Dev, "/command/inquiry.cgi?inq=snmp", 80);
                                    SubResults = Result.Split('&').ToList();
                                    Field = "";
                                    if (SubResults.Count(o => o.StartsWith("community=")) == 1)
                                    {
                                        Field = SubResults.Single(o => o.StartsWith("community="));
                                        UpdateParameter(Dev, "SNMP Settings", Field.Substring(Field.IndexOf('=') + 1).Trim());
                                    }
                                }

                                if (NeptusDroid.Options == "I")
                                    Dev.DeviceImages.Add(new DeviceImage() { Image = SendHTTPRequestBinary(Dev, "/oneshotimage1", Dev.Username, Dev.Password) });
                                return;
                            }
                            else
                            {
                                // Hikvision (y/n)
                                LogDebugIPToDisk("Retrieving Camera Information (Hikvision)...", Dev);
                                Result = SendHTTPRequestText(Dev, "/System/deviceInfo", 80);
                                if (Result.Contains("(401) Unauthorized"))
                                {
                                    AddRemoveProtocol(Dev, "HTTP", true);
                                    LogDebugIPToDisk("HTTP Access (401) Unauthorized: " + Dev.IPAddress + " for " + Dev.Username + " (" + Dev.Password.Length + ")", Dev);
                                    UpdateParameter(Dev, "HTTP Warning", "Login Incorrect for " + Dev.Username + " (" + Dev.Password.Length + ")");
                                }
                                if (Result.Contains("<model>"))
                                {
                                    // Values are cut between the opening and closing tags by
                                    // IndexOf. The added numbers are the lengths of the opening
                                    // tags, for example 7 for <model> and 12 for <macAddress>.
                                    int Start = Result.IndexOf("<model>") + 7;
                                    int End = Result.IndexOf("</model>");
                                    Dev.DeviceType = "Hikvision " + Result.Substring(Start, End - Start).Trim();
                                    LogDebugIPToDisk("Device Type set to " + Dev.DeviceType, Dev);
                                    // Add other useful camera info
                                    Start = Result.IndexOf("<macAddress>") + 12;
                                    End = Result.IndexOf("</macAddress>");
                                    Dev.MACAddress = Result.Substring(Start, End - Start).Trim().Replace(" ", "").Replace(":", "").Replace("-", "").ToUpper();
                                    Start = Result.IndexOf("<firmwareVersion>") + 17;
                                    End = Result.IndexOf("</firmwareVersion>");
                                    Dev.Version = Result.Substring(Start, End - Start).Trim();
                                    // The NTP server is taken from an <ipAddress> element, or from
                                    // <hostName> when there is none.
                                    Result = SendHTTPRequestText(Dev, "/System/time/ntpServers", 80);
                                    if (Result.Contains("<ipAddress>"))
                                    {
                                        Start = Result.IndexOf("<ipAddress>") + 11;
                                        End = Result.IndexOf("</ipAddress>");
                                        UpdateParameter(Dev, "NTP Server", Result.Substring(Start, End - Start).Trim());
                                    }
                                    else if (Result.Contains("<hostName>"))
                                    {
                                        Start = Result.IndexOf("<hostName>") + 10;
                                        End = Result.IndexOf("</hostName>");
                                        UpdateParameter(Dev, "NTP Server", Result.Substring(Start, End - Start).Trim());
                                    }
                                    Result = SendHTTPRequestText(Dev, "/System/status", 80);
                                    if (Result.Contains("<deviceUpTime>"))
                                    {
                                        Start = Result.IndexOf("<deviceUpTime>") + 14;
                                        End = Result.IndexOf("</deviceUpTime>");
                                        // Uptime in seconds is divided by 3,600 with integer
                                        // division, so 7,199 shows as 1 Hours and 7,200 as 2
                                        // Hours.
                                        int s = int.Parse(Result.Substring(Start, End - Start).Trim());
                                        UpdateParameter(Dev, "Uptime", (s / 3600) + " Hours");
                                    }
                                    // Try stream for hires image
                                    if (NeptusDroid.Options == "I")
                                        Dev.DeviceImages.Add(new DeviceImage() { Image = SendHTTPRequestBinary(Dev, "/Streaming/channels/1/picture", Dev.Username, Dev.Password) });
                                    return;
                                }
                                else
                                {
                                    // Samsung (y/n)
                                    LogDebugIPToDisk("Retrieving Camera Information (Samsung)...", Dev);
                                    // The last family is recognised only by a type already set
                                    // from the page title, and it only fetches an image.
                                    if (Dev.DeviceType != null && Dev.DeviceType.ToLower().StartsWith("samsung"))
                                    {
                                        if (NeptusDroid.Options == "I")
                                            Dev.DeviceImages.Add(new DeviceImage() { Image = SendHTTPRequestBinary(Dev, "/cgi-bin/video.cgi?msubmenu=jpg", Dev.Username, Dev.Password) });
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception: " + ex.Message, Dev);
            }
        }

        /// <summary>
        /// Queries the ONVIF device service on port 80 with SOAP 1.2 and HTTP digest
        /// authentication. Device information comes first and decides the rest. If it fails, ONVIF
        /// is removed and nothing else is read. If it works, model, firmware, serial and hardware
        /// ID are stored, then host name, clock and MAC, and, with images enabled and none found
        /// yet, a snapshot through the media service.
        /// </summary>
        public static void GetONVIFInfo(Device Dev)
        {
            string Username = "";
            string Password = "";

            try
            {
                // The stored password is decoded for digest authentication. Without a username
                // both values stay empty.
                if (Dev.Username != null && Dev.Username.Length > 0)
                {
                    Username = Dev.Username;
                    Password = NeptusDroid.Decode(Dev.Password);
                }

                // This changes a process-wide setting for every later request, not just this
                // client.
                ServicePointManager.Expect100Continue = false;
                var url = new UriBuilder("http://" + Dev.IPAddress + "/onvif/device_service");
                Binding binding;

                var httpTransport = new HttpTransportBindingElement();
                httpTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Digest;
                binding = new CustomBinding(new TextMessageEncodingBindingElement(MessageVersion.Soap12WSAddressing10, Encoding.UTF8), httpTransport);

                // The four channel timeouts are 11 to 14 seconds.
                binding.OpenTimeout = TimeSpan.FromMilliseconds(11 * 1000);
                binding.CloseTimeout = TimeSpan.FromMilliseconds(12 * 1000);
                binding.ReceiveTimeout = TimeSpan.FromMilliseconds(13 * 1000);
                binding.SendTimeout = TimeSpan.FromMilliseconds(14 * 1000);

                // Create a new device client object that contains the host address and the binding credentials
                var client = new ONVIFDevice.DeviceClient(binding, new EndpointAddress(url.ToString()));

                string Manufacturer = "";
                string Model = "";
                string Firmware = "";
                string SerialNumber = "";
                string HardwareID = "";

                // Always use ClientCredentials else we generate a 401 error
                client.ClientCredentials.HttpDigest.ClientCredential.UserName = Username;
                client.ClientCredentials.HttpDigest.ClientCredential.Password = Password;
                client.ClientCredentials.HttpDigest.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation;
                try
                {
                    Manufacturer = client.GetDeviceInformation(out Model, out Firmware, out SerialNumber, out HardwareID);

                    // Model becomes the device type, replacing what HTTP or SNMP set. The vendor
                    // is filled only when still unknown.
                    Dev.DeviceType = Model;
                    Dev.Model = Model;
                    Dev.Version = Firmware;
                    Dev.HardwareID = HardwareID;
                    Dev.SerialNumber = SerialNumber;

                    UpdateParameter(Dev, "ONVIF Manufacturer", Manufacturer);
                    UpdateParameter(Dev, "ONVIF Model", Model);
                    UpdateParameter(Dev, "ONVIF FirmwareVersion", Firmware);
                    UpdateParameter(Dev, "ONVIF HardwareID", HardwareID);
                    UpdateParameter(Dev, "ONVIF SerialNumber", SerialNumber);

                    if (Dev.Vendor == null)
                        Dev.Vendor = Manufacturer;

                    LogDebugIPToDisk("ONVIF Manufacturer read: " + Dev.Vendor + " : " + Dev.Model + " : " + Dev.Version + " : " + Dev.HardwareID + " : " + Dev.SerialNumber, Dev);
                    AddRemoveProtocol(Dev, "ONVIF", true);
                }
                catch (Exception ex)
                {
                    LogDebugIPToDisk("ONVIF Manufacturer not read: " + ex.Message, Dev);
                    AddRemoveProtocol(Dev, "ONVIF", false);
                    return;
                }

                //Get Hostname
                ONVIFDevice.HostnameInformation hostname = client.GetHostname();
                // The host name is only filled when unknown or an error placeholder. A failure of
                // this call goes to the outer catch and skips the clock, MAC and image steps.
                if (Dev.Hostname == null || Dev.Hostname.StartsWith("<") || Dev.Hostname == "")
                {
                    Dev.Hostname = hostname.Name;
                    UpdateParameter(Dev, "ONVIF Hostname", hostname.Name);
                }

                // Date Time
                ONVIFDevice.SystemDateTime DeviceDateTime = null;
                try
                {
                    DeviceDateTime = client.GetSystemDateAndTime();
                    if (DeviceDateTime.LocalDateTime != null)
                    {
                        // The clock is shown as year-month-day hours:minutes:seconds with
                        // two-digit fields, followed by the time zone string in brackets.
                        UpdateParameter(Dev, "DateTime", DeviceDateTime.LocalDateTime.Date.Year.ToString() + "-" + DeviceDateTime.LocalDateTime.Date.Month.ToString("0#") + "-"
                                                        + DeviceDateTime.LocalDateTime.Date.Day.ToString("0#") + " " + DeviceDateTime.LocalDateTime.Time.Hour.ToString("0#") + ":"
                                                        + DeviceDateTime.LocalDateTime.Time.Minute.ToString("0#") + ":" + DeviceDateTime.LocalDateTime.Time.Second.ToString("0#") + " ["
                                                        + DeviceDateTime.TimeZone.TZ + "]");
                    }
                    else
                    {
                        LogDebugIPToDisk("ONVIF Datetime is NULL", Dev);
                    }
                }
                catch (Exception ex)
                {
                    LogDebugIPToDisk("ONVIF Datetime not read: " + ex.Message, Dev);
                }

                try
                {
                    ONVIFDevice.NetworkInterface[] ni = client.GetNetworkInterfaces();
                    if (ni.Length > 0)
                    {
                        // The first interface's address replaces any MAC found earlier, after
                        // removing dashes and colons and upper-casing.
                        Dev.MACAddress = ni[0].Info.HwAddress.Replace("-", "").Replace(":", "").ToUpper();
                        UpdateParameter(Dev, "ONVIF MACAddress", Dev.MACAddress);
                        LogDebugIPToDisk("ONVIF read device MAC Address: " + Dev.MACAddress + " Vendor from cache: " + Dev.Vendor, Dev);
                    }
                }
                catch (Exception ex)
                {
                    LogDebugIPToDisk("ERROR: ONVIF MACAddress read failed: " + ex.Message, Dev);
                }

                // After a successful device query, the credentials that worked are stored on the
                // device, with the password decoded.
                if (Model != null)
                {
                    LogDebugIPToDisk("ONVIF read with username: " + Username + " from URL: " + url, Dev);
                    Dev.ONVIFUsername = Username;
                    Dev.ONVIFPassword = Password;

                    // Update image using same login details if we have not already found an image for the device
                    if (Dev.DeviceImages.Count==0 && NeptusDroid.Options=="I")
                    {
                        // The media service is reached at the same device service URL with the
                        // same digest setup, and the first profile's token selects the snapshot
                        // URI.
                        LogDebugIPToDisk("ONVIF attempting to get image from URL: " + url, Dev);
                        try
                        {
                            // Create a new device media object that contains the host address and the binding credentials
                            var mediaTransport = new HttpTransportBindingElement();
                            mediaTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Digest;
                            Binding mediaBinding = new CustomBinding(new TextMessageEncodingBindingElement(MessageVersion.Soap12WSAddressing10, Encoding.UTF8), mediaTransport);

                            ONVIFMedia.MediaClient mediaClient = new ONVIFMedia.MediaClient(mediaBinding, new EndpointAddress(url.ToString()));
                            mediaClient.ClientCredentials.HttpDigest.ClientCredential.UserName = Username;
                            mediaClient.ClientCredentials.HttpDigest.ClientCredential.Password = Password;
                            mediaClient.ClientCredentials.HttpDigest.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation;
                            ONVIFMedia.Profile[] Profiles = mediaClient.GetProfiles();
                            LogDebugIPToDisk("ONVIF read Media Profiles from URL: " + url, Dev);

                            string profileToken = Profiles[0].token;
                            LogDebugIPToDisk("ONVIF Media Profile Token: " + profileToken, Dev);

                            ONVIFMedia.MediaUri uri = mediaClient.GetSnapshotUri(profileToken);
                            LogDebugIPToDisk("ONVIF Media URI: " + uri.Uri, Dev);
                            UpdateParameter(Dev, "ONVIF Media URI", uri.Uri);

                            // SendHTTPRequestBinary decodes its password argument, so the stored
                            // Dev.Password is passed here rather than the decoded Password.
                            Dev.DeviceImages.Add(new DeviceImage() { Image = SendHTTPRequestBinary(Dev, uri.Uri, Username, Dev.Password) });
                            LogDebugIPToDisk("ONVIF username: " + Dev.ONVIFUsername + " worked. Read image of " + (Dev.DeviceImages[0].Image.Length / 1024) + " kB ", Dev);
                        }
                        catch (Exception ex)
                        {
                            LogDebugIPToDisk("ONVIF ERROR getting image: " + url + " username: " + Dev.ONVIFUsername + " : " + ex.Message, Dev);
                        }
                    }
                }
                else
                {
                    LogDebugIPToDisk("ONVIF warning with username: " + Username, Dev);
                }
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("ONVIF ERROR with username: " + Username + " - " + ex.Message, Dev);
            }
        }
        
        /// <summary>
        /// Keeps Protocols as a semicolon list. Adding appends ";" and the name only when that text
        /// is not already present, and the cleanup drops a leading separator, so adding SNMP to ""
        /// gives "SNMP" and adding it to "ICMP" gives "ICMP;SNMP". Removing replaces the name with
        /// nothing and collapses the doubled separator, so removing HTTP from "ICMP;HTTP;SNMP"
        /// gives "ICMP;SNMP".
        /// </summary>
        public static void AddRemoveProtocol(Device Dev, string Protocol, bool IsAdding)
        {
            try
            {
                if (Dev.Protocols == null)
                    Dev.Protocols = "";
                if (IsAdding)
                {
                    if (!Dev.Protocols.Contains(Protocol))
                    {
                        Dev.Protocols += ";" + Protocol;
                        LogDebugIPToDisk("Protocol Added " + Protocol, Dev);
                    }
                }
                else
                {
                    if (Dev.Protocols.Contains(Protocol))
                    {
                        Dev.Protocols = Dev.Protocols.Replace(Protocol, "");
                        LogDebugIPToDisk("Protocol Removed " + Protocol, Dev);
                    }
                }
                Dev.Protocols = Dev.Protocols.Replace(";;", ";");
                if (Dev.Protocols.StartsWith(";"))
                    Dev.Protocols = Dev.Protocols.Substring(1);
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception:" + ex.Message, Dev);
            }
        }

        /// <summary>
        /// Lists sessions on a remote host with qwinsta and stores the active and disconnected user
        /// names. The output is parsed by fixed columns: the user name is the 25 characters
        /// starting 30 before the state word. Active users go in front and disconnected ones after,
        /// so the result reads like "user1 (Active); user2 (Disconnected)".
        /// </summary>
        public static void GetQWinstaInfo(Device Dev)
        {

            try
            {
                System.Net.IPAddress ParsedIP;
                // Only a value that parses as an IP address is placed in the command argument, in
                // its normalised text form.
                if (!System.Net.IPAddress.TryParse(Dev.IPAddress, out ParsedIP))
                {
                    LogDebugIPToDisk("QWINSTA skipped as IP Address is invalid", Dev);
                    return;
                }
                string QResult = NeptusDroid.RunCMD("qwinsta.exe", "/server:" + ParsedIP.ToString());
                // Output without the USERNAME header, such as an error message, is logged and
                // nothing is stored.
                if (!QResult.ToLower().Contains("username"))
                {
                    LogDebugIPToDisk("QWINSTA not found: " + QResult.Replace("\n", ""), Dev);
                    return;
                }
                List<string> Lines = QResult.Split('\n').ToList();
                int StartPos;
                string LoggedOnUsers = "";
                for (int i = 0; i < Lines.Count; i++)
                {
                    string s = Lines[i];

                    if (s.Contains(" Disc "))
                    {
                        StartPos = s.IndexOf("Disc") - 30;
                        s = s.Substring(StartPos, 25).Trim();
                        if (s.Length > 0)
                            LoggedOnUsers += s + " (Disconnected); ";
                    }
                    if (s.Contains(" Active "))
                    {
                        StartPos = s.IndexOf("Active") - 30;
                        s = s.Substring(StartPos, 25).Trim();
                        LoggedOnUsers = s + " (Active); " + LoggedOnUsers;
                    }
                }
                if (LoggedOnUsers != "" && LoggedOnUsers.EndsWith("; "))
                    LoggedOnUsers = LoggedOnUsers.Substring(0, LoggedOnUsers.Length - 2);

                // The protocol and parameter are stored even when no user rows were found, in
                // which case the list is empty.
                AddRemoveProtocol(Dev, "Qwinsta", true);
                Dev.LoggedOnUsers = LoggedOnUsers;
                UpdateParameter(Dev, "Logged On Users", LoggedOnUsers);
            }
            catch (Exception ex)
            {
                LogDebugIPToDisk("Application Exception:" + ex.Message, Dev);
            }
        }

        /// <summary>
        /// Reads a switch's interface and forwarding tables over SNMPv2 and adds a LANSwitch to the
        /// shared LanSwitchList under a lock. Devices with WMI, RAID parameters or an Intel64 type
        /// are skipped, as are devices with fewer than eight interface names. In and out counters
        /// are each read twice, five seconds apart, so every switch holds its scanning thread for
        /// at least ten seconds. Ports that see exactly one MAC become Normal and ports that see
        /// more become Uplink.
        /// </summary>
        public static void GetSNMPSwitchMACTables(Device Dev)
        {
            try
            {
                // First run check to make sure it's an SNMP enabled managed switch (this process is slow for non SNMP devices)
                // If device has WMI it can't be a switch
                if (Dev.Protocols.Contains("WMI"))
                {
                    LogDebugIPToDisk("Device has WMI - Ignoring as a switch", Dev);
                    return;
                }

                // If device has RAID
                // This prevents servers with 2 RAID controllers being treated as switches when WMI has timed out on a branch LAN
                if (Dev.Parameters.Count(o => o.Name.StartsWith("RAID")) > 0)
                {
                    LogDebugIPToDisk("Device has RAID Disks - Ignoring as a switch", Dev);
                    return;
                }

                // If device Intel64 assume server not switch
                if (Dev.DeviceType.Contains("Intel64"))
                {
                    LogDebugIPToDisk("Devicetype contains Intel64 - Ignoring as a switch", Dev);
                    return;
                }

                // Build Switch port list
                NeptusDroid.LogDebugIPToDisk("Getting SNMP Port Name List at OID 1.3.6.1.2.1.31.1.1.1.1...", Dev);
                List<OIDItem> PortNames = NeptusDroid.GetSNMPOIDList("1.3.6.1.2.1.31.1.1.1.1", Dev, SnmpVersion.Ver2, SnmpCommunity);

                // Only process device if has 8 ports or more
                if (PortNames.Count < 8)
                    return;
                // Each port's number is the index left after removing the name table OID prefix,
                // so 1.3.6.1.2.1.31.1.1.1.1.5 gives port 5. The other tables are matched to ports
                // by the same index.
                LANSwitch Switch = new LANSwitch();
                Switch.SwitchIPAddress = Dev.IPAddress;
                Switch.Ports = new List<SwitchPort>();
                for (int i = 0; i < PortNames.Count; i++)
                {
                    PortNames[i].OID = PortNames[i].OID.Replace("1.3.6.1.2.1.31.1.1.1.1.", "");
                    SwitchPort SP = new SwitchPort();
                    SP.PortNumber = int.Parse(PortNames[i].OID);
                    SP.PortName = PortNames[i].Value;
                    Switch.Ports.Add(SP);
                }

                NeptusDroid.LogDebugIPToDisk("Getting SNMP Port List at OID 1.3.6.1.2.1.17.4.3.1.2...", Dev);
                List<OIDItem> MACIDToPortList = NeptusDroid.GetSNMPOIDList("1.3.6.1.2.1.17.4.3.1.2", Dev, SnmpVersion.Ver2, SnmpCommunity);
                // An empty forwarding table falls back to the alternative table named below, whose
                // entries keep their full OID and are decoded into MACs further down.
                if (MACIDToPortList.Count == 0)
                { 
                    // Retry with the Q-BRIDGE oid - some switches not compatible with MIB-II oids
                    MACIDToPortList = NeptusDroid.GetSNMPOIDList("1.3.6.1.2.1.17.7.1.2.2.1.2", Dev, SnmpVersion.Ver2, SnmpCommunity);
                    LogToDisk("IP DEBUG: " + Dev.IPAddress + " : 1.3.6.1.2.1.17.7.1.2.2.1.2 SNMP found " + MACIDToPortList.Count + " macID2PortList entries");
                    if (MACIDToPortList.Count==0)
                        LogDebugIPToDisk("macID2PortList is empty - probably not a network switch", Dev);

                }

                NeptusDroid.LogDebugIPToDisk("Getting SNMP MAC Table at OID 1.3.6.1.2.1.17.4.3.1.1...", Dev);
                // Addresses for the forwarding table; the two tables are joined by their shared
                // index.
                List<OIDItem> MACIDTable = NeptusDroid.GetSNMPOIDList("1.3.6.1.2.1.17.4.3.1.1", Dev, SnmpVersion.Ver2, SnmpCommunity);
                if (MACIDTable.Count == 0)
                    LogDebugIPToDisk("macIDTable is empty - probably not a network switch", Dev);

                // Get Port Speeds
                // 100000000 =  100Mb
                // 1000000000 = 1Gb
                NeptusDroid.LogDebugIPToDisk("Getting SNMP Port Speeds at OID 1.3.6.1.2.1.2.2.1.5...", Dev);
                List<OIDItem> PortSpeeds = GetSNMPOIDList("1.3.6.1.2.1.2.2.1.5", Dev, SnmpVersion.Ver2, SnmpCommunity);
                for (int i = 0; i < PortSpeeds.Count; i++)
                {
                    PortSpeeds[i].OID = PortSpeeds[i].OID.Replace("1.3.6.1.2.1.2.2.1.5.", "");
                    SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(PortSpeeds[i].OID));
                    if (Port != null)
                    {
                        long Speed;
                        if (long.TryParse(PortSpeeds[i].Value, out Speed))
                        {
                            Port.PortSpeedInt = Speed;
                            // The three common speeds get short names. Any other value is shown as
                            // the raw number with b/s, and PortSpeedInt keeps the number for
                            // utilisation.
                            switch (PortSpeeds[i].Value)
                            {
                                case "1000000000":
                                    Port.PortSpeed = "1Gb";
                                    break;
                                case "100000000":
                                    Port.PortSpeed = "100Mb";
                                    break;
                                case "10000000":
                                    Port.PortSpeed = "10Mb";
                                    break;
                                default:
                                    Port.PortSpeed = PortSpeeds[i].Value + "b/s";
                                    break;
                            }
                        }
                    }
                }

                // 1.3.6.1.2.1.2.2.1.10 InOctets
                NeptusDroid.LogDebugIPToDisk("Getting SNMP In Octets at OID 1.3.6.1.2.1.2.2.1.10...", Dev);
                // The window runs from before the first walk to after the five-second sleep, so it
                // includes the walk time and the rate is averaged over slightly more than five
                // seconds.
                DateTime InStart = DateTime.Now;
                List<OIDItem> InOctets1 = GetSNMPOIDList("1.3.6.1.2.1.2.2.1.10", Dev, SnmpVersion.Ver2, SnmpCommunity);
                for (int i = 0; i < InOctets1.Count; i++)
                {
                    InOctets1[i].OID = InOctets1[i].OID.Replace("1.3.6.1.2.1.2.2.1.10.", "");
                    SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(InOctets1[i].OID));
                    if (Port != null)
                        Port.InOctets = long.Parse(InOctets1[i].Value);
                }

                // Check bitrate
                Thread.Sleep(5 * 1000);
                NeptusDroid.LogDebugIPToDisk("Getting SNMP In Octets again at OID 1.3.6.1.2.1.2.2.1.10...", Dev);
                DateTime InStop = DateTime.Now;
                List<OIDItem> InOctets2 = GetSNMPOIDList("1.3.6.1.2.1.2.2.1.10", Dev, SnmpVersion.Ver2, SnmpCommunity);
                double InDuration = InStop.Subtract(InStart).TotalSeconds;  // seconds
                for (int i = 0; i < InOctets2.Count; i++)
                {
                    InOctets2[i].OID = InOctets2[i].OID.Replace("1.3.6.1.2.1.2.2.1.10.", "");
                    SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(InOctets2[i].OID));
                    if (Port != null)
                    {
                        long FirstOctets = Port.InOctets;
                        long SecondOctets = long.Parse(InOctets2[i].Value);

                        long KbitsPerSec = 0;
                        double PortUtilisation = 0;

                        long bitratediff = 0;
                        if (FirstOctets < 100 || SecondOctets < 100 || SecondOctets <= FirstOctets)
                        {
                            // Ignore as 100 is usually a reset of SNMP counters (when link is up/down)
                            NeptusDroid.LogDebugIPToDisk("Skipping bandwidth calculation: In1: " + FirstOctets + " In2: " + SecondOctets, Dev);
                        }
                        else
                        {
                            // Bits per second is the octet difference times 8 over the window.
                            // Kb/s divides that by 1,024, and utilisation compares it with the
                            // port speed. So 6,250,000 octets in 5 seconds is 10,000,000 b/s, 9765
                            // Kb/s, and 10 % of a 100,000,000 port.
                            bitratediff = (long)(((SecondOctets * 8) - (FirstOctets * 8)) / InDuration);
                            KbitsPerSec = bitratediff / 1024;
                            if (Port.PortSpeedInt > 0)
                                PortUtilisation = (bitratediff * 100d) / Port.PortSpeedInt;
                        }
                        // Skipped samples leave the zeros, so a counter that did not grow or that
                        // wrapped shows 0 Kb/s and 0 %.
                        Port.InBitrate = KbitsPerSec.ToString("#0") + " Kb/s";
                        Port.InUtilisation = PortUtilisation.ToString("#0") + " %";
                    }
                }

                NeptusDroid.LogDebugIPToDisk("Getting SNMP Out Octets at OID 1.3.6.1.2.1.2.2.1.16...", Dev);
                DateTime OutStart = DateTime.Now;
                List<OIDItem> OutOctets1 = GetSNMPOIDList("1.3.6.1.2.1.2.2.1.16", Dev, SnmpVersion.Ver2, SnmpCommunity);
                for (int i = 0; i < OutOctets1.Count; i++)
                {
                    OutOctets1[i].OID = OutOctets1[i].OID.Replace("1.3.6.1.2.1.2.2.1.16.", "");
                    SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(OutOctets1[i].OID));
                    if (Port != null)
                        Port.OutOctets = long.Parse(OutOctets1[i].Value);
                }

                // Check bitrate
                Thread.Sleep(5 * 1000);
                NeptusDroid.LogDebugIPToDisk("Getting SNMP Out Octets again at OID 1.3.6.1.2.1.2.2.1.16...", Dev);
                DateTime OutStop = DateTime.Now;
                List<OIDItem> OutOctets2 = GetSNMPOIDList("1.3.6.1.2.1.2.2.1.16", Dev, SnmpVersion.Ver2, SnmpCommunity);
                double OutDuration = OutStop.Subtract(OutStart).TotalSeconds;  // seconds
                for (int i = 0; i < OutOctets2.Count; i++)
                {
                    OutOctets2[i].OID = OutOctets2[i].OID.Replace("1.3.6.1.2.1.2.2.1.16.", "");
                    SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(OutOctets2[i].OID));
                    if (Port != null)
                    {
                        long FirstOctets = Port.OutOctets;
                        long SecondOctets = long.Parse(OutOctets2[i].Value);

                        long KbitsPerSec = 0;
                        double PortUtilisation = 0;

                        long bitratediff = 0;
                        if (FirstOctets < 100 || SecondOctets < 100 || SecondOctets <= FirstOctets)
                        {
                            // Ignore as 100 is usually a reset of SNMP counters (when link is up/down)
                            NeptusDroid.LogDebugIPToDisk("Skipping bandwidth calculation: Out1: " + FirstOctets + " Out2: " + SecondOctets, Dev);
                        }
                        else
                        {
                            bitratediff = (long)(((SecondOctets * 8) - (FirstOctets * 8)) / OutDuration);
                            KbitsPerSec = bitratediff / 1024;
                            if (Port.PortSpeedInt > 0)
                                PortUtilisation = (bitratediff * 100d) / Port.PortSpeedInt;
                        }
                        // The out direction is measured the same way as the in direction, over its
                        // own window.
                        Port.OutBitrate = KbitsPerSec.ToString("#0") + " Kb/s";
                        Port.OutUtilisation = PortUtilisation.ToString("#0") + " %";
                    }
                }

                // Get Port Status
                NeptusDroid.LogDebugIPToDisk("Getting SNMP Port Status List at OID 1.3.6.1.2.1.2.2.1.8...", Dev);
                List<OIDItem> PortStatusList = GetSNMPOIDList("1.3.6.1.2.1.2.2.1.8", Dev, SnmpVersion.Ver2, SnmpCommunity);
                for (int i = 0; i < PortStatusList.Count; i++)
                {
                    // Get ifOperStatus https://www.oidview.com/mibs/0/IF-MIB.html
                    PortStatusList[i].OID = PortStatusList[i].OID.Replace("1.3.6.1.2.1.2.2.1.8.", "");
                    SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(PortStatusList[i].OID));
                    if (Port != null)
                    {
                        // Operational status codes 1 to 7 get names; other values are stored as
                        // returned.
                        switch (PortStatusList[i].Value)
                        {
                            case "1":
                                PortStatusList[i].Value = "Up";
                                break;
                            case "2":
                                PortStatusList[i].Value = "Down";
                                break;
                            case "3":
                                PortStatusList[i].Value = "Testing";
                                break;
                            case "4":
                                PortStatusList[i].Value = "Unknown";
                                break;
                            case "5":
                                PortStatusList[i].Value = "Dormant";
                                break;
                            case "6":
                                PortStatusList[i].Value = "NotPresent";
                                break;
                            case "7":
                                PortStatusList[i].Value = "LowerLayerDown";
                                break;
                        }
                        Port.PortStatus = PortStatusList[i].Value;
                    }
                }

                // PortPower - https://www.oidview.com/mibs/36/POWER-ETHERNET-MIB.html
                NeptusDroid.LogDebugIPToDisk("Getting SNMP Port PoE Status List at OID 1.3.6.1.2.1.105.1.1.1.6.1...", Dev);
                List<OIDItem> PortPoEStatusList = GetSNMPOIDList("1.3.6.1.2.1.105.1.1.1.6.1", Dev, SnmpVersion.Ver2, SnmpCommunity);
                // The standard power table under the subtree ending in .1 is read first. When it
                // returns nothing, a vendor table is tried and its values are stored raw.
                if (PortPoEStatusList.Count > 0)
                {
                    for (int i = 0; i < PortPoEStatusList.Count; i++)
                    {
                        PortPoEStatusList[i].OID = PortPoEStatusList[i].OID.Replace("1.3.6.1.2.1.105.1.1.1.6.1.", "");
                        SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(PortPoEStatusList[i].OID));
                        if (Port != null)
                        {

                            switch (PortPoEStatusList[i].Value)
                            {
                                case "1":
                                    PortPoEStatusList[i].Value = "Disabled";
                                    break;
                                case "2":
                                    PortPoEStatusList[i].Value = "Searching";
                                    break;
                                case "3":
                                    PortPoEStatusList[i].Value = "DeliveringPower";
                                    break;
                                case "4":
                                    PortPoEStatusList[i].Value = "Fault";
                                    break;
                                case "5":
                                    PortPoEStatusList[i].Value = "Test";
                                    break;
                                case "6":
                                    PortPoEStatusList[i].Value = "OtherFault";
                                    break;
                            }
                            Port.PoEStatus = PortPoEStatusList[i].Value;
                        }
                    }
                }
                else
                {
                    NeptusDroid.LogDebugIPToDisk("Getting SNMP Port PoE Status List at OID 1.3.6.1.4.1.171.12.24.4.1.1.6...", Dev);
                    PortPoEStatusList = GetSNMPOIDList("1.3.6.1.4.1.171.12.24.4.1.1.6", Dev, SnmpVersion.Ver2, SnmpCommunity);
                    for (int i = 0; i < PortPoEStatusList.Count; i++)
                    {
                        PortPoEStatusList[i].OID = PortPoEStatusList[i].OID.Replace("1.3.6.1.4.1.171.12.24.4.1.1.6.", "");
                        SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(PortPoEStatusList[i].OID));
                        if (Port != null)
                        {
                            Port.PoEStatus = PortPoEStatusList[i].Value;
                        }
                    }
                }

                // PortPowerClasses
                NeptusDroid.LogDebugIPToDisk("Getting SNMP Port PoE Class List at OID 1.3.6.1.2.1.105.1.1.1.10.1...", Dev);
                List<OIDItem> PortPoEClassList = GetSNMPOIDList("1.3.6.1.2.1.105.1.1.1.10.1", Dev, SnmpVersion.Ver2, SnmpCommunity);
                if (PortPoEClassList.Count > 0)
                {
                    for (int i = 0; i < PortPoEClassList.Count; i++)
                    {
                        PortPoEClassList[i].OID = PortPoEClassList[i].OID.Replace("1.3.6.1.2.1.105.1.1.1.10.1.", "");
                        SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(PortPoEClassList[i].OID));
                        if (Port != null)
                        {
                            // The standard table numbers classes from 1, so 1 is Class0 and 5 is
                            // Class4. The fallback table below numbers them from 0.
                            switch (PortPoEClassList[i].Value)
                            {
                                case "1":
                                    PortPoEClassList[i].Value = "Class0";
                                    break;
                                case "2":
                                    PortPoEClassList[i].Value = "Class1";
                                    break;
                                case "3":
                                    PortPoEClassList[i].Value = "Class2";
                                    break;
                                case "4":
                                    PortPoEClassList[i].Value = "Class3";
                                    break;
                                case "5":
                                    PortPoEClassList[i].Value = "Class4";
                                    break;
                            }
                            Port.PoEClass = PortPoEClassList[i].Value;
                        }
                    }
                }
                else
                {
                    NeptusDroid.LogDebugIPToDisk("Getting SNMP Port PoE Class List at OID 1.3.6.1.4.1.171.12.24.4.1.1.2...", Dev);
                    PortPoEClassList = GetSNMPOIDList("1.3.6.1.4.1.171.12.24.4.1.1.2", Dev, SnmpVersion.Ver2, SnmpCommunity);
                    for (int i = 0; i < PortPoEClassList.Count; i++)
                    {
                        PortPoEClassList[i].OID = PortPoEClassList[i].OID.Replace("1.3.6.1.4.1.171.12.24.4.1.1.2.", "");
                        SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(PortPoEClassList[i].OID));
                        if (Port != null)
                        {
                            switch (PortPoEClassList[i].Value)
                            {
                                case "0":
                                    PortPoEClassList[i].Value = "Class0";
                                    break;
                                case "1":
                                    PortPoEClassList[i].Value = "Class1";
                                    break;
                                case "2":
                                    PortPoEClassList[i].Value = "Class2";
                                    break;
                                case "3":
                                    PortPoEClassList[i].Value = "Class3";
                                    break;
                                case "4":
                                    PortPoEClassList[i].Value = "Class4";
                                    break;
                            }
                            Port.PoEClass = PortPoEClassList[i].Value;
                        }
                    }
                }

                // PortPower Consumption
                NeptusDroid.LogDebugIPToDisk("Getting SNMP Port PoE Consumption List at OID 1.3.6.1.4.1.171.12.24.4.1.1.3...", Dev);
                List<OIDItem> PortPoEPowerList = GetSNMPOIDList("1.3.6.1.4.1.171.12.24.4.1.1.3", Dev, SnmpVersion.Ver2, SnmpCommunity);
                for (int i = 0; i < PortPoEPowerList.Count; i++)
                {
                    PortPoEPowerList[i].OID = PortPoEPowerList[i].OID.Replace("1.3.6.1.4.1.171.12.24.4.1.1.3.", "");
                    SwitchPort Port = Switch.Ports.SingleOrDefault(o => o.PortNumber == int.Parse(PortPoEPowerList[i].OID));
                    if (Port != null)
                    {
                        // Consumption is read only from the vendor table and labelled mW.
                        Port.PoEPower = PortPoEPowerList[i].Value + " mW";
                    }
                }

                // Process new data into Switch type

                // Get list with MAC Address from port first
                NeptusDroid.LogDebugIPToDisk("Processing Switch Info...", Dev);
                for (int i = 0; i < MACIDTable.Count; i++)
                {
                    MACIDTable[i].OID = MACIDTable[i].OID.Replace("1.3.6.1.2.1.17.4.3.1.1.", "");
                    // MAC values lose spaces and dashes and are upper-cased, so they compare with
                    // the MAC format used on Device.
                    MACIDTable[i].Value = MACIDTable[i].Value.Replace(" ", "").Replace("-", "").ToUpper();  // Remove spaces and dashes
                }

                int ctr = 1;
                Switch.MACEntries = new List<SwitchMACEntry>();
                for (int i = 0; i < MACIDToPortList.Count; i++)
                {
                    MACIDToPortList[i].OID = MACIDToPortList[i].OID.Replace("1.3.6.1.2.1.17.4.3.1.2.", "");
                    SwitchMACEntry SME = new SwitchMACEntry();
                    // Without an address table, the MAC is rebuilt from the last six numbers of
                    // the entry's OID, each written as two hex digits. The OID in the example
                    // ending 0.17.158.237.167.117 gives 00119EEDA775.
                    if (MACIDTable.Count == 0)
                    {
                        // If MACIDTable (list of device MAC Addresses not found, build from OIDs) e.g. 1.3.6.1.2.1.17.7.1.2.2.1.2.1.0.17.158.237.167.117
                        string MACOID = MACIDToPortList[i].OID.Replace("1.3.6.1.2.1.17.7.1.2.2.1.2.1.", "");
                        // Pad each byte as sometimes it is 1 or 2 digits
                        string MACAdd = int.Parse(MACOID.Split('.')[0]).ToString("X").PadLeft(2, '0')
                                      + int.Parse(MACOID.Split('.')[1]).ToString("X").PadLeft(2, '0')
                                      + int.Parse(MACOID.Split('.')[2]).ToString("X").PadLeft(2, '0')
                                      + int.Parse(MACOID.Split('.')[3]).ToString("X").PadLeft(2, '0')
                                      + int.Parse(MACOID.Split('.')[4]).ToString("X").PadLeft(2, '0')
                                      + int.Parse(MACOID.Split('.')[5]).ToString("X").PadLeft(2, '0');
                        SME.DeviceMACAddress = MACAdd;
                        SME.PortNumber = int.Parse(MACIDToPortList[i].Value);
                        SME.OID = MACIDToPortList[i].OID;
                    }
                    else
                    {
                        // With an address table, the entry with the same index supplies the MAC;
                        // entries with no match are logged and left out.
                        OIDItem OID = MACIDTable.SingleOrDefault(o => o.OID == MACIDToPortList[i].OID);
                        if (OID != null)
                        {
                            SME.DeviceMACAddress = OID.Value;
                            SME.PortNumber = int.Parse(MACIDToPortList[i].Value);
                        }
                        else
                        {
                            LogToDisk("MAC not found in Port list: " + Dev.IPAddress + " : " + MACIDToPortList[i].OID);
                            continue;
                        }
                        SME.PortNumber = int.Parse(MACIDToPortList[i].Value);
                        SME.OID = "1.3.6.1.2.1.17.4.3.1.2." + MACIDToPortList[i].OID;
                    }
                    Switch.MACEntries.Add(SME);
                }

                // Debug
                string Set = "Switch IP, Port Num, Port Name, Port Type, Port Status, Device MAC, Entry OID, PortPoEStatus, PortPoEClass \n";
                // Entries are sorted by port, and the count of entries on each port sets its type.
                // One MAC makes a Normal port holding that MAC; more makes an Uplink showing "<37
                // MACs Connected>" for 37.
                Switch.MACEntries = Switch.MACEntries.OrderBy(o => o.PortNumber).ToList();
                for (int i = 0; i < Switch.MACEntries.Count; i++)
                {
                    // Add list of devices on that port
                    SwitchMACEntry sme = Switch.MACEntries[i];
                    SwitchPort sp = Switch.Ports.SingleOrDefault(o => o.PortNumber == sme.PortNumber);
                    string DeviceMACAddress = sme.DeviceMACAddress;
                    if (sp != null && Switch.MACEntries.Count(o => o.PortNumber == sme.PortNumber) == 1)
                    {
                        sp.PortType = "Normal";
                        sp.DeviceMACAddress = sme.DeviceMACAddress;
                    }
                    else if (sp != null && Switch.MACEntries.Count(o => o.PortNumber == sme.PortNumber) > 1)
                    {
                        sp.PortType = "Uplink";
                        sp.DeviceMACAddress = "<" + Switch.MACEntries.Count(o => o.PortNumber == sme.PortNumber) + " MACs Connected>";
                        DeviceMACAddress += " " + sp.DeviceMACAddress;
                    }

                    if (sp != null)
                    {
                        Set += Switch.SwitchIPAddress + ", " + sme.PortNumber + ", " + sp.PortName + ", " + sp.PortType + ", " + sp.PortStatus + ", " + DeviceMACAddress + ", 1.3.6.1.2.1.17.4.3.1.2." + MACIDToPortList[i].OID + ", "
                           + sp.PoEStatus + ", " + sp.PoEClass + "\n";
                    }
                    else
                    {
                        Set += Switch.SwitchIPAddress + ", " + sme.PortNumber + ", n/a, , n/a, , n/a, " + DeviceMACAddress + ", 1.3.6.1.2.1.17.4.3.1.2." + MACIDToPortList[i].OID + "\n";
                    }
                    ctr++;
                }

                // Now save all Switch info to switch list
                lock (LanSwitchList)
                    LanSwitchList.Add(Switch);

                // The comma-separated summary is written to the switch's debug log one line at a
                // time.
                List<string> Lines = Set.Split('\n').ToList();
                for (int i = 0; i < Lines.Count; i++)
                    LogDebugIPToDisk(Lines[i], Dev);

                // Debug
                LogToDisk("Added " + (ctr - 1) + " MAC entries from switch " + Dev.IPAddress);
            }
            catch (Exception ex)
            {
                LogToDisk("Application Exception: " + ex.Message + " Device: " + Dev.IPAddress);
            }
        }

        /// <summary>
        /// Copies switch port details onto the switch Devices as parameters, and tags each scanned
        /// device whose MAC matches a Normal port's MAC with the switch IP and port name. Each
        /// switch IP must occur exactly once in DeviceThreads, because Single throws otherwise and
        /// ends the whole method. An error on a single port is logged and the next port continues.
        /// </summary>
        public static void UpdateTopology()
        {
            try
            {
                // Add switch and port info to devices
                LogToDisk("Processing " + LanSwitchList.Count + " Switches");
                string Results = "";
                LanSwitchList = LanSwitchList.OrderBy(o => o.SwitchIPAddress).ToList();

                // Make copy of device list for speed, since queries are pretty slow
                List<Device> DevicesMirror = new List<Device>();
                // A plain list of Devices is built once for the per-port MAC searches.
                for(int i=0;i<DeviceThreads.Count;i++)
                    DevicesMirror.Add(DeviceThreads[i].Device);

                for (int i = 0; i < LanSwitchList.Count; i++)
                {
                    Device Dev = DeviceThreads.Single(o => o.Device.IPAddress == LanSwitchList[i].SwitchIPAddress).Device;
                    int PortCount = 0;
                    int PortActiveCount = 0;
                    for (int j = 0; j < LanSwitchList[i].Ports.Count; j++)
                    {
                        SwitchPort sp = LanSwitchList[i].Ports[j];
                        try
                        {
                            // Only ports numbered up to 99 with a known status other than
                            // NotPresent are reported, matching the two-digit counters in the
                            // parameter names.
                            if (sp.PortNumber <= 99 && sp.PortStatus != null && sp.PortStatus != "NotPresent")
                            {
                                string DBEntries = "";
                                // Uplink ports hold "<N MACs Connected>" instead of a MAC, so only
                                // Normal ports can match a device.
                                Device tDev = DevicesMirror.FirstOrDefault(o => o.MACAddress != null && o.MACAddress == sp.DeviceMACAddress);
                                if (tDev != null)
                                {
                                    tDev.SwitchIPAndPort = LanSwitchList[i].SwitchIPAddress + " : " + sp.PortName;
                                    UpdateParameter(tDev, "Switch IP And Port", tDev.SwitchIPAndPort);
                                    DBEntries = " : " + tDev.IPAddress + " : " + tDev.DeviceType;
                                }

                                string PortCtr = sp.PortNumber.ToString().PadLeft(2, '0');
                                UpdateParameter(Dev, "Port Name " + PortCtr, sp.PortName);
                                UpdateParameter(Dev, "Port Status " + PortCtr, sp.PortStatus);
                                UpdateParameter(Dev, "Port Speed " + PortCtr, sp.PortSpeed);
                                if(sp.PoEStatus!=null)
                                    UpdateParameter(Dev, "Port PoE Status " + PortCtr, sp.PoEStatus);
                                if (sp.PoEClass != null)
                                    UpdateParameter(Dev, "Port PoE Class " + PortCtr, sp.PoEClass);
                                if (sp.PoEPower != null)
                                    UpdateParameter(Dev, "Port PoE Power " + PortCtr, sp.PoEPower);
                                // Traffic and device details are stored only for ports that had
                                // forwarding entries and therefore a PortType.
                                if (sp.PortType != null)
                                {
                                    UpdateParameter(Dev, "Port In " + PortCtr, sp.InBitrate);
                                    UpdateParameter(Dev, "Port In % " + PortCtr, sp.InUtilisation);
                                    UpdateParameter(Dev, "Port Out " + PortCtr, sp.OutBitrate);
                                    UpdateParameter(Dev, "Port Out % " + PortCtr, sp.OutUtilisation);
                                    UpdateParameter(Dev, "Port Device Info " + PortCtr, sp.DeviceMACAddress + DBEntries);
                                }

                                // Port Count
                                PortCount++;
                                if (sp.PortStatus.ToLower() == "up")
                                    PortActiveCount++;

                                // Debug
                                string Debug = "";
                                if (DevicesMirror.Count(o => o.MACAddress == sp.DeviceMACAddress) == 0)
                                    Debug = "NOT Found in Scanned Device List";
                                Results += LanSwitchList[i].SwitchIPAddress + "," + sp.PortNumber + "," + sp.PortName + "," + sp.PortType + "," + sp.DeviceMACAddress + "," + sp.DeviceIPAddress + "," + Debug + "\n";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogToDisk("Application Exception: " + ex.Message + " : " + Dev.IPAddress + " : " + sp.PortName);
                        }
                    }
                    // Stored as, for example, "18 up of 24 total".
                    UpdateParameter(Dev, "Port Count", PortActiveCount + " up of " + PortCount + " total");
                    LogToDisk("Switch Processed: " + LanSwitchList[i].SwitchIPAddress + " Port Count: " + PortActiveCount);
                }

                LogToDisk("Finished Processing " + LanSwitchList.Count + " Switches");
            }
            catch (Exception ex)
            {
                LogToDisk("Application Exception: " + CleanException(ex));
            }
        }

        /// <summary>
        /// Returns the full exception text, with type, message, stack and inner exceptions, on one
        /// line with " | " where the line breaks were, for log entries. A null exception returns
        /// "".
        /// </summary>
        public static string CleanException(Exception Ex)
        {
            string S = "";
            try
            {
                S = Ex.ToString().Replace("\r", "").Replace("\n", " | ");
            }
            catch (Exception ex)
            {
                LogToDisk("Application Exception [CleanException]: " + ex.Message);
                return S;
            }
            return S;
        }

        public static string CleanFilename(string filename)
        {
            filename = filename.Replace(@"\", "-").Replace("/", "-").Replace(":", "-").Replace("*", "-");
            filename = filename.Replace("?", "-").Replace("\"", "-").Replace("<", "-").Replace(">", "-").Replace("|", "-");
            return filename;
        }
    }
}
