/*
 * STAND-IN for the maker's web service, which can't be reached from here. It is no copy of that
 * service: it does what the app's calls need, on 127.0.0.1 at the port it is given, from the folder
 * it is given.
 *   GET  api/manifest.php  the folder's manifest.json, with "url" and "sha256" added to every object
 *                          that names a "file" of the folder
 *   GET  files/NAME        that file of the folder (engine parts, media for tests)
 *   POST api/report.php    health reports, each kept as one line of reports.jsonl in the folder
 *   POST api/... (other)   licence calls (activate, check, deactivate): always refused
 * Run: dotnet run --project stubs/StandIn -- PORT FOLDER
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class StandInServer
{
    public static async Task Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: StandIn PORT FOLDER");
            return;
        }
        Start(port, Path.GetFullPath(args[1]));
        Console.WriteLine($"Serving {Path.GetFullPath(args[1])} at http://127.0.0.1:{port}/ — set SERVER_URL to that address.");
        await Task.Delay(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string folder)
    {
        var baseUrl = $"http://127.0.0.1:{port}/";
        var http = new HttpListener();
        http.Prefixes.Add(baseUrl);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); }
                catch { break; }
                _ = Task.Run(() => Serve(ctx, baseUrl, folder));
            }
        });
        return http;
    }

    static readonly object ReportLock = new();

    static async Task Serve(HttpListenerContext ctx, string baseUrl, string folder)
    {
        var res = ctx.Response;
        try
        {
            var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
            if (path == "api/manifest.php")
                await Send(res, "application/json", Encoding.UTF8.GetBytes(Manifest(baseUrl, folder)));
            else if (path == "api/report.php")
            {
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                lock (ReportLock) File.AppendAllText(Path.Combine(folder, "reports.jsonl"), JsonNode.Parse(body)!.ToJsonString() + "\n");
                await Send(res, "application/json", "{\"ok\":true}"u8.ToArray());
            }
            else if (path.StartsWith("api/"))
                await Send(res, "application/json", Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["ok"] = false, ["message"] = "This key can't be activated (the test server activates none)."
                }.ToJsonString()));
            else if (path.StartsWith("files/") && File.Exists(Path.Combine(folder, Path.GetFileName(path))))
            {
                var file = Path.Combine(folder, Path.GetFileName(path));
                res.ContentLength64 = new FileInfo(file).Length;
                res.ContentType = Path.GetExtension(file).ToLowerInvariant() switch
                {
                    ".mp4" => "video/mp4", ".webm" => "video/webm", ".m4a" => "audio/mp4", ".mp3" => "audio/mpeg",
                    _ => "application/octet-stream",
                };
                if (ctx.Request.HttpMethod != "HEAD")
                {
                    await using var f = File.OpenRead(file);
                    await f.CopyToAsync(res.OutputStream);
                }
            }
            else res.StatusCode = 404;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            try { res.StatusCode = 500; } catch { }
        }
        finally { try { res.Close(); } catch { } }
    }

    static async Task Send(HttpListenerResponse res, string type, byte[] body)
    {
        res.ContentType = type;
        res.ContentLength64 = body.Length;
        await res.OutputStream.WriteAsync(body);
    }

    /// <summary>manifest.json with the address and SHA-256 of each file it names.</summary>
    static string Manifest(string baseUrl, string folder)
    {
        var m = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")))!;
        void Walk(JsonNode? n)
        {
            if (n is JsonArray a) foreach (var x in a) Walk(x);
            if (n is not JsonObject o) return;
            if (o["file"]?.GetValue<string>() is { } name && File.Exists(Path.Combine(folder, name)))
            {
                o["url"] = baseUrl + "files/" + Uri.EscapeDataString(name);
                using var f = File.OpenRead(Path.Combine(folder, name));
                o["sha256"] = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
            }
            foreach (var kv in o.ToList()) Walk(kv.Value);
        }
        Walk(m);
        return m.ToJsonString();
    }
}
