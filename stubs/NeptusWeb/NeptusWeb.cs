// Stand-in for the Neptus web service, which is not in this repository. Usage: mono NeptusWeb.exe <port> <folder>
// On localhost:<port> it answers a JSON POST to .../<Method> with {"<Method>Result": <the posted JSON>},
// a form POST with the fields it received (a "name=value" line each), and a GET with that file of <folder>.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

class NeptusWeb
{
    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Neptus web service stand-in on localhost:" + args[0]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            byte[] body;
            if (request.HttpMethod == "POST")
            {
                string posted = new StreamReader(request.InputStream).ReadToEnd();
                string method = request.Url.Segments.Last();
                if ((request.ContentType ?? "").StartsWith("application/json"))
                    body = Encoding.UTF8.GetBytes("{\"" + method + "Result\": " + posted + "}");
                else
                    body = Encoding.UTF8.GetBytes(string.Join("\n", posted.Split('&').Select(o => Uri.UnescapeDataString(o.Replace('+', ' ')))));
            }
            else
            {
                string file = Path.Combine(args[1], Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(file))
                    body = File.ReadAllBytes(file);
                else
                {
                    context.Response.StatusCode = 404;
                    body = new byte[0];
                }
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
