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
        Assert.False((bool)l.Next("win")["max"]!);
        var init = l.Next("init");
        Assert.Equal("1.0.0", (string?)init["version"]);
        Assert.Empty(init["profiles"]!.AsArray());
        Assert.True((int)init["maxRam"]! >= 4096);
        Assert.Equal(1280, (int)init["settings"]!["resW"]!);
        l.Setup("Server nicht erreichbar");
        // The embedded page was unpacked for the browser control
        Assert.Contains("chrome.webview.postMessage", File.ReadAllText(Path.Combine(l.Data, "SeldaNia", "ui-1.0.0", "index.html")));
    }
}
