/*
 * Tests the start handshake, the order in which recheck names what is missing, and the window
 * commands.
 */
using System.IO;
using Xunit;

namespace SeldaNia.Tests;

public class StartTests
{
    [Fact]
    public void ReadyAnswersWindowAndInit()
    {
        using var l = new Launcher();
        l.Settings();
        l.Start().Send(new { type = "ready" });
        // The win answer comes before init. Next consumes messages in order, so these calls must
        // stay in this order.
        Assert.False((bool)l.Next("win")["max"]!);
        var init = l.Next("init");
        Assert.Equal("1.0.0.0", (string?)init["version"]);
        Assert.Empty(init["profiles"]!.AsArray());
        Assert.True((int)init["maxRam"]! >= 4096);
        Assert.Equal(1280, (int)init["settings"]!["resW"]!);
        // No pack server runs in this test, hence the unreachable-server setup.
        l.Setup("Server nicht erreichbar");
        // The embedded page was unpacked for the browser control
        Assert.Contains("chrome.webview.postMessage", File.ReadAllText(Path.Combine(l.Data, "SeldaNia", "ui-1.0.0.0", "index.html")));
    }

    [Fact]
    public void RecheckNamesWhatIsMissingFirst()
    {
        using var l = new Launcher();
        var pack = new { file = "p.mrpack", sha1 = "0", size = 1, profile = "Server" };
        l.Manifest(new { version = "1", mods = new object[0], pack });
        l.Settings();
        l.Start().Send(new { type = "ready" });
        l.Setup("Server nicht erreichbar");
        // Only setup messages with show set to true count, so hidden ones posted in between are
        // skipped.
        string? Action() { l.Send(new { type = "recheck" }); return (string?)l.Next("setup", m => (bool)m["show"]!)["action"]; }
        l.ServePack();
        // With the server up, a missing Modrinth comes first and the missing "Server" profile
        // next. A newer launcher version then ranks above the missing profile.
        Assert.Equal("installModrinth", Action());
        l.InstallModrinth();
        Assert.Equal("createProfile", Action());
        // The installed build's own four-part version is not an update
        l.Manifest(new { version = "1", mods = new object[0], pack, launcher = new { version = "1.0.0.0", file = "SeldaNia.exe", sha1 = "0", size = 1 } });
        Assert.Equal("createProfile", Action());
        l.Manifest(new { version = "1", mods = new object[0], pack, launcher = new { version = "1.0.1", file = "SeldaNia.exe", sha1 = "0", size = 1 } });
        Assert.Equal("selfUpdate", Action());
    }

    [Fact]
    public void WindowMaxAnswersAndCloseEnds()
    {
        using var l = new Launcher();
        l.Settings();
        // Max works without a prior ready, and only the presence of a boolean max is checked.
        l.Start().Send(new { type = "max" });
        Assert.NotNull((bool?)l.Next("win")["max"]);
        l.Send(new { type = "close" });
        Assert.True(l.Process.WaitForExit(15000));
    }
}
