/*
 * Keeps the YouTube login captured by the in-app sign-in window, as a Netscape cookies.txt file
 * in AppPaths.YouTubeCookies: the form the engine's --cookies option reads. While the file exists
 * the app counts as signed in and Engine.StartInfo hands it to every engine run.
 */
using System.IO;
using System.Text;

namespace TelleVio.Core;

public static class YouTubeLogin
{
    /// <summary>One browser cookie; Expires is null for a session cookie.</summary>
    public record Cookie(string Domain, string Path, bool Secure, bool HttpOnly, DateTime? Expires, string Name, string Value);

    public static bool SignedIn => File.Exists(AppPaths.YouTubeCookies);

    public static void Save(IEnumerable<Cookie> cookies)
    {
        // Fields: domain, whether subdomains match (exactly when the domain starts with a dot),
        // path, secure, expiry in Unix seconds (0 = session), name, value.
        var sb = new StringBuilder("# Netscape HTTP Cookie File\n");
        foreach (var c in cookies)
        {
            var expires = c.Expires is { } e ? new DateTimeOffset(e.ToUniversalTime()).ToUnixTimeSeconds() : 0;
            sb.Append(c.HttpOnly ? "#HttpOnly_" : "").Append(c.Domain).Append('\t')
              .Append(c.Domain.StartsWith('.') ? "TRUE" : "FALSE").Append('\t')
              .Append(string.IsNullOrEmpty(c.Path) ? "/" : c.Path).Append('\t')
              .Append(c.Secure ? "TRUE" : "FALSE").Append('\t')
              .Append(expires).Append('\t').Append(c.Name).Append('\t').Append(c.Value).Append('\n');
        }
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllText(AppPaths.YouTubeCookies, sb.ToString());
    }

    public static void SignOut()
    {
        try { File.Delete(AppPaths.YouTubeCookies); }
        catch (Exception ex) { AppPaths.Log("Sign-out failed: " + ex.Message); }
    }
}
