/*
 * Tests how the launcher brings a profile's mods folder in line with the manifest: downloads,
 * checksum checks, removal of jars it installed earlier, and keeping the player's own and unknown
 * jars. It covers this across a plain sync, profile switches, the pack import and the dev folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SeldaNia.Tests;

public class SyncTests
{
    [Fact]
    public void UpdateLoadsMissingAndWrongRemovesOldServerModsKeepsOthers()
    {
        using var l = new Launcher();
        var served = Path.Combine(l.Pack, "mods");
        var mods = l.Profile("Server");   // holds mouckitheme-1.0.0.jar, an older jar of a server mod
        // The profile starts with the theme jar 1.0.0, a wrong-1.0.jar whose content differs from
        // the served file, old (recorded as installed), mine (recorded as the player's own) and
        // stranger (unknown to the launcher).
        File.WriteAllText(Path.Combine(mods, "wrong-1.0.jar"), "wrong!");
        foreach (var f in new[] { "old-1.0.jar", "mine-1.0.jar", "stranger-1.0.jar" }) File.WriteAllText(Path.Combine(mods, f), f);
        // Its sha1 disagrees with the served content, so the jar is refused and the update stays
        // incomplete.
        var bad = Launcher.Mod(served, "bad-1.0.jar", "bad", sha1: new string('0', 40));
        l.Manifest(new { version = "7", mods = new[] { Launcher.Mod(served, "mouckitheme-2.0.jar", "theme 2"), Launcher.Mod(served, "wrong-1.0.jar", "right"), bad } });
        l.Write(l.SettingsFile, new { Profile = "Server", Installed = new[] { "old-1.0.jar" }, Custom = new[] { "mine-1.0.jar" } });
        l.InstallModrinth(); l.ServePack();
        l.Start().Send(new { type = "ready" });
        Assert.Equal("err", (string?)l.Log("✖ bad-1.0.jar: Prüfsumme stimmt nicht")["kind"]);
        l.State("Update unvollständig – Spielen gesperrt");
        // Expected result: mine and stranger are kept, and the theme jar is replaced by 2.0
        // because the id matches. wrong-1.0.jar is fetched again, old is removed as no longer
        // listed, and bad is absent.
        Assert.Equal(new[] { "mine-1.0.jar", "mouckitheme-2.0.jar", "stranger-1.0.jar", "wrong-1.0.jar" }, Directory.GetFiles(mods).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal("right", File.ReadAllText(Path.Combine(mods, "wrong-1.0.jar")));

        l.Manifest(new { version = "8", mods = new[] { Launcher.Mod(served, "bad-1.0.jar", "bad") } });
        l.Send(new { type = "update" });
        l.State("Alles aktuell – bereit zum Spielen");
        Assert.True(File.Exists(Path.Combine(mods, "bad-1.0.jar")));
        // Version 8 lists only bad, now with its real checksum, so the theme 2.0 installed by the
        // first sync is removed.
        Assert.False(File.Exists(Path.Combine(mods, "mouckitheme-2.0.jar")));   // installed before, no longer listed
    }

    [Fact]
    public void ProfileSwitchIsSavedAndSyncsThere()
    {
        using var l = new Launcher();
        // Zweit is a non-server profile, created without the theme jar.
        l.Profile("Server"); var other = l.Profile("Zweit", server: false);
        l.Manifest(new { version = "1", mods = new[] { Launcher.Mod(Path.Combine(l.Pack, "mods"), "a-1.0.jar", "a") } });
        l.Settings("Server"); l.InstallModrinth(); l.ServePack();
        l.Start().Send(new { type = "ready" });
        l.State("Alles aktuell – bereit zum Spielen");
        l.Send(new { type = "profile", profile = "Zweit" });
        Assert.Equal("Zweit", (string?)l.Next("custom")["profile"]);
        Assert.Contains("„Zweit“", (string?)l.State("Alles aktuell – bereit zum Spielen")["sub"]);
        // After the switch, the manifest's a-1.0.jar is synced into Zweit and the choice is stored
        // in settings.json.
        Assert.True(File.Exists(Path.Combine(other, "a-1.0.jar")));
        Assert.Equal("Zweit", (string?)l.SavedSettings()["Profile"]);
    }

    [Fact]
    public void CreateProfileChecksThePackAndImportsItThroughModrinth()
    {
        using var l = new Launcher();
        Launcher.Copy(Path.Combine(Launcher.Root, "stubs", "pack"), l.Pack);
        var manifest = File.ReadAllText(Path.Combine(l.Pack, "manifest.json"));
        var sha1 = Launcher.Sha1(Path.Combine(l.Pack, "CyrinorTV-Community.mrpack"));
        // The manifest now records a checksum that does not match the mrpack, so createProfile
        // only logs an error.
        File.WriteAllText(Path.Combine(l.Pack, "manifest.json"), manifest.Replace(sha1, new string('0', 40)));
        l.Settings(); l.InstallModrinth(); l.ServePack();
        l.Start().Send(new { type = "ready" });
        Assert.Equal("createProfile", (string?)l.Setup("Community-Server-Profil anlegen")["action"]);
        l.Send(new { type = "createProfile" });
        l.Log("Fehler: Prüfsumme stimmt nicht");

        // With the original manifest back, recheck offers profile creation again, and this time
        // the import runs through the Modrinth stub.
        File.WriteAllText(Path.Combine(l.Pack, "manifest.json"), manifest);
        l.Send(new { type = "recheck" });
        l.Setup("Community-Server-Profil anlegen");
        l.Send(new { type = "createProfile" });
        l.Setup("In Modrinth installieren");
        Assert.Contains("„CyrinorTV Community“", (string?)l.State("Alles aktuell – bereit zum Spielen")["sub"]);
        var profile = Path.Combine(l.Profiles, "CyrinorTV Community");
        // The new profile holds two files in mods and the config file from the pack's overrides,
        // and it becomes the saved profile.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(profile, "mods")).Length);
        Assert.True(File.Exists(Path.Combine(profile, "config", "mouckitheme-server.txt")));
        Assert.Equal("CyrinorTV Community", (string?)l.SavedSettings()["Profile"]);
    }

    [Fact]
    public void DevModeOffersTheDevProfileAndCopiesTheFoldersJars()
    {
        using var l = new Launcher();
        // The code's Windows path: under Mono one folder of that literal name in the working directory
        var work = Path.Combine(l.Home, "work"); var dev = Path.Combine(work, @"E:\Desktop\FivemProject\MouckivileDevServer\Client Mods");
        Directory.CreateDirectory(dev);
        File.WriteAllText(Path.Combine(dev, "dev-1.0.jar"), "dev");
        l.Profile("Server");
        l.Manifest(new { version = "1", mods = new object[0] });
        l.Settings("Server"); l.InstallModrinth(); l.ServePack();
        l.Start(work).Send(new { type = "ready" });
        Assert.Contains("DevServerBranch", l.Next("init")["profiles"]!.AsArray().Select(p => (string?)p));
        l.State("Alles aktuell – bereit zum Spielen");
        l.Send(new { type = "profile", profile = "DevServerBranch" });
        l.Setup("In Modrinth installieren");
        // Switching to the dev profile installs it through Modrinth and reports a server version
        // beginning with Dev.
        Assert.StartsWith("Dev ", (string?)l.Next("server", m => ((string?)m["version"])!.StartsWith("Dev"))["version"]);
        l.State("Alles aktuell – bereit zum Spielen");
        var mods = Path.Combine(l.Profiles, "DevServerBranch", "mods");
        Assert.True(File.Exists(Path.Combine(mods, "dev-1.0.jar")));
        File.WriteAllText(Path.Combine(dev, "dev2-1.0.jar"), "dev 2");
        // A jar added to the dev folder later is copied on the next update and logged with ✔.
        l.Send(new { type = "update" });
        l.Log("✔ dev2-1.0.jar");
        Assert.Equal("dev 2", File.ReadAllText(Path.Combine(mods, "dev2-1.0.jar")));
    }
}
