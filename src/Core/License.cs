/*
 * The plan this PC runs on. A paid licence is a JSON text signed by the server; it is stored with
 * its signature in AppPaths.LicenseFile and counts only while the signature verifies with the
 * build's server key and its term hasn't run out. Everything else is the free plan, which allows
 * FreeLimit downloads a day, counted in AppPaths.UsageFile. Activate, Check and Deactivate talk to
 * the server; Changed is raised whenever Current changes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelleVio.Core;

/// <summary>What a plan unlocks. The defaults are the free plan's.</summary>
public class Features
{
    public int MaxHeight { get; set; } = 1080;
    /// <summary>Below 0: no playlists; 0: whole playlists; above 0: that many videos at a time.</summary>
    public int PlaylistLimit { get; set; } = -1;
    public bool Subtitles { get; set; }
    public bool Trim { get; set; }
    public bool Lossless { get; set; }
    public bool DjSend { get; set; }
    public bool BulkImport { get; set; }
    public bool Commercial { get; set; }
}

public class LicenseInfo
{
    public string Key { get; set; } = "";
    public string Email { get; set; } = "";
    public string PlanName { get; set; } = "Free";
    /// <summary>active, expired, revoked, or free.</summary>
    public string Status { get; set; } = "free";
    public DateTime? Expires { get; set; }
    public int DevicesMax { get; set; }
    public Features Features { get; set; } = new();
    public bool IsPaid => Status == "active" && !(Expires < DateTime.Now);
}

public static class License
{
    /// <summary>Downloads a day on the free plan.</summary>
    public const int FreeLimit = 5;

    public static event Action? Changed;

    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    static LicenseInfo? _current;
    public static LicenseInfo Current
    {
        get => _current ??= Load();
        private set { _current = value; Changed?.Invoke(); }
    }

    static DateTime _lastCheck;

    /// <summary>Identifies this PC to the server without saying who uses it.</summary>
    static string DeviceId => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)))[..20];

    public static void Reload() => Current = Load();

    static LicenseInfo Load()
    {
        try
        {
            if (File.Exists(AppPaths.LicenseFile) && JsonNode.Parse(File.ReadAllText(AppPaths.LicenseFile)) is { } f
                && Signed(f) is { } l)
                return l;
        }
        catch (Exception ex) { AppPaths.Log("Stored license unreadable: " + ex.Message); }
        return new LicenseInfo();
    }

    /// <summary>The licence in a server answer or the stored file, or null when it doesn't verify.</summary>
    static LicenseInfo? Signed(JsonNode? answer)
    {
        var text = Server.S(answer, "license");
        if (!Server.Verify(text, Server.S(answer, "sig"))) return null;
        var l = JsonSerializer.Deserialize<LicenseInfo>(text!, Json);
        return l == null ? null : l.Expires < DateTime.Now ? new LicenseInfo { Status = "expired" } : l;
    }

    static void Store(JsonNode answer) => File.WriteAllText(AppPaths.LicenseFile,
        new JsonObject { ["license"] = Server.S(answer, "license"), ["sig"] = Server.S(answer, "sig") }.ToJsonString());

    /// <summary>Asks the server about the stored key, once a day or now when forced.</summary>
    public static async Task Check(bool force = false)
    {
        var key = Current.Key;
        if (key == "" || !File.Exists(AppPaths.LicenseFile)) return;
        if (!force && DateTime.Now - _lastCheck < TimeSpan.FromDays(1)) return;
        _lastCheck = DateTime.Now;
        try
        {
            var a = await Server.PostJson("api/check.php", new { key, device = DeviceId });
            if (Signed(a) is { IsPaid: true } l) { Store(a!); Current = l; }
            else if (Server.S(a, "status") is "revoked" or "expired")
            {
                File.Delete(AppPaths.LicenseFile);
                Current = new LicenseInfo { Status = Server.S(a, "status")! };
            }
        }
        catch (Exception ex) { AppPaths.Log("License check failed: " + ex.Message); }
    }

    public static async Task<(bool ok, string message)> Activate(string key, string email)
    {
        key = (key ?? "").Trim();
        if (key == "") return (false, "Paste your key first.");
        JsonNode? a;
        try { a = await Server.PostJson("api/activate.php", new { key, email = email ?? "", device = DeviceId }); }
        catch (Exception ex)
        {
            AppPaths.Log("Activation failed: " + ex.Message);
            return (false, "Couldn't reach the server. Check your internet and try again.");
        }
        if (Signed(a) is { IsPaid: true } l)
        {
            Store(a!);
            Current = l;
            return (true, $"✓ {l.PlanName} is active on this PC.");
        }
        return (false, Server.S(a, "message") ?? "That key didn't work.");
    }

    /// <summary>Frees this PC at the server and goes back to the free plan; false when the server can't be reached.</summary>
    public static async Task<bool> Deactivate()
    {
        try { await Server.PostJson("api/deactivate.php", new { key = Current.Key, device = DeviceId }); }
        catch (Exception ex) { AppPaths.Log("Deactivation failed: " + ex.Message); return false; }
        try { File.Delete(AppPaths.LicenseFile); } catch { }
        Current = new LicenseInfo();
        return true;
    }

    static string Today => DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Downloads finished today; a new day starts at 0.</summary>
    public static int UsedToday
    {
        get
        {
            try
            {
                var u = JsonNode.Parse(File.ReadAllText(AppPaths.UsageFile));
                return Server.S(u, "day") == Today ? (int)Server.L(u, "count") : 0;
            }
            catch { return 0; }
        }
    }

    public static int LeftToday => FreeLimit - UsedToday;

    public static void CountDownload()
    {
        try { File.WriteAllText(AppPaths.UsageFile, new JsonObject { ["day"] = Today, ["count"] = UsedToday + 1 }.ToJsonString()); }
        catch (Exception ex) { AppPaths.Log("Usage not saved: " + ex.Message); }
    }
}
