/*
 * End-to-end tests of launcher features outside start, play and sync: the Minecraft status query,
 * the player's own mods, the self-update, a failing Modrinth install and link handling. Each test
 * builds its own Launcher and reads the posted messages in order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SeldaNia.Tests;

public class OtherTests
{
    [Fact]
    public async Task StatusOfTheMinecraftServerWithoutFormattedNames()
    {
        using var l = new Launcher();
        // The first argument is the player maximum and the rest are sample names. Online counts
        // all three entries, while names drops the one carrying the § formatting code.
        var port = l.McServer("20", "Alex", "Steve", "§7und weitere");
        var (online, max, names, _) = await McStatus.Query("127.0.0.1:" + port);
        Assert.Equal((3, 20), (online, max));
        Assert.Equal(new[] { "Alex", "Steve" }, names);
        // Nothing listens on a fresh FreePort, so Query must throw.
        await Assert.ThrowsAnyAsync<Exception>(() => McStatus.Query("127.0.0.1:" + Launcher.FreePort()));
    }

    [Fact]
    public void OwnModsAreAddedImportedToggledAndRemoved()
    {
        using var l = new Launcher();
        var mods = l.Profile("Server");
        l.Manifest(new { version = "1", mods = new[] { Launcher.Mod(Path.Combine(l.Pack, "mods"), "mouckitheme-1.0.0.jar", "theme") } });
        l.Settings("Server"); l.InstallModrinth(); l.ServePack();
        l.Start().Send(new { type = "ready" });
        l.State("Alles aktuell – bereit zum Spielen");
        var drop = Path.Combine(l.Home, "drop"); Directory.CreateDirectory(drop);
        // Select is lazy: the files are only written when Send serializes the sequence, just
        // before the message goes out.
        var files = new[] { "eigen-1.0.jar", "mouckitheme-9.9.jar", "notiz.txt" }.Select(f => { File.WriteAllText(Path.Combine(drop, f), f); return Path.Combine(drop, f); });
        string List() => string.Join(" ", l.Next("custom")["mods"]!.AsArray().Select(m => (string?)m!["file"] + ((bool)m["enabled"]! ? "" : " (aus)")));
        // Of the drop, only eigen-1.0.jar is taken. mouckitheme-9.9.jar shares its id with a
        // manifest mod and is refused with a log, and notiz.txt does not appear in the list.
        l.Send(new { type = "customDrop", files });
        l.Log("✖ mouckitheme-9.9.jar: gehört zum Server-Stand");
        Assert.Equal("eigen-1.0.jar", List());
        Assert.False(File.Exists(Path.Combine(mods, "mouckitheme-9.9.jar")));

        File.WriteAllText(Path.Combine(mods, "fremd-2.0.jar"), "fremd");
        // fremd-2.0.jar was written straight into the mods folder, so it joins the list only
        // through the import.
        l.Send(new { type = "customImport" });
        Assert.Equal("eigen-1.0.jar fremd-2.0.jar", List());
        l.Send(new { type = "customToggle", file = "eigen-1.0.jar" });
        Assert.Equal("eigen-1.0.jar (aus) fremd-2.0.jar", List());
        // Toggling off renames the jar with a .disabled suffix, and the second toggle restores the
        // plain name.
        Assert.True(File.Exists(Path.Combine(mods, "eigen-1.0.jar.disabled")));
        l.Send(new { type = "customToggle", file = "eigen-1.0.jar" });
        Assert.Equal("eigen-1.0.jar fremd-2.0.jar", List());
        l.Send(new { type = "customRemove", file = "eigen-1.0.jar" });
        Assert.Equal("fremd-2.0.jar", List());
        Assert.False(File.Exists(Path.Combine(mods, "eigen-1.0.jar")));
    }

    [Fact]
    public void SelfUpdateReplacesTheProgramAndTheNextStartRemovesTheOld()
    {
        using var l = new Launcher();
        l.Settings(); l.ServePack();
        l.Start();
        var exe = Path.Combine(l.App, "SeldaNia.exe");
        var neu = File.ReadAllBytes(exe).Concat(new byte[] { 1, 2, 3 }).ToArray();
        File.WriteAllBytes(Path.Combine(l.Pack, "SeldaNia-2.exe"), neu);
        // The new program is the old bytes plus three more, so its checksum differs, and version
        // 1.0.1 is above the build's 1.0.0.0.
        l.Manifest(new { version = "2", mods = new object[0], launcher = new { version = "1.0.1", file = "SeldaNia-2.exe", sha1 = Launcher.Sha1(Path.Combine(l.Pack, "SeldaNia-2.exe")), size = neu.Length } });
        l.Send(new { type = "ready" });
        Assert.Equal("selfUpdate", (string?)l.Setup("Launcher-Update erforderlich")["action"]);
        l.Send(new { type = "selfUpdate" });
        Assert.True(l.Process.WaitForExit(20000));
        Assert.Equal(neu, File.ReadAllBytes(exe));
        // The test never calls Start again. After the exit for the update it only waits for the
        // .old file to disappear, polling up to 100 times 200 ms apart.
        for (var i = 0; i < 100 && File.Exists(exe + ".old"); i++) Thread.Sleep(200);
        Assert.False(File.Exists(exe + ".old"));
    }

    [Fact]
    public void InstallModrinthFailsHereAndReleasesTheLauncher()
    {
        using var l = new Launcher();
        l.Manifest(new { version = "1", mods = new object[0] });
        l.Settings(); l.ServePack();
        l.Start().Send(new { type = "ready" });
        l.Setup("Modrinth-App fehlt");
        l.Send(new { type = "installModrinth" });
        // The install cannot succeed in this environment. The test checks that the busy setup ends
        // in the error state and that a recheck offers installModrinth again.
        Assert.True((bool)l.Setup("Modrinth-App wird geladen …")["busy"]!);
        l.State("Fehler");
        l.Send(new { type = "recheck" });
        Assert.Equal("installModrinth", (string?)l.Setup("Modrinth-App fehlt")["action"]);
    }

    [Fact]
    public void LinksOffTheListAreIgnoredAndDiscordWithoutLinkSaysSo()
    {
        using var l = new Launcher();
        l.Settings();
        l.Start().Send(new { type = "ready" });
        l.Setup("Server nicht erreichbar");
        // No pack server runs, so the server is unreachable. The message count is noted here so
        // that only messages taken afterwards are checked.
        var seen = l.Seen.Count;
        foreach (var url in new[] { "http://www.twitch.tv/x", "https://twitch.tv.example.com/", "https://example.com/?twitch.tv" })
            l.Send(new { type = "open", url });
        l.Send(new { type = "discord" });
        l.Toast("Discord-Link ist noch nicht hinterlegt.");
        Assert.DoesNotContain(l.Seen.Skip(seen), m => (string?)m["type"] == "log");
        // An allowed link reaches the desktop, which Mono cannot hand it to
        l.Send(new { type = "open", url = "https://www.twitch.tv/x" });
        l.Log("Fehler: Cannot find the specified file");
    }
}
