/*
 * Checks key activation, loading a stored license, and whether a saved sign-in reaches the engine.
 * Tests that need the server to fail point SERVER_URL at a port with no listener. They restore it
 * in finally, so later tests reach the test server again.
 */
using TelleVio.Core;
using Xunit;

namespace Tests;

public class LicenseTests
{
    [Fact]
    public async Task AnEmptyKeyIsAnsweredWithoutAskingTheServer()
    {
        var url = Server.BaseUrl;
        // A free port has no listener, so any request would fail. Getting the specific message
        // proves the blank key is rejected before any request is made.
        Environment.SetEnvironmentVariable("SERVER_URL", $"http://127.0.0.1:{Site.FreePort()}/");   // nothing there
        try
        {
            var (ok, msg) = await License.Activate("   ", "");
            Assert.False(ok);
            Assert.Equal("Paste your key first.", msg);
        }
        finally { Environment.SetEnvironmentVariable("SERVER_URL", url); }
    }

    [Fact]
    public async Task AKeyTheServerRefusesLeavesTheFreePlan()
    {
        await Site.Ready();
        var changed = 0;
        License.Changed += () => changed++;
        var (ok, msg) = await License.Activate("TV-1234-5678-9ABC", "");
        Assert.False(ok);
        Assert.Contains("can't be activated", msg);
        Assert.False(License.Current.IsPaid);
        Assert.Equal(-1, License.Current.Features.PlaylistLimit);
        Assert.Equal(1080, License.Current.Features.MaxHeight);
        // A refused key must not write a license file or raise Changed, so the free plan stays as
        // it was.
        Assert.False(File.Exists(AppPaths.LicenseFile));
        Assert.Equal(0, changed);
    }

    [Fact]
    public async Task AStoredLicenseThatDoesNotVerifyCountsForNothing()
    {
        // The stored license names a paid plan, but its signature cannot verify, so Reload must
        // ignore the whole file.
        File.WriteAllText(AppPaths.LicenseFile, """{"license": "{\"key\":\"K\",\"status\":\"active\",\"plan_name\":\"Pro\"}", "sig": "AAAA"}""");
        try
        {
            License.Reload();
            Assert.False(License.Current.IsPaid);
            Assert.Equal("", License.Current.Key);
            await License.Check(force: true);   // nothing to check without a verified key
            Assert.False(License.Current.IsPaid);
        }
        finally { File.Delete(AppPaths.LicenseFile); License.Reload(); }
    }
}

public class YouTubeLoginTests
{
    [Fact]
    public async Task TheSavedLoginIsSentByTheEngineUntilSignOut()
    {
        await Site.Ready();
        using var site = new RefusingSite();
        // One cookie is a persistent login and the other a session preference. Both must reach the
        // site in the same Cookie header.
        YouTubeLogin.Save(new[]
        {
            new YouTubeLogin.Cookie("127.0.0.1", "/", false, true, DateTime.Now.AddDays(30), "LOGIN_INFO", "abc"),
            new YouTubeLogin.Cookie("127.0.0.1", "/", false, false, null, "PREF", "f1"),
        });
        try
        {
            Assert.True(YouTubeLogin.SignedIn);
            var args = Engine.StartInfo(new[] { "--" }, false, null).ArgumentList;
            Assert.Equal(AppPaths.YouTubeCookies, args[args.IndexOf("--cookies") + 1]);

            var info = await MediaInfo.Probe(site.Base + "login/clip.mp4");
            Assert.Equal("clip", info.Title);
            Assert.Contains(site.Cookies, c => c != null && c.Contains("LOGIN_INFO=abc") && c.Contains("PREF=f1"));
        }
        finally { YouTubeLogin.SignOut(); }
        Assert.False(YouTubeLogin.SignedIn);
        Assert.DoesNotContain("--cookies", Engine.StartInfo(new[] { "--" }, false, null).ArgumentList);
    }
}
