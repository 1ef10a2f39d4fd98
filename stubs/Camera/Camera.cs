// Stand-in for a network camera, which is not rebuilt: it answers HTTP on <ip>:80 from a data file.
// Usage: mono Camera.exe <ip> <data file>
// Data file lines: "Key: value" settings (User, Password, Auth Basic or Digest, Server, and for ONVIF
// Manufacturer, Model, FirmwareVersion, SerialNumber, HardwareId, Hostname, TZ, HwAddress, Snapshot),
// and "/path?query = body" answers ("@file" answers a file beside the data file). "/" is open; where a User
// is set, every other path, ONVIF at /onvif/device_service and its snapshot too, wants the login.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

class Camera
{
    static Dictionary<string, string> Settings = new Dictionary<string, string>();
    static Dictionary<string, string> Pages = new Dictionary<string, string>();
    static string Folder;
    static string Nonce = Guid.NewGuid().ToString("N");

    static void Main(string[] args)
    {
        Folder = Path.GetDirectoryName(Path.GetFullPath(args[1]));
        foreach (string line in File.ReadAllLines(args[1]).Where(o => o.Length > 0 && !o.StartsWith("#")))
        {
            if (line.StartsWith("/"))
                Pages[line.Substring(0, line.IndexOf(" = "))] = line.Substring(line.IndexOf(" = ") + 3);
            else
                Settings[line.Substring(0, line.IndexOf(": "))] = line.Substring(line.IndexOf(": ") + 2);
        }
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://" + args[0] + ":80/");
        listener.Start();
        Console.WriteLine("Camera listening on " + args[0] + ":80");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Answer(context.Request, context.Response);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            context.Response.Close();
        }
    }

    static string Setting(string key)
    {
        return Settings.ContainsKey(key) ? Settings[key] : "";
    }

    static void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string url = request.RawUrl;
        response.Headers["Server"] = Setting("Server");
        bool onvif = url == "/onvif/device_service" && Settings.ContainsKey("Manufacturer");
        bool snapshot = url == Setting("Snapshot") && url != "";
        if (!onvif && !snapshot && !Pages.ContainsKey(url))
        {
            response.StatusCode = 404;
            return;
        }
        if (Settings.ContainsKey("User") && url != "/" && !LoggedIn(request))
        {
            response.StatusCode = 401;
            response.AddHeader("WWW-Authenticate", Setting("Auth") == "Basic" ? "Basic realm=\"Camera\"" : "Digest realm=\"Camera\", qop=\"auth\", nonce=\"" + Nonce + "\"");
            return;
        }
        byte[] body;
        if (onvif)
        {
            response.ContentType = "application/soap+xml; charset=utf-8";
            body = Encoding.UTF8.GetBytes(Soap(new StreamReader(request.InputStream).ReadToEnd(), request.Url.Host));
        }
        else if (snapshot || Pages[url].StartsWith("@"))
            body = File.ReadAllBytes(Path.Combine(Folder, snapshot ? "image.jpg" : Pages[url].Substring(1)));
        else
            body = Encoding.UTF8.GetBytes(Pages[url]);
        if (request.HttpMethod != "HEAD")
            response.OutputStream.Write(body, 0, body.Length);
    }

    static bool LoggedIn(HttpListenerRequest request)
    {
        string auth = request.Headers["Authorization"] ?? "";
        if (Setting("Auth") == "Basic")
            return auth == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Setting("User") + ":" + Setting("Password")));
        if (!auth.StartsWith("Digest "))
            return false;
        Dictionary<string, string> p = Regex.Matches(auth, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        string ha1 = Md5(Setting("User") + ":Camera:" + Setting("Password"));
        string ha2 = Md5(request.HttpMethod + ":" + p["uri"]);
        string expected = p.ContainsKey("qop") ? Md5(ha1 + ":" + p["nonce"] + ":" + p["nc"] + ":" + p["cnonce"] + ":" + p["qop"] + ":" + ha2) : Md5(ha1 + ":" + p["nonce"] + ":" + ha2);
        return p["username"] == Setting("User") && p["nonce"] == Nonce && p["response"] == expected;
    }

    static string Md5(string text)
    {
        using (MD5 md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
    }

    // ONVIF SOAP 1.2 answers for the device and media operations the library calls
    static string Soap(string request, string host)
    {
        DateTime now = DateTime.Now;
        string tt = "http://www.onvif.org/ver10/schema";
        string answer;
        if (request.Contains("GetDeviceInformation"))
            answer = "<tds:GetDeviceInformationResponse>" + string.Concat(new[] { "Manufacturer", "Model", "FirmwareVersion", "SerialNumber", "HardwareId" }.Select(o => "<tds:" + o + ">" + Setting(o) + "</tds:" + o + ">")) + "</tds:GetDeviceInformationResponse>";
        else if (request.Contains("GetHostname"))
            answer = "<tds:GetHostnameResponse><tds:HostnameInformation><tt:FromDHCP>false</tt:FromDHCP><tt:Name>" + Setting("Hostname") + "</tt:Name></tds:HostnameInformation></tds:GetHostnameResponse>";
        else if (request.Contains("GetSystemDateAndTime"))
            answer = "<tds:GetSystemDateAndTimeResponse><tds:SystemDateAndTime><tt:DateTimeType>Manual</tt:DateTimeType><tt:DaylightSavings>false</tt:DaylightSavings><tt:TimeZone><tt:TZ>" + Setting("TZ") + "</tt:TZ></tt:TimeZone>"
                + "<tt:LocalDateTime><tt:Time><tt:Hour>" + now.Hour + "</tt:Hour><tt:Minute>" + now.Minute + "</tt:Minute><tt:Second>" + now.Second + "</tt:Second></tt:Time>"
                + "<tt:Date><tt:Year>" + now.Year + "</tt:Year><tt:Month>" + now.Month + "</tt:Month><tt:Day>" + now.Day + "</tt:Day></tt:Date></tt:LocalDateTime></tds:SystemDateAndTime></tds:GetSystemDateAndTimeResponse>";
        else if (request.Contains("GetNetworkInterfaces"))
            answer = "<tds:GetNetworkInterfacesResponse><tds:NetworkInterfaces token=\"eth0\"><tt:Enabled>true</tt:Enabled><tt:Info><tt:Name>eth0</tt:Name><tt:HwAddress>" + Setting("HwAddress") + "</tt:HwAddress></tt:Info></tds:NetworkInterfaces></tds:GetNetworkInterfacesResponse>";
        else if (request.Contains("GetProfiles"))
            answer = "<trt:GetProfilesResponse><trt:Profiles token=\"Profile_1\" fixed=\"true\"><tt:Name>MainStream</tt:Name></trt:Profiles></trt:GetProfilesResponse>";
        else if (request.Contains("GetSnapshotUri") && request.Contains(">Profile_1<"))
            answer = "<trt:GetSnapshotUriResponse><trt:MediaUri><tt:Uri>http://" + host + Setting("Snapshot") + "</tt:Uri><tt:InvalidAfterConnect>false</tt:InvalidAfterConnect><tt:InvalidAfterReboot>false</tt:InvalidAfterReboot><tt:Timeout>PT0S</tt:Timeout></trt:MediaUri></trt:GetSnapshotUriResponse>";
        else
            answer = "<env:Fault><env:Code><env:Value>env:Sender</env:Value></env:Code><env:Reason><env:Text xml:lang=\"en\">Action not supported</env:Text></env:Reason></env:Fault>";
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><env:Envelope xmlns:env=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\" xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\" xmlns:tt=\"" + tt + "\"><env:Body>" + answer + "</env:Body></env:Envelope>";
    }
}
