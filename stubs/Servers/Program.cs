// Stands in for the two web services the app posts to: the licence server (POST /V3Validation.php,
// which here always refuses and holds no key) and the telemetry ingest (POST
// /modules/telemetry_ingest.php, which appends each posted line to a file and answers 200).
// Usage: dotnet run --project stubs/Servers -- [--port 8091] [--telemetry-file telemetry.jsonl]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

public static class Program
{
    const string Refusal = "This licence server is a local stand-in: it validates no accounts.";

    public static int Main(string[] args)
    {
        int port = 8091;
        string telemetryFile = "telemetry.jsonl";
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--telemetry-file") telemetryFile = args[++i];
        }

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Servers stand-in listening on http://127.0.0.1:" + port + "/ (telemetry to " + Path.GetFullPath(telemetryFile) + ")");

        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Handle(context, telemetryFile);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    static void Handle(HttpListenerContext context, string telemetryFile)
    {
        HttpListenerRequest request = context.Request;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        string path = request.Url.AbsolutePath;

        if (request.HttpMethod == "POST" && path == "/V3Validation.php")
        {
            var fields = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .Select(kv => WebUtility.UrlDecode(kv[0]) + "=" + (kv[0] == "password" ? "***" : WebUtility.UrlDecode(kv.Length > 1 ? kv[1] : "")));
            Console.WriteLine("POST " + path + " " + string.Join(" ", fields));
            Reply(context, 200, "application/json", "{\"success\":false,\"error\":\"" + Refusal + "\"}");
        }
        else if (request.HttpMethod == "POST" && path == "/modules/telemetry_ingest.php")
        {
            string[] lines = body.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToArray();
            if (lines.Length > 0) File.AppendAllLines(telemetryFile, lines);
            Console.WriteLine("POST " + path + " lines=" + lines.Length);
            Reply(context, 200, "text/plain", "ok");
        }
        else
        {
            Console.WriteLine(request.HttpMethod + " " + path + " (not found)");
            Reply(context, 404, "text/plain", "not found");
        }
    }

    static void Reply(HttpListenerContext context, int status, string type, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = type + "; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
