// Stand-in for the Modrinth App, a host program this machine lacks. It does only what the launcher's
// calls need, on the app's data folder (ApplicationData/ModrinthApp with app.db and profiles/):
// - started with a .mrpack path: reads modrinth.index.json, creates profiles/<name>/ with mods/ and the
//   pack's overrides/, and registers the instance in app.db. The pack's "files" downloads are not fetched.
// - started without arguments: prints each instance with its launch overrides, in place of the app's window.
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;

static class ModrinthApp
{
    static void Main(string[] args)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ModrinthApp");
        Directory.CreateDirectory(dir);
        using var db = new SqliteConnection("Data Source=" + Path.Combine(dir, "app.db"));
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS settings (custom_dir TEXT);" +
            "CREATE TABLE IF NOT EXISTS instances (id TEXT PRIMARY KEY, path TEXT NOT NULL UNIQUE);" +
            "CREATE TABLE IF NOT EXISTS instance_launch_overrides (instance_id TEXT NOT NULL UNIQUE, overrides BLOB NOT NULL)";
        cmd.ExecuteNonQuery();
        if (args.Length == 0)
        {
            cmd.CommandText = "SELECT i.id, i.path, json(o.overrides) FROM instances i LEFT JOIN instance_launch_overrides o ON o.instance_id = i.id";
            using var r = cmd.ExecuteReader();
            while (r.Read()) Console.WriteLine($"{r.GetString(1)} ({r.GetString(0)}): {(r.IsDBNull(2) ? "{}" : r.GetString(2))}");
            return;
        }
        using var zip = new ZipArchive(File.OpenRead(args[0]), ZipArchiveMode.Read);
        using var index = JsonDocument.Parse(zip.GetEntry("modrinth.index.json").Open());
        var name = index.RootElement.GetProperty("name").GetString();
        var profile = Path.Combine(dir, "profiles", name);
        foreach (var e in zip.Entries)
        {
            if (!e.FullName.StartsWith("overrides/") || e.Name.Length == 0) continue;
            var target = Path.Combine(profile, e.FullName.Substring("overrides/".Length));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using var s = e.Open(); using var o = File.Create(target); s.CopyTo(o);
        }
        if (index.RootElement.TryGetProperty("files", out var files) && files.GetArrayLength() > 0)
            Console.WriteLine($"{files.GetArrayLength()} downloads of the pack are not fetched by this stand-in.");
        cmd.CommandText = "INSERT OR IGNORE INTO instances (id, path) VALUES ($id, $path)";
        cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        cmd.Parameters.AddWithValue("$path", name);
        cmd.ExecuteNonQuery();
        // Last: the launcher waits for the profile's mods folder.
        Directory.CreateDirectory(Path.Combine(profile, "mods"));
        Console.WriteLine("Profile installed: " + name);
    }
}
