/*
 * Tests how saved settings are clamped and stored, and how playing writes them into Modrinth's
 * launch overrides once the mod state is current.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace SeldaNia.Tests;

public class PlayTests
{
    [Fact]
    public void SaveClampsAndKeepsTheSettings()
    {
        using var l = new Launcher();
        l.Settings();
        l.Start().Send(new { type = "ready" });
        var maxRam = (int)l.Next("init")["maxRam"]!;
        void Save(int ram) { l.Send(new { type = "save", settings = new { ram, jvm = "-Xmx4G -XX:+UseG1GC -Xms2G", fullscreen = true, resW = 100, resH = 100, closeAfter = false } }); l.Toast("Einstellungen gespeichert."); }
        // Each Save waits for its toast so settings.json is written before it is read; a RAM value
        // of 10 comes back as 1024.
        Save(10);
        Assert.Equal(1024, (int)l.SavedSettings()["Ram"]!);
        Save(10_000_000);
        var saved = l.SavedSettings();
        // The oversized RAM becomes init's maxRam, -Xmx and -Xms are stripped from the JVM
        // arguments, and 100×100 rises to 640×360.
        Assert.Equal((maxRam, "-XX:+UseG1GC", 640, 360, true), ((int)saved["Ram"]!, (string?)saved["Jvm"], (int)saved["ResW"]!, (int)saved["ResH"]!, (bool)saved["Fullscreen"]!));
        l.Send(new { type = "ready" });
        var again = l.Next("init")["settings"]!;
        Assert.Equal((maxRam, "-XX:+UseG1GC", false), ((int)again["ram"]!, (string?)again["jvm"], (bool)again["closeAfter"]!));
    }

    [Fact]
    public void PlayWritesTheOverridesOnceBackedUpAndIsRefusedWhenModsAreNotCurrent()
    {
        using var l = new Launcher();
        Launcher.Copy(Path.Combine(Launcher.Root, "stubs", "pack"), l.Pack);
        // Imports the pack through the Modrinth stub, so the profile and its app.db row exist
        // before the launcher starts.
        l.RunModrinth("\"" + Path.Combine(l.Pack, "CyrinorTV-Community.mrpack") + "\"");
        l.Settings("CyrinorTV Community"); l.ServePack();
        l.Start().Send(new { type = "ready" });
        l.State("Alles aktuell – bereit zum Spielen");
        JsonNode Play(int ram)
        {
            l.Send(new { type = "save", settings = new { ram, jvm = "-XX:+UseG1GC", fullscreen = true, resW = 1600, resH = 900, closeAfter = false } });
            l.Send(new { type = "play" });
            l.Log("Profil-Einstellungen übernommen");
            l.State("Fehler");   // Mono cannot hand modrinth://launch/instance/ID to the desktop
            // Run without arguments, the stub lists instances as "path (id): overrides", and the
            // overrides JSON starts after the first ": ".
            var line = l.RunModrinth().Split('\n').First(s => s.StartsWith("CyrinorTV Community"));
            return JsonNode.Parse(line.Substring(line.IndexOf(": ") + 2))!;
        }
        var ov = Play(6144);
        Assert.Equal(6144, (int)ov["memory"]!["maximum"]!);
        Assert.Equal("-XX:+UseG1GC", (string?)ov["extra_launch_args"]!.AsArray().Single());
        Assert.True((bool)ov["force_fullscreen"]!);
        Assert.Equal(new[] { 1600, 900 }, ov["game_resolution"]!.AsArray().Select(n => (int)n!));
        var backup = Path.Combine(l.Data, "SeldaNia", "app.db.bak");
        // The backup is made on the first play only: a second play with a different RAM changes
        // the overrides but leaves app.db.bak byte for byte the same.
        var before = File.ReadAllBytes(backup);
        Assert.Equal(4096, (int)Play(4096)["memory"]!["maximum"]!);
        Assert.Equal(before, File.ReadAllBytes(backup));

        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(l.Pack, "manifest.json")))!;
        // Adds a mod whose recorded sha1 differs from its content's hash, so the mod state is no
        // longer current and play must be refused.
        manifest["mods"]!.AsArray().Add(JsonNode.Parse(JsonSerializer.Serialize(Launcher.Mod(Path.Combine(l.Pack, "mods"), "neu-1.0.jar", "neu", sha1: new string('0', 40)))));
        File.WriteAllText(Path.Combine(l.Pack, "manifest.json"), manifest.ToJsonString());
        l.Send(new { type = "play" });
        l.State("Update unvollständig – Spielen gesperrt");
        l.Toast("Spielen gesperrt: Dein Mod-Stand muss aktuell sein (Anticheat).");
    }
}
