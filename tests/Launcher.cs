/*
 * Runs the built SeldaNia.exe under mono against a throwaway home folder and talks to it over its
 * standard streams. Each instance owns one fresh Home under the temp folder. Tests first lay out
 * the pack folder, manifest, settings and Modrinth install there, then call ServePack and McServer
 * to start Python helpers. After that they Start the program and alternate Send with Next. A
 * background handler queues each posted JSON line, and Next consumes that queue strictly in order.
 * Dispose kills the processes it started or finds running from Home, then deletes Home.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldaNia.Tests;

/// <summary>The launcher started as the README starts it (mono, HOME in a fresh folder); its standard input
/// stands in for the page. Around it the stand-ins: the pack server (Python's http.server on Pack), the Modrinth
/// stand-in and the Minecraft stand-in.</summary>
sealed class Launcher : IDisposable
{
    /// <summary>
    /// Walks up from the test output folder to the first folder that holds src/SeldaNia.csproj.
    /// TrimEnd drops a trailing slash first, because Path.GetDirectoryName("/r/tests/bin/") yields
    /// "/r/tests/bin" rather than its parent.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// For test output under bin/Debug/&lt;framework&gt;/ this is Debug, so the program build and
    /// the Modrinth build are taken from that same configuration's net48 folders.
    /// </summary>
    static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    static readonly string ProgramDir = Path.Combine(Root, "src", "bin", Config, "net48");
    static readonly string ModrinthBuild = Path.Combine(Root, "stubs", "ModrinthApp", "bin", Config, "net48");

    /// <summary>
    /// A fresh folder for each instance. Env sets HOME to it, so the program's and Modrinth's data
    /// folders resolve inside it, as Data and Profiles assume.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "seldania-" + Guid.NewGuid().ToString("N"));
    public string Pack => Path.Combine(Home, "pack");
    public string App => Path.Combine(Home, "app");
    public string Data => Path.Combine(Home, ".config");
    public string Profiles => Path.Combine(Data, "ModrinthApp", "profiles");
    public string SettingsFile => Path.Combine(Data, "SeldaNia", "settings.json");
    public readonly int PackPort = FreePort();
    public string Url => $"http://127.0.0.1:{PackPort}/";
    public Process Process;
    readonly List<Process> helpers = new();
    /// <summary>
    /// Filled by the output handler thread and drained only by Next. Seen keeps every message Next
    /// took, whether it matched or not.
    /// </summary>
    readonly BlockingCollection<JsonNode> messages = new();
    readonly StringBuilder stderr = new();
    public readonly List<JsonNode> Seen = new();

    public Launcher() { Directory.CreateDirectory(Path.Combine(Pack, "mods")); }

    static string FindRoot(string d) => File.Exists(Path.Combine(d, "src", "SeldaNia.csproj")) ? d : FindRoot(Path.GetDirectoryName(d.TrimEnd('/'))!);

    /// <summary>
    /// Binding port 0 lets the system pick an unused port. The listener is stopped again so a
    /// helper can bind that port; OtherTests also uses the result as a port where nothing listens.
    /// </summary>
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    public void ServePack() => Helper("python3", $"-m http.server {PackPort} --bind 127.0.0.1 --directory \"{Pack}\"", PackPort);
    public int McServer(params string[] args)
    {
        var port = FreePort();
        Helper("python3", $"\"{Path.Combine(Root, "stubs", "mcserver.py")}\" {port} " + string.Join(" ", args.Select(a => "\"" + a + "\"")), port);
        return port;
    }
    /// <summary>
    /// Waits until the port accepts a TCP connection, trying 100 times 100 ms apart (about 10 s),
    /// and otherwise throws with the command line. The process is kept in helpers so Dispose can
    /// kill it.
    /// </summary>
    void Helper(string file, string args, int port)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
        p.BeginErrorReadLine(); p.BeginOutputReadLine();   // drained, so a full pipe never stalls the server
        helpers.Add(p);
        for (var i = 0; i < 100; i++) { try { new TcpClient("127.0.0.1", port).Close(); return; } catch (SocketException) { Thread.Sleep(100); } }
        throw new TimeoutException(file + " " + args);
    }

    /// <summary>The Modrinth stand-in where the real installer puts it (LocalApplicationData/Modrinth App).</summary>
    public string InstallModrinth() => Copy(ModrinthBuild, Path.Combine(Home, ".local", "share", "Modrinth App"));
    /// <summary>
    /// Copies recursively, overwriting existing files. The relative name is cut at from.Length + 1,
    /// so from must have no trailing separator: "/a/b" and "/a/b/x/y.dll" give "x/y.dll".
    /// </summary>
    public static string Copy(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var t = Path.Combine(to, f.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(t)!);
            File.Copy(f, t, true);
        }
        return to;
    }

    /// <summary>Runs the Modrinth stand-in as the launcher does, with a pack (or without: the instance list).</summary>
    public string RunModrinth(string args = "")
    {
        // Copies the build again before each run. It then reads standard output to the end, which
        // returns once the program closes its output.
        using var p = Process.Start(Env(new ProcessStartInfo("mono", $"\"{Path.Combine(InstallModrinth(), "Modrinth App.exe")}\" {args}") { RedirectStandardOutput = true }))!;
        return p.StandardOutput.ReadToEnd();
    }

    ProcessStartInfo Env(ProcessStartInfo psi)
    {
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["HOME"] = Home;
        // With both variables gone, Mono derives ApplicationData and LocalApplicationData from
        // HOME, as .config and .local/share under Home.
        psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME"); psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return psi;
    }

    public static object Mod(string dir, string file, string content, string? sha1 = null)
    {
        var path = Path.Combine(dir, file);
        File.WriteAllText(path, content);
        // Returns a manifest entry whose id is the text before the first '-', so
        // "mouckitheme-1.0.0.jar" gives "mouckitheme". A given sha1 replaces the computed one,
        // which lets a test make a checksum disagree with the file.
        return new { file, id = file.Split('-')[0], sha1 = sha1 ?? Sha1(path), size = new FileInfo(path).Length };
    }
    public static string Sha1(string path) { using var s = SHA1.Create(); return string.Concat(s.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2"))); }

    public void Write(string path, object json) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, JsonSerializer.Serialize(json)); }
    public void Manifest(object manifest) => Write(Path.Combine(Pack, "manifest.json"), manifest);
    public void Settings(string? profile = null) => Write(SettingsFile, new { Profile = profile, CloseAfter = false });
    public JsonNode SavedSettings() => JsonNode.Parse(File.ReadAllText(SettingsFile))!;

    /// <summary>A profile of the Modrinth stand-in's data folder, with the server's theme mod when it is a server profile.</summary>
    public string Profile(string name, bool server = true)
    {
        var mods = Path.Combine(Profiles, name, "mods");
        Directory.CreateDirectory(mods);
        if (server) File.WriteAllText(Path.Combine(mods, "mouckitheme-1.0.0.jar"), "theme");
        return mods;
    }

    /// <summary>Starts a copy of the built program, pointed at the pack server by a launcher.json beside it.</summary>
    public Launcher Start(string? workDir = null)
    {
        // The build is copied only once per Home, while launcher.json is rewritten on every start
        // with the pack server's URL.
        if (!File.Exists(Path.Combine(App, "SeldaNia.exe"))) Copy(ProgramDir, App);
        Write(Path.Combine(App, "launcher.json"), new { url = Url });
        var psi = Env(new ProcessStartInfo("mono", $"\"{Path.Combine(App, "SeldaNia.exe")}\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workDir ?? Home });
        Process = Process.Start(psi)!;
        // Only lines that start with '{' and parse are queued; all other output is dropped.
        // Standard error is kept only for timeout reports.
        Process.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("{") == true) try { messages.Add(JsonNode.Parse(e.Data)!); } catch (JsonException) { } };
        Process.ErrorDataReceived += (_, e) => { lock (stderr) stderr.AppendLine(e.Data); };
        Process.BeginOutputReadLine(); Process.BeginErrorReadLine();
        return this;
    }

    public void Send(object message) { Process.StandardInput.WriteLine(JsonSerializer.Serialize(message)); Process.StandardInput.Flush(); }

    /// <summary>Reads the posted messages up to the next one of this type that fits.</summary>
    public JsonNode Next(string type, Func<JsonNode, bool>? when = null)
    {
        // The 30 s deadline covers the whole call, not each message. Non-matching messages are
        // consumed too, so a test must ask for messages in the order they are posted.
        var end = DateTime.UtcNow.AddSeconds(30);
        while (messages.TryTake(out var m, (int)Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds)))
        {
            Seen.Add(m);
            if ((string?)m["type"] == type && (when == null || when(m))) return m;
        }
        lock (stderr) throw new TimeoutException($"no '{type}' message; seen:\n{string.Join("\n", Seen.Select(s => s.ToJsonString()))}\n{stderr}");
    }
    public JsonNode State(string status) => Next("state", m => (string?)m["status"] == status);
    public JsonNode Setup(string title) => Next("setup", m => (string?)m["title"] == title);
    public JsonNode Log(string text) => Next("log", m => ((string?)m["text"])!.Contains(text));
    public JsonNode Toast(string text) => Next("toast", m => (string?)m["text"] == text);

    /// <summary>
    /// Each step swallows its exception so cleanup carries on. The /proc scan kills any process
    /// whose command line names Home.
    /// </summary>
    public void Dispose()
    {
        try { if (Process != null && !Process.HasExited) Process.Kill(); } catch { }
        foreach (var h in helpers) try { h.Kill(); } catch { }
        // Programs it started in this home (the Modrinth stand-in, a self-updated launcher)
        foreach (var d in Directory.GetDirectories("/proc"))
            try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(Home)) Process.GetProcessById(int.Parse(Path.GetFileName(d))).Kill(); } catch { }
        try { Directory.Delete(Home, true); } catch { }
    }
}
