/*
 * Talks to the maker's web service. BaseUrl is the site every path is joined to; the SERVER_URL
 * environment variable replaces it at run time, else the SERVER_URL build setting, else a service on
 * this machine. Answers that grant something (a licence, an app update) are signed by the server
 * and trusted only when they verify with the public key the build was given (SERVER_PUBLIC_KEY);
 * a build without it trusts none. S and L read the loosely typed JSON of the server and the engine.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelleVio.Core;

public static class Server
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Build settings carried into the assembly by the project file.</summary>
    static string? Setting(string key) => typeof(Server).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } v ? v : null;

    /// <summary>The app's version as major.minor.build, e.g. 1.0.0.</summary>
    public static Version AppVersion
    {
        get
        {
            var v = typeof(Server).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>Always ends with "/", so "api/report.php" joins straight on.</summary>
    public static string BaseUrl
    {
        get
        {
            var u = Environment.GetEnvironmentVariable("SERVER_URL") is { Length: > 0 } e ? e
                  : Setting("ServerUrl") ?? "http://localhost:8765/";
            return u.EndsWith('/') ? u : u + "/";
        }
    }

    public static string RetrieveUrl => BaseUrl + "lost-key";

    static string? PublicKey => Setting("ServerPublicKey");
    public static bool HasKey => PublicKey != null;

    /// <summary>
    /// True only when sig (base64) is the server's ECDSA P-256 / SHA-256 signature of text, checked
    /// with the build's public key (base64 SubjectPublicKeyInfo). Without a key nothing verifies.
    /// </summary>
    internal static bool Verify(string? text, string? sig)
    {
        if (PublicKey == null || string.IsNullOrEmpty(text) || string.IsNullOrEmpty(sig)) return false;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return ec.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(sig), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>The string at key; other JSON values give their text, a missing or null one null.</summary>
    public static string? S(JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;

    /// <summary>The number at key as a whole number (212.5 gives 212); numeric strings count.</summary>
    public static long L(JsonNode? node, string key, long fallback = 0)
    {
        if (node is not JsonObject o || o[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return v.TryGetValue<string>(out var s) && double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out d) ? (long)d : fallback;
    }

    /// <summary>Throws when the server can't be reached.</summary>
    internal static Task<string> GetText(string path) => Http.GetStringAsync(BaseUrl + path);

    /// <summary>Throws when the server can't be reached or answers with an error status.</summary>
    public static async Task<JsonNode?> PostJson(string path, object body)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var r = await Http.PostAsync(BaseUrl + path, content);
        r.EnsureSuccessStatusCode();
        return JsonNode.Parse(await r.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Downloads url to file, reporting percent, and keeps it only when its SHA-256 is sha256 (hex,
    /// any case); otherwise the file is removed and a plain message thrown.
    /// </summary>
    internal static async Task Download(string url, string sha256, string file, IProgress<int>? progress)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        try
        {
            using (var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                r.EnsureSuccessStatusCode();
                var total = r.Content.Headers.ContentLength ?? 0;
                await using var src = await r.Content.ReadAsStreamAsync();
                await using var dst = File.Create(file);
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    if (total > 0) progress?.Report((int)(done * 100 / total));
                }
            }
            string got;
            await using (var f = File.OpenRead(file)) got = Convert.ToHexString(await SHA256.HashDataAsync(f));
            if (!got.Equals(sha256 ?? "", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded file was damaged (its checksum doesn't match). Try again.");
        }
        catch (Exception ex)
        {
            try { File.Delete(file); } catch { }
            if (ex is InvalidDataException) throw;
            throw new Exception("Couldn't download it: " + ex.Message, ex);
        }
    }
}
