/*
 * Runs a borderless launcher window whose whole surface is a WebView2 page, and uses it to prepare
 * and start a Minecraft profile managed by the Modrinth App. JSON messages from the page arrive in
 * OnMessage and go to actions that are mostly wrapped in Guard; Guard and Startup share the busy
 * flag so that only one action runs at a time. Results go back to the page as state, log, setup
 * and toast messages through Post. Startup is the main chain: fetch the server manifest, check for
 * a newer launcher, locate the Modrinth executable, check that a profile exists, then call
 * SyncMods. Play syncs again before launching and may first write RAM and JVM overrides into the
 * Modrinth SQLite database. The manifest field keeps the last successful Fetch result, and the
 * custom-mod, status, self-update and profile actions all read it.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace SeldaNia;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Shared by the manifest, mod, modpack, installer and self-update requests for the whole
    /// lifetime of the process.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };
    static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";

    // Update-Quelle: Modrinths offizielles Manifest der eigenen App
    const string ModrinthUpdates = "https://launcher-files.modrinth.com/updates.json";
    /// <summary>
    /// Roaming application-data folder of the current user.
    /// </summary>
    static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    // Vom Nutzer ausdrücklich gewählter Pfad zur Modrinth App.exe
    static string gewaehlterPfad;
    /// <summary>
    /// Evaluated on every access, so each use calls DatenOrdner and may open the Modrinth database
    /// again.
    /// </summary>
    static string ProfilesDir => Path.Combine(DatenOrdner(), "profiles");

    /// <summary>
    /// Returns the folder that holds Modrinth profiles: the custom_dir from the app's settings
    /// table when that value is non-empty and contains a profiles subfolder, otherwise
    /// AppData\ModrinthApp.
    /// </summary>
    static string DatenOrdner()
    {
        var std = Path.Combine(AppData, "ModrinthApp");
        try
        {
            var db = Path.Combine(std, "app.db");
            // Without an app.db there is nothing to read, so the default folder is returned
            // without opening a connection.
            if (!File.Exists(db)) return std;
            // Read-only mode, so this lookup never changes the Modrinth database; any open or
            // query error falls through to the default.
            using var conn = new SqliteConnection("Data Source=" + db + ";Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT custom_dir FROM settings LIMIT 1";
            // Example: custom_dir "D:\Games\Modrinth" is used only if "D:\Games\Modrinth\profiles"
            // exists. A NULL column is not a string, so it falls back to the default.
            if (cmd.ExecuteScalar() is string c && c.Length > 0 && Directory.Exists(Path.Combine(c, "profiles"))) return c;
        }
        catch { }
        return std;
    }
    /// <summary>
    /// Always the database under the default AppData folder, regardless of what DatenOrdner
    /// returned.
    /// </summary>
    static string ModrinthDb => Path.Combine(AppData, "ModrinthApp", "app.db");

    // Dev-Modus: Mods direkt aus dem Devserver-Ordner, eigenes Profil am DevAdresse
    static bool DevDa => Directory.Exists(DevQuelle);
    /// <summary>
    /// Both conditions must hold: the dev folder exists and the selected profile is exactly
    /// DevProfile.
    /// </summary>
    bool IsDev => DevDa && settings.Profile == DevProfile;
    const string DevProfile = "DevServerBranch";

    /// <summary>
    /// Builds a manifest from the local dev jars instead of the server. Files are sorted
    /// case-insensitively, and each one is read in full for its SHA-1. The version label comes from
    /// the newest write time, and the server address is DevAdresse.
    /// </summary>
    static Manifest DevManifest()
    {
        var mods = Directory.GetFiles(DevQuelle, "*.jar").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(f => new ModEntry(Path.GetFileName(f),
            ModId(Path.GetFileName(f)), Sha1(f), new FileInfo(f).Length)).ToList();
        // DefaultIfEmpty keeps Max from throwing on an empty folder; the label then shows the
        // current time.
        var stand = Directory.GetFiles(DevQuelle, "*.jar").Select(File.GetLastWriteTime).DefaultIfEmpty(DateTime.Now).Max();
        return new Manifest("Dev " + stand.ToString("yyyy-MM-dd HH:mm"), mods, null, null, null, DevAdresse);
    }

    const string DevAdresse = "localhost:25566";
    string BaseUrl { get { var u = settings.Url; if (string.IsNullOrEmpty(u)) u = Program.DefaultUrl; return u.EndsWith('/') ? u : u + "/"; } }
    // Dev-Modus: Mod-Ordner des lokalen Devservers. Fehlt der Ordner, gilt nur der normale Server-Stand.
    static readonly string DevQuelle = @"E:\Desktop\FivemProject\MouckivileDevServer\Client Mods";

    /// <summary>
    /// Loaded once per form. Every method that changes a value calls Save itself.
    /// </summary>
    readonly Settings settings = Settings.Load();
    /// <summary>
    /// Same background colour as the form, so nothing flashes before the page paints.
    /// </summary>
    readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(0x0b, 0x06, 0x20) };
    /// <summary>
    /// Memory the GC reports as available to the process, in MiB (1048576 bytes). The RAM
    /// recommendation and the RAM limit are both based on it.
    /// </summary>
    readonly long totalRamMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576;
    /// <summary>
    /// Result of the last successful Fetch. A failed fetch returns null but leaves this field at
    /// its previous value.
    /// </summary>
    Manifest manifest;
    /// <summary>
    /// busy is the single-action lock shared by Guard, Startup and the actions that call Startup
    /// again. upToDate is rewritten by each SyncMods.
    /// </summary>
    bool busy, upToDate;

    /// <summary>
    /// Sets up the window and defers all WebView work to the Load event.
    /// </summary>
    public MainForm()
    {
        Text = "CyrinorTV Community Server Launcher";
        ClientSize = new Size(1040, 640);
        MinimumSize = new Size(900, 580);
        // Kein echter Fensterrand – die Oberfläche im WebView bildet das ganze Fenster.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        // Beim Start maximiert auf den Arbeitsbereich des Monitors unter dem Mauszeiger (ohne Taskleiste).
        Load += (_, _) =>
        {
            // Takes the monitor under the mouse at load time, not the primary one.
            var s = Screen.FromPoint(Cursor.Position);
            // MaximizedBounds is relative to the monitor's origin, so the monitor offset is
            // subtracted. Example: a second screen with Bounds.X 1920 and a working area starting
            // at 1920 gives X 0. Without this, a borderless maximized form would also cover the
            // taskbar.
            MaximizedBounds = new Rectangle(s.WorkingArea.X - s.Bounds.X, s.WorkingArea.Y - s.Bounds.Y, s.WorkingArea.Width, s.WorkingArea.Height);
            Location = s.WorkingArea.Location;
            WindowState = FormWindowState.Maximized;
        };
        BackColor = Color.FromArgb(0x0b, 0x06, 0x20);
        // Uses the executable's own icon; if extraction fails, the default icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath); } catch { /* Standardsymbol reicht */ }
        // A RAM value of zero or less means it was never set, so the recommendation is stored
        // instead.
        if (settings.Ram <= 0) settings.Ram = RecommendedRam();
        gewaehlterPfad = settings.ModrinthPfad;
        Controls.Add(web);
        // Added after the sizing handler, so the window is placed before WebView initialisation
        // starts.
        Load += async (_, _) => await InitWeb();
    }

    /// <summary>
    /// Adds a class style bit to the base window parameters of the borderless form.
    /// </summary>
    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; } }

    /// <summary>
    /// Half the available memory, rounded down to 512 MiB and clamped to 4–8 GiB. Example: 16000
    /// gives 8000/512 = 15 steps, so 7680. 6000 gives 2560, which is raised to 4096. 32768 is
    /// capped at 8192.
    /// </summary>
    int RecommendedRam() => (int)Math.Clamp(totalRamMb / 2 / 512 * 512, 4096, 1024 * 8);
    /// <summary>
    /// Available memory minus 2 GiB, rounded down to 512 MiB, but never below 4096. Example: 16000
    /// gives 13952/512 = 27 steps, so 13824.
    /// </summary>
    int MaxRam() => (int)Math.Max(4096, (totalRamMb - 2048) / 512 * 512);

    /// <summary>
    /// Extracts the UI, creates a WebView2 environment whose user data lives under
    /// Settings.Dir\webview, locks down the browser features, and loads the page. Any failure in
    /// this chain ends in the runtime message box and then closes the form.
    /// </summary>
    async Task InitWeb()
    {
        try
        {
            var uiDir = ExtractUi();
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Settings.Dir, "webview"),
                // Startmusik spielt ohne Klick
                new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            // Must finish before CoreWebView2 is non-null; Post silently drops messages until
            // then.
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Lets the page define its own drag and caption areas, which the borderless form
            // otherwise lacks.
            core.Settings.IsNonClientRegionSupportEnabled = true;
            core.SetVirtualHostNameToFolderMapping("launcher.local", uiDir, CoreWebView2HostResourceAccessKind.Allow);
            // Files dropped onto the page arrive as AdditionalObjects, and their local paths
            // travel with the message; they are used by customDrop.
            core.WebMessageReceived += (_, e) => { var s = e.TryGetWebMessageAsString(); var f = e.AdditionalObjects?.OfType<CoreWebView2File>().Select(f => f.Path).ToList(); OnMessage(s, f); };
            core.Navigate("https://launcher.local/index.html");
        }
        catch (Exception ex)
        {
            // WebView2 fehlt (sehr alte Systeme) – klare Meldung zur Laufzeit-Installation
            if (MessageBox.Show("Für den Launcher wird die Microsoft-Edge-WebView2-Laufzeit benötigt.\n\n" + ex.Message + "\n\nJetzt die Download-Seite öffnen?",
                    "CyrinorTV Community Server Launcher", MessageBoxButtons.YesNo) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
            // Closes whether or not the user chose to open the download page.
            Close();
        }
    }

    // Eingebettete Oberfläche nach %AppData%/UI entpacken (WebView2 braucht einen Ordner)
    static string ExtractUi()
    {
        // One folder per launcher version. Files are recreated on every start because File.Create
        // overwrites them.
        var dir = Path.Combine(Settings.Dir, "ui-" + Version);
        var asm = Assembly.GetExecutingAssembly();
        foreach (var name in asm.GetManifestResourceNames())
        {
            // Only resources whose names begin with "ui/" belong to the page. Example:
            // "ui/css/app.css" becomes <dir>\css\app.css.
            if (!name.StartsWith("ui/")) continue;
            var path = Path.Combine(dir, name[3..].Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var s = asm.GetManifestResourceStream(name)!; using var o = File.Create(path);
            s.CopyTo(o);
        }
        return dir;
    }

    // ---- UI ↔ JS ---------------------------------------------------------------------

    void Post(object o)
    {
        // WebView2 must be called on the UI thread. The status loop and download progress
        // callbacks can run elsewhere, so they are re-posted through BeginInvoke.
        if (InvokeRequired) { BeginInvoke(new Action(() => Post(o))); return; }
        // The anonymous object's property names become the JSON keys that the page reads.
        web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(o));
    }
    /// <summary>
    /// kind is null for plain lines; callers use "ok", "err" and "warn".
    /// </summary>
    void Log(string text, string kind = null) => Post(new { type = "log", text, kind });
    /// <summary>
    /// pending null leaves the play-lock state out of the JSON meaning; busy drives the progress
    /// spinner.
    /// </summary>
    void State(string status, string sub = null, int? pct = null, bool busy = false, bool? pending = null) => Post(new { type = "state", status, sub, pct, busy, pending });
    /// <summary>
    /// Setup(false) hides the overlay; action and button name the message the overlay button sends
    /// back.
    /// </summary>
    void Setup(bool show, string title = "", string text = "", string action = null, string button = null, int? pct = null, bool busy = false) => Post(new { type = "setup", show, title, text, action, button, pct, busy });
    void Toast(string text) => Post(new { type = "toast", text });

    /// <summary>
    /// async void, so every exception must be caught here. Invalid JSON returns without a reply,
    /// and unknown types fall through the switch.
    /// </summary>
    async void OnMessage(string json, List<string> files = null)
    {
        JsonNode m; try { m = JsonNode.Parse(json); } catch { return; }
        try
        {
            switch ((string?)m?["type"])
            {
                case "close": Close(); break;
                // Startup itself does nothing while another action holds busy.
                case "recheck": await Startup(); break;
                case "min": WindowState = FormWindowState.Minimized; break;
                case "max":
                    // Recomputed for the monitor the window is currently on, since it may have
                    // moved since Load.
                    var s = Screen.FromHandle(Handle);
                    MaximizedBounds = new Rectangle(s.WorkingArea.X - s.Bounds.X, s.WorkingArea.Y - s.Bounds.Y, s.WorkingArea.Width, s.WorkingArea.Height);
                    WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                    // Tells the page the new state so it can swap its maximize icon.
                    Post(new { type = "win", max = WindowState == FormWindowState.Maximized });
                    break;
                case "folder":
                    { var d = ModsDir(); if (d != null) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + d + "\"") { UseShellExecute = true }); }
                    break;
                case "profile":
                    // The choice is saved before any checks, so it persists even if the sync that
                    // follows fails.
                    settings.Profile = (string?)m["profile"]; settings.Save();
                    // A dev profile that Modrinth has not installed yet is built as a pack first,
                    // and that path skips the sync.
                    if (IsDev && !Directory.Exists(Path.Combine(ProfilesDir, DevProfile, "mods"))) { await Guard(CreateDevProfile); break; }
                    // Refreshes the custom list for the new profile before syncing it.
                    SendCustom();
                    await Guard(SyncMods);
                    break;
                case "save":
                    // Only stores the values. They reach Modrinth later, through NeedsWrite and
                    // WriteOverrides in Play.
                    ApplySettings(m["settings"]); Toast("Einstellungen gespeichert.");
                    break;
                case "update":
                    // Runs a manual re-sync under the busy lock.
                    await Guard(SyncMods);
                    break;
                case "play":
                    // Play does its own sync before launching.
                    await Guard(Play);
                    break;
                case "open":
                    {
                        var url = (string?)m["url"];
                        // Nur Twitch, YouTube, TikTok, Instagram, Discord und die eigene Seite – der Link kommt von außen
                        if (url != null && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https"
                            && new[] { "twitch.tv", "youtube.com", "tiktok.com", "instagram.com", "discord.gg", "launcher.example" }
                                .Any(h => u.Host == h || u.Host.EndsWith("." + h)))
                            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
                    }
                    break;
                case "discord":
                    { var d = manifest?.discord; if (!string.IsNullOrEmpty(d)) Process.Start(new ProcessStartInfo(d) { UseShellExecute = true }); else Toast("Discord-Link ist noch nicht hinterlegt."); }
                    break;
                case "installModrinth": await Guard(InstallModrinth); break;
                case "createProfile": await Guard(CreateProfile); break;
                case "selfUpdate": await Guard(SelfUpdate); break;
                // A drop without files becomes an empty list.
                case "customDrop": AddCustom(files ?? new List<string>()); break;
                case "customAdd": PickCustom(); break;
                case "pickModrinth":
                    {
                        using var dlg = new OpenFileDialog { Filter = "Modrinth App (*.exe)|*.exe", Title = "Modrinth App.exe auswählen" };
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            // Sets the stored setting and the static lookup path together.
                            settings.ModrinthPfad = gewaehlterPfad = dlg.FileName; settings.Save();
                            // busy is cleared so that Startup does not return early.
                            busy = false; await Startup();
                        }
                    }
                    break;
                case "customImport": ImportCustom(); break;
                case "customToggle": ToggleCustom((string?)m["file"]); break;
                case "customRemove": RemoveCustom((string?)m["file"]); break;
                case "ready":
                    // The page has loaded: send the window state, the profile and settings data,
                    // start the status loop (it starts only once), then run the full check.
                    Post(new { type = "win", max = WindowState == FormWindowState.Maximized });
                    SendInit();
                    StartStatusLoop();
                    await Startup();
                    break;
            }
        }
        catch (Exception e)
        {
            Log("Fehler: " + e.Message, "err");
            State("Fehler", e.Message, 0);
        }
    }

    /// <summary>
    /// Runs one action at a time: a call made while busy returns without doing anything. Errors are
    /// shown in the log and status, and busy is always released.
    /// </summary>
    async Task Guard(Func<Task> f)
    {
        // Actions started by Guard that call Startup clear busy first, because Startup would
        // otherwise return immediately.
        if (busy) return;
        busy = true;
        try { await f(); }
        catch (Exception e) { Log("Fehler: " + e.Message, "err"); State("Fehler", e.Message, 0); }
        finally { busy = false; }
    }

    void ApplySettings(JsonNode s)
    {
        // A message without a settings object changes nothing.
        if (s == null) return;
        // A missing value keeps the current RAM. The result is clamped to 1024..MaxRam(): for
        // example, 20000 becomes 13824 on a 16000 MiB machine.
        settings.Ram = Math.Clamp((int?)s["ram"] ?? settings.Ram, 1024, MaxRam());
        // Removes -Xmx/-Xms tokens, so heap size is set only through the RAM value. Example:
        // "-Xmx4G -XX:+UseG1GC" becomes "-XX:+UseG1GC".
        settings.Jvm = Regex.Replace((string?)s["jvm"] ?? "", @"-Xm[xs]\S*", "").Trim();
        // A missing key resets fullscreen to false, not to the old value.
        settings.Fullscreen = (bool?)s["fullscreen"] ?? false;
        // Resolution defaults to 1280×720, with a floor of 640×360.
        settings.ResW = Math.Max(640, (int?)s["resW"] ?? 1280);
        settings.ResH = Math.Max(360, (int?)s["resH"] ?? 720);
        // closeAfter defaults to true when absent.
        settings.CloseAfter = (bool?)s["closeAfter"] ?? true;
        settings.Save();
    }

    // ---- Sync ------------------------------------------------------------------------

    void SendInit()
    {
        // Repairs the selection: if the saved profile is gone, the best-scored profile (first in
        // FindProfiles order) becomes the selection, or null when there are none.
        var profiles = FindProfiles();
        if (settings.Profile == null || !profiles.Contains(settings.Profile))
            settings.Profile = profiles.FirstOrDefault();
        // The dev profile is added only after the fallback choice, so an automatic selection never
        // lands on this added entry.
        if (DevDa && !profiles.Contains(DevProfile)) profiles.Add(DevProfile);
        // Whole gigabytes for the label, by integer division: 7680 shows as "7 GB".
        var rec = RecommendedRam();
        Post(new
        {
            type = "init",
            version = Version,
            profiles,
            profile = settings.Profile,
            maxRam = MaxRam(),
            recRamText = $"{rec / 1024} GB (dein PC hat {Math.Round(totalRamMb / 1024.0)} GB)",
            settings = new
            {
                ram = settings.Ram,
                jvm = settings.Jvm,
                fullscreen = settings.Fullscreen,
                resW = settings.ResW,
                resH = settings.ResH,
                closeAfter = settings.CloseAfter
            }
        });
    }

    /// <summary>Ende-zu-Ende-Kette: Launcher → Modrinth-App → Minecraft</summary>
    async Task Startup()
    {
        // Pflicht für jeden Start (Anticheat) – plus Setup-Prüfung, wenn Einstellungen fehlen
        if (busy) return;
        // Hides any old overlay first. Each failed step below shows its own overlay, marks play as
        // pending and returns.
        Setup(false);
        State("Verbinde mit dem Server …", busy: true);
        // Also refreshes the manifest field that later steps and actions read.
        var m = await Fetch();
        if (m == null)
        {
            State("Server nicht erreichbar", "Ohne Abgleich ist Spielen gesperrt (Anticheat). Prüfe deine Internetverbindung.",
                0, pending: true);
            Setup(true, "Server nicht erreichbar", "Der Launcher muss vor jedem Start den Mod-Stand mit dem Server abgleichen. Bitte Internetverbindung prüfen und erneut versuchen.");
            return;
        }
        // Launcher-Selbstupdate VOR allem anderen (geht immer: nur Verbindung nötig, keine Modrinth-App)
        if (m.launcher != null && IsNewer(m.launcher.version, Version))
        {
            // Checked before Modrinth, since the self-update needs only the server connection.
            Setup(true, "Launcher-Update erforderlich",
                $"Deine Version {Version} ist veraltet – neu ist {m.launcher.version}. Das Update installiert sich mit einem Klick.",
                action: "selfUpdate", button: "JETZT AKTUALISIEREN");
            State("Launcher veraltet", "Version " + Version + " → " + m.launcher.version, 0, pending: true);
            return;
        }
        // Any source in ModrinthExe counts, including a path the user picked.
        if (ModrinthExe() == null)
        {
            Setup(true, "Modrinth-App fehlt", "Der Community Server läuft über die kostenlose Modrinth-App. Der Launcher lädt und installiert sie für dich.",
                action: "installModrinth", button: "MODRINTH INSTALLIEREN");
            State("Modrinth-App nicht gefunden", "Einrichtung erforderlich.", 0, pending: true);
            return;
        }
        var profiles = FindProfiles();
        // Asks for a profile when none exist, or when the manifest names a pack profile that is
        // missing and no existing profile contains theme mods.
        if (profiles.Count == 0 || (m.pack != null && !profiles.Contains(m.pack.profile) && !profiles.Any(HasCyrinorMods)))
        {
            Setup(true, "Community-Server-Profil anlegen",
                "Es gibt noch kein Community-Server-Profil in der Modrinth-App. Der Launcher legt es an – in Modrinth danach einmal auf „Installieren“ klicken.",
                action: m.pack != null ? "createProfile" : null, button: "PROFIL ANLEGEN");
            State("Kein Community-Server-Profil", "Einrichtung erforderlich.", 0, pending: true);
            return;
        }
        // Sent again because FindProfiles may now return different profiles, which can change the
        // selection.
        SendInit();   // ohne Mod-Liste: Einstellungen sofort bedienbar – der Fortschrittsbalken zeigt das Laden
        SendCustom();
        // Startup already checked busy, so it takes the lock directly; this blocks other actions
        // during the sync.
        busy = true;
        try { await SyncMods(); } finally { busy = false; }
    }

    // Versionsnummern vergleichen, z. B. "2026.06.12.1" ist größer als "2026.06.11.1"
    static bool IsNewer(string a, string b) => System.Version.TryParse(a, out var x) && System.Version.TryParse(b, out var y) && x > y;

    // ---- Profile und Mods ------------------------------------------------------------

    // Profil mit den Theme-Mods des Servers erkennen
    static bool HasCyrinorMods(string profile)
    {
        // A profile counts as a server profile when its mods folder contains at least one jar
        // whose name starts with "mouckitheme".
        var mods = Path.Combine(ProfilesDir, profile, "mods");
        return Directory.Exists(mods) && Directory.GetFiles(mods, "mouckitheme*.jar").Length > 0;
    }

    static List<string> FindProfiles()
    {
        // Lower score sorts first: 0 = theme mods and name contains "cyrinor", 1 = mods only, 2 =
        // name only, 3 = neither. Ties are ordered by name.
        int Score(string n) => (HasCyrinorMods(n) ? 0 : 2) + (!n.Contains("cyrinor", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        // Returns an empty list when the profiles folder does not exist.
        return Directory.Exists(ProfilesDir)
            ? Directory.GetDirectories(ProfilesDir).Select(Path.GetFileName).OfType<string>().OrderBy(Score).ThenBy(n => n).ToList()
            : new List<string>();
    }

    /// <summary>
    /// Returns null when no profile is selected or its folder is gone. Otherwise it creates the
    /// mods subfolder if needed, so every caller gets an existing directory.
    /// </summary>
    string ModsDir()
    {
        var p = settings.Profile;
        if (p == null || !Directory.Exists(Path.Combine(ProfilesDir, p))) return null;
        var dir = Path.Combine(ProfilesDir, p, "mods");
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Reiner Dateiname ohne Ordneranteile
    static bool IsPlainFileName(string name) =>
        !string.IsNullOrEmpty(name) && name != "." && name != ".."
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name == Path.GetFileName(name);

    /// <summary>
    /// Lowercase hex, because it is compared with the manifest's sha1 values by exact string
    /// equality.
    /// </summary>
    static string Sha1(string path)
    {
        using var f = File.OpenRead(path);
        return Convert.ToHexString(SHA1.HashData(f)).ToLowerInvariant();
    }

    // Mod-Kennung: mouckitheme-1.4.16-mc26.3.3.jar → „mouckitheme"
    static string ModId(string name) => Regex.Match(name, @"^(.*?)[-_](?:mc|v)?\d") is { Success: true } g ? g.Groups[1].Value.ToLowerInvariant() : Path.GetFileNameWithoutExtension(name).ToLowerInvariant();

    /// <summary>
    /// Gets the manifest from the dev folder or the server and reports the result to the page as a
    /// "server" message. Any exception returns null.
    /// </summary>
    async Task<Manifest> Fetch()
    {
        try
        {
            if (IsDev) manifest = await Task.Run(DevManifest);
            else
            {
                // The ticks query parameter changes the URL on every call, so a cached copy of the
                // manifest is not reused.
                var json = await Http.GetStringAsync(BaseUrl + "manifest.json?t=" + DateTime.UtcNow.Ticks);
                manifest = JsonSerializer.Deserialize<Manifest>(json);
            }
            // A JSON body of "null" gives a null manifest; the page then gets count 0 and version
            // "?".
            Post(new { type = "server", ok = true, count = manifest?.mods.Count ?? 0, version = manifest?.version ?? "?" });
            return manifest;
        }
        catch (Exception e)
        {
            Post(new { type = "server", ok = false });
            Log("Server nicht erreichbar: " + e.Message, "err");
            return null;
        }
    }

    // Abgleich planen – ohne Änderung: was fehlt und was entfernt werden muss
    (List<ModEntry> load, List<string> remove) Plan(Manifest m, string dir)
    {
        // Read-only check. An entry is queued when its name is not plain (SyncMods then reports it
        // as an error), when the file is missing, when the size differs, or when the SHA-1
        // differs. The size check comes first, so only files of the right size are hashed.
        var load = new List<ModEntry>();
        foreach (var e in m.mods)
        {
            if (!IsPlainFileName(e.file)) { load.Add(e); continue; }
            var p = Path.Combine(dir, e.file);
            if (!File.Exists(p) || new FileInfo(p).Length != e.size || Sha1(p) != e.sha1) load.Add(e);
        }
        // Alte Server-Mods entfernen – fremde fasst der Launcher nie an!
        var keep = new HashSet<string>(m.mods.Select(e => e.file), StringComparer.OrdinalIgnoreCase);
        // A local jar is removed only if the manifest does not contain its exact name, it is not a
        // custom mod, and either its derived id matches a manifest mod or an earlier sync
        // installed it. Example: the manifest lists mouckitheme-1.5.0.jar and the folder has
        // mouckitheme-1.4.16.jar; both have id "mouckitheme", so the old file goes.
        var knownIds = new HashSet<string>(m.mods.Select(e => e.id));
        var remove = new List<string>();
        // The "*.jar" search does not return ".jar.disabled" files, so disabled files are never
        // candidates.
        foreach (var f in Directory.GetFiles(dir, "*.jar").Select(Path.GetFileName).OfType<string>())
            if (!keep.Contains(f) && !Eigene().Contains(f, StringComparer.OrdinalIgnoreCase)
                && (knownIds.Contains(ModId(f)) || settings.Installed.Contains(f, StringComparer.OrdinalIgnoreCase)))
                remove.Add(f);
        return (load, remove);
    }

    /// <summary>
    /// Streams the response into target + ".part" and verifies the SHA-1 when one is given, then
    /// moves the file over the target. On any failure the part file is deleted and the exception is
    /// rethrown, so the target is only ever replaced by a complete, checked file.
    /// </summary>
    async Task Download(string url, string target, string sha1, Action<long, long> progress)
    {
        var tmp = target + ".part";
        try
        {
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // Servers that send no Content-Length give 0; callers substitute a known size or leave
            // the percentage empty.
            var total = resp.Content.Headers.ContentLength ?? 0;
            long done = 0, last = 0;
            using (var src = await resp.Content.ReadAsStreamAsync())
            using (var dst = File.Create(tmp))
            {
                var buf = new byte[81920]; int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n)); done += n;
                    // Progress is reported about every 256 KiB, not on every 80 KiB read, to limit
                    // UI messages.
                    if (done - last > 256 * 1024) { last = done; progress(done, total); }
                }
            }
            // Checking before the move keeps a corrupt download from replacing a working file.
            if (sha1 != null && Sha1(tmp) != sha1) throw new IOException("Prüfsumme stimmt nicht");
            File.Move(tmp, target, true);
        }
        catch { try { File.Delete(tmp); } catch { } throw; }
    }

    /// <summary>
    /// Returns true only when a second Plan, run after all changes, finds nothing left to load or
    /// remove. A failed file is logged and skipped, not thrown, so a locked jar simply makes the
    /// result false.
    /// </summary>
    async Task<bool> SyncMods()
    {
        upToDate = false;
        var dir = ModsDir();
        // No profile folder means nothing to sync; play stays locked.
        if (dir == null) { State("Kein Modrinth-Profil", "Einrichtung erforderlich.", 0, pending: true); return false; }
        State("Prüfe Mods …", busy: true);
        var m = await Fetch();
        if (m == null) { State("Server nicht erreichbar", "Spielen ist erst nach dem Abgleich möglich.", 0, pending: true); return false; }
        // Hashing many jars runs off the UI thread.
        var (load, remove) = await Task.Run(() => Plan(m, dir));

        if (load.Count > 0 || remove.Count > 0)
        {
            // total is at least 1 to avoid division by zero. b fixes this file's starting offset
            // for the progress lambda. Example: sizes of 2 MB and 3 MB, 1 MB into the second file:
            // (2 + 1) / 5 gives 60 %.
            long total = Math.Max(1, load.Sum(e => e.size)), before = 0;
            int i = 0;
            foreach (var e in load)
            {
                i++; var b = before;
                try
                {
                    if (!IsPlainFileName(e.file)) throw new IOException("Ungültiger Dateiname");
                    // Dev files are copied without a hash check; the second Plan compares them
                    // against hashes taken from the same folder.
                    if (IsDev) File.Copy(Path.Combine(DevQuelle, e.file), Path.Combine(dir, e.file), true);
                    else await Download(BaseUrl + "mods/" + Uri.EscapeDataString(e.file), Path.Combine(dir, e.file), e.sha1,
                        (d, _) => State($"Pflicht-Update … {i}/{load.Count}", e.file, (int)((b + d) * 100 / total), busy: true));
                    Log("✔ " + e.file, "ok");
                }
                catch (Exception ex) { Log("✖ " + e.file + ": " + ex.Message, "err"); }
                before += e.size;
            }
            // Removals run after downloads, and a failed deletion only logs the error.
            foreach (var f in remove)
            {
                try { File.Delete(Path.Combine(dir, f)); Log("– entfernt: " + f); }
                catch (Exception ex) { Log("✖ " + f + " nicht löschbar (Spiel offen?): " + ex.Message, "err"); }
            }
            // Replaced with the full manifest list even if some downloads failed, so a later sync
            // can remove files that are later dropped from the manifest.
            settings.Installed = m.mods.Select(e => e.file).ToList();
            settings.Save();
            (load, remove) = await Task.Run(() => Plan(m, dir));
        }

        // The result is also stored in the field for other code to read.
        upToDate = load.Count == 0 && remove.Count == 0;
        if (upToDate)
            State("Alles aktuell – bereit zum Spielen", $"Profil „{settings.Profile}“ · {m.mods.Count} Mods · Stand {m.version}",
                100, pending: false);
        else
            State("Update unvollständig – Spielen gesperrt", $"{load.Count} Mod(s) fehlen, {remove.Count} veraltet. Minecraft schließen und „Prüfen“ klicken.",
                0, pending: true);
        return upToDate;
    }

    // ---- MC-Server-Status alle 30 s --------------------------------------------------

    bool statusLoop;
    /// <summary>
    /// Starts one background loop for the form's lifetime. It queries McStatus every 30 seconds and
    /// posts the result.
    /// </summary>
    void StartStatusLoop()
    {
        if (statusLoop) return;
        statusLoop = true;
        _ = Task.Run(async () =>
        {
            while (!IsDisposed)
            {
                // Read each round, so a later Fetch with a different server address takes effect
                // without restarting the loop.
                var address = manifest?.server;
                if (string.IsNullOrEmpty(address)) address = "mc.launcher.example";
                try
                {
                    // Any query error is reported as offline for that address.
                    var (online, max, names, ping) = await McStatus.Query(address);
                    Post(new { type = "mcstatus", ok = true, online, max, names, ping, address });
                }
                catch { Post(new { type = "mcstatus", ok = false, address }); }
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        });
    }

    // ---- Eigene Mods (Profilordner) --------------------------------------------------

    // Eigene Mods je Profil; beim ersten Zugriff aus der gemeinsamen Liste übernommen, soweit im Profil vorhanden
    List<string> Eigene()
    {
        // Returns the stored list object itself; callers add to and remove from it directly and
        // then call Save. The key is "" when no profile is selected.
        var key = settings.Profile ?? "";
        if (!settings.CustomJe.TryGetValue(key, out var liste))
        {
            liste = new List<string>();
            // Seeding keeps only names from the shared list that exist in this profile's mods
            // folder, either as the jar or as its ".disabled" form.
            var mods = settings.Profile == null ? null : Path.Combine(ProfilesDir, settings.Profile, "mods");
            if (mods != null && Directory.Exists(mods))
                foreach (var name in settings.Custom)
                    if (File.Exists(Path.Combine(mods, name)) || File.Exists(Path.Combine(mods, name + ".disabled"))) liste.Add(name);
            // Stored right away, so later calls return the same instance.
            settings.CustomJe[key] = liste; settings.Save();
        }
        return liste;
    }

    void SendCustom()
    {
        // Reports each custom mod with its on/off state and size. Names with neither file stay in
        // the list but are left out of the message.
        var dir = ModsDir();
        var list = new List<object>();
        if (dir != null)
            foreach (var name in Eigene().OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var aktiv = Path.Combine(dir, name); var aus = aktiv + ".disabled";
                if (File.Exists(aktiv)) list.Add(new { file = name, enabled = true, size = new FileInfo(aktiv).Length });
                else if (File.Exists(aus)) list.Add(new { file = name, enabled = false, size = new FileInfo(aus).Length });
            }
        Post(new { type = "custom", profile = settings.Profile, mods = list });
    }

    /// <summary>
    /// Adopts jars already in the profile folder as custom mods, counting each name once.
    /// </summary>
    void ImportCustom()
    {
        var dir = ModsDir(); if (dir == null) { Toast("Kein Profil ausgewählt."); return; }
        // Without a manifest there is no way to tell server mods from user mods.
        if (manifest == null) { Toast("Server nicht erreichbar – erst verbinden, dann importieren."); return; }
        var serverFiles = manifest.mods.Select(e => e.file).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var serverIds = manifest.mods.Select(e => e.id).ToHashSet();
        var n = 0;
        foreach (var f in Directory.GetFiles(dir).Select(Path.GetFileName))
        {
            string jar;
            // "extra-2.0.jar.disabled" is recorded as "extra-2.0.jar", so disabled mods are
            // adopted too.
            if (f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase)) jar = f[..^".disabled".Length];
            else if (f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) jar = f;
            else continue;
            // Skips exact server file names, names whose ModId matches a server mod (for example
            // another version of a server mod), and names already listed.
            if (serverFiles.Contains(jar) || serverIds.Contains(ModId(jar)) || Eigene().Contains(jar, StringComparer.OrdinalIgnoreCase)) continue;
            Eigene().Add(jar); Log("+ eigene Mod erkannt: " + jar, "ok"); n++;
        }
        settings.Save();
        Toast(n > 0 ? $"{n} eigene Mod(s) aus dem Profil übernommen." : "Keine weiteren eigenen Mods im Profil gefunden.");
        SendCustom();
    }

    void PickCustom()
    {
        using var dlg = new OpenFileDialog { Filter = "Minecraft-Mods (*.jar)|*.jar", Multiselect = true, Title = "Eigene Mods hinzufügen" };
        if (dlg.ShowDialog(this) == DialogResult.OK) AddCustom(dlg.FileNames.ToList());
    }

    /// <summary>
    /// Copies chosen .jar files into the mods folder; other extensions are ignored.
    /// </summary>
    void AddCustom(List<string> paths)
    {
        var dir = ModsDir(); if (dir == null) { Toast("Kein Profil ausgewählt."); return; }
        // With no manifest yet, both sets are empty and no server-mod check takes place.
        var serverFiles = manifest?.mods.Select(e => e.file).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
        var serverIds = manifest?.mods.Select(e => e.id).ToHashSet() ?? new HashSet<string>();
        var n = 0;
        foreach (var p in paths.Where(p => p.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)))
        {
            var name = Path.GetFileName(p);
            // A file that matches a server mod is refused, because the next sync would replace or
            // remove it.
            if (serverFiles.Contains(name) || serverIds.Contains(ModId(name))) { Log("✖ " + name + ": gehört zum Server-Stand und kann nicht ersetzt werden.", "err"); Toast(name + " ist schon Teil des Server-Stands."); continue; }
            // Copy overwrites a file of the same name, and the name is added to the list only
            // once.
            try { File.Copy(p, Path.Combine(dir, name), true); if (!Eigene().Contains(name, StringComparer.OrdinalIgnoreCase)) Eigene().Add(name); Log("+ eigene Mod: " + name, "ok"); n++; }
            catch (Exception e) { Log("✖ " + name + ": " + e.Message, "err"); }
        }
        settings.Save();
        if (n > 0) Toast($"{n} eigene Mod(s) hinzugefügt.");
        SendCustom();
    }

    void ToggleCustom(string f)
    {
        // Only listed custom mods can be toggled, so server jars cannot be disabled this way.
        var d = ModsDir(); if (d == null || f == null || !Eigene().Contains(f)) return;
        var an = Path.Combine(d, f); var aus = an + ".disabled";
        // Renames between name and name + ".disabled". A file that exists in neither form is left
        // alone.
        try { if (File.Exists(an)) File.Move(an, aus, true); else if (File.Exists(aus)) File.Move(aus, an, true); }
        catch (Exception e) { Log("✖ " + f + ": " + e.Message + " (Spiel offen?)", "err"); Toast("Geht nicht, solange Minecraft läuft – bitte Spiel schließen."); }
        SendCustom();
    }

    void RemoveCustom(string f)
    {
        // Deletes both the enabled and the disabled form, then drops the name from the list
        // regardless of case.
        var d = ModsDir(); if (d == null || f == null) return;
        try
        {
            foreach (var p in new[] { Path.Combine(d, f), Path.Combine(d, f + ".disabled") })
                if (File.Exists(p)) File.Delete(p);
            Eigene().RemoveAll(x => x.Equals(f, StringComparison.OrdinalIgnoreCase));
            settings.Save(); Log("– eigene Mod entfernt: " + f);
        }
        catch (Exception e) { Log("✖ " + f + ": " + e.Message + " (Spiel offen?)", "err"); Toast("Geht nicht, solange Minecraft läuft – bitte Spiel schließen."); }
        SendCustom();
    }

    /// <summary>
    /// Downloads the new executable next to the running one and checks its hash. It then renames
    /// the running file to ".old", moves the new file into its place, starts it and closes this
    /// instance.
    /// </summary>
    async Task SelfUpdate()
    {
        var info = manifest?.launcher; var exe = Environment.ProcessPath;
        // Does nothing without launcher info in the manifest or a known process path.
        if (info == null || exe == null) return;
        Setup(true, "Launcher wird aktualisiert …", "Version " + info.version + " wird geladen.", "selfUpdate", "BITTE WARTEN", 0, true);
        var neu = exe + ".new";
        await Download(BaseUrl + Uri.EscapeDataString(info.file), neu, info.sha1, (d, t) => Setup(true, "Launcher wird aktualisiert …",
            "Version " + info.version + " wird geladen.", "selfUpdate", "BITTE WARTEN", (int)(d * 100 / Math.Max(1, t > 0 ? t : info.size)), true));
        // The running executable is renamed, not overwritten, so the new file can take its name.
        File.Move(exe, exe + ".old", true);
        File.Move(neu, exe);
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        Close();
    }

    async Task InstallModrinth()
    {
        // Gets the installer URL from Modrinth's update manifest, downloads it to the temp folder
        // without a hash, runs it and waits for it to finish.
        Setup(true, "Modrinth-App wird geladen …", "Offizieller Download von modrinth.com.", "installModrinth", "BITTE WARTEN", 0, true);
        string url;
        using (var doc = JsonDocument.Parse(await Http.GetStringAsync(ModrinthUpdates)))
        {
            // Arm64 systems get the aarch64 build; every other architecture gets x86_64.
            var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "windows-aarch64" : "windows-x86_64";
            // The first install URL for that platform is used, and missing keys throw into Guard.
            url = doc.RootElement.GetProperty("platforms").GetProperty(arch).GetProperty("install_urls")[0].GetString()!;
        }
        var setup = Path.Combine(Path.GetTempPath(), "ModrinthApp-Setup.exe");
        await Download(url, setup, null, (d, t) => Setup(true, "Modrinth-App wird geladen …", "Offizieller Download von modrinth.com.",
            "installModrinth", "BITTE WARTEN", t > 0 ? (int)(d * 100 / t) : null, true));
        Setup(true, "Modrinth wird installiert …", "Folge dem Installationsfenster. Danach geht es hier automatisch weiter.");
        var p = Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true });   // Modrinth-Installer ist per User/Admin wählbar
        if (p != null) await p.WaitForExitAsync();
        // After the installer exits, checks up to 20 times at 500 ms (about 10 s) for the
        // executable to appear.
        for (var i = 0; i < 20 && ModrinthExe() == null; i++) await Task.Delay(500);
        busy = false; await Startup();
    }

    /// <summary>
    /// Builds a local .mrpack for the dev profile and opens it with the Modrinth App. The index
    /// lists no files; the dev jars and a config file holding DevAdresse go in as overrides.
    /// </summary>
    async Task CreateDevProfile()
    {
        var exe = ModrinthExe();
        // Without Modrinth, Startup shows the install step instead.
        if (exe == null) { busy = false; await Startup(); return; }
        var file = Path.Combine(Settings.Dir, DevProfile + ".mrpack");
        Directory.CreateDirectory(Settings.Dir);
        await Task.Run(() =>
        {
            // Written on a worker thread because every dev jar is copied into the archive.
            using var z = new System.IO.Compression.ZipArchive(File.Create(file), System.IO.Compression.ZipArchiveMode.Create);
            var index = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["formatVersion"] = 1, ["game"] = "minecraft", ["versionId"] = "dev", ["name"] = DevProfile, ["summary"] = "Lokaler Devserver",
                ["files"] = Array.Empty<object>(),
                ["dependencies"] = new Dictionary<string, string> { ["minecraft"] = "26.3", ["neoforge"] = "26.3.0.113" }
            });
            using (var w = new StreamWriter(z.CreateEntry("modrinth.index.json").Open())) w.Write(index);
            using (var w = new StreamWriter(z.CreateEntry("overrides/config/mouckitheme-server.txt").Open())) w.Write(DevAdresse);
            foreach (var jar in Directory.GetFiles(DevQuelle, "*.jar"))
                using (var s = z.CreateEntry("overrides/mods/" + Path.GetFileName(jar)).Open())
                using (var f = File.OpenRead(jar)) f.CopyTo(s);
        });
        // Opening the pack with the Modrinth executable starts its import dialog.
        Process.Start(new ProcessStartInfo(exe, "\"" + file + "\"") { UseShellExecute = true });
        Setup(true, "In Modrinth installieren", "Bestätige in der Modrinth-App die Installation von „DevServerBranch“. Der Launcher macht danach automatisch weiter.");
        // Checks once a second, up to 600 times, for the profile's mods folder. When it appears,
        // it waits three more seconds and reruns Startup. If it never appears, the method returns
        // without another Startup.
        for (var i = 0; i < 600; i++)
        {
            await Task.Delay(1000);
            if (!Directory.Exists(Path.Combine(ProfilesDir, DevProfile, "mods"))) continue;
            await Task.Delay(3000);
            busy = false; await Startup(); break;
        }
    }

    /// <summary>
    /// Downloads the server's modpack into Settings.Dir, opens it with the Modrinth App, and waits
    /// for the profile folder the same way CreateDevProfile does.
    /// </summary>
    async Task CreateProfile()
    {
        var pack = manifest?.pack; var exe = ModrinthExe();
        if (pack == null) { Toast("Server nicht erreichbar – Profil kann nicht angelegt werden."); return; }
        if (exe == null) { busy = false; await Startup(); return; }
        Setup(true, "Profil wird vorbereitet …", "Lade das Community-Server-Modpack.", "createProfile", "BITTE WARTEN", 0, true);
        // The name from the manifest must not contain path parts; the exception reaches Guard.
        if (!IsPlainFileName(pack.file)) throw new IOException("Ungültiger Dateiname: " + pack.file);
        var file = Path.Combine(Settings.Dir, pack.file);
        Directory.CreateDirectory(Settings.Dir);
        await Download(BaseUrl + Uri.EscapeDataString(pack.file), file, pack.sha1, (d, t) => Setup(true, "Profil wird vorbereitet …",
            "Lade das Community-Server-Modpack.", "createProfile", "BITTE WARTEN", (int)(d * 100 / Math.Max(1, t > 0 ? t : pack.size)), true));
        Process.Start(new ProcessStartInfo(exe, "\"" + file + "\"") { UseShellExecute = true });
        // Selected before installation finishes, so the Startup after the folder appears syncs
        // into this profile.
        settings.Profile = pack.profile; settings.Save();
        Setup(true, "In Modrinth installieren", "Die Modrinth-App hat sich geöffnet – bestätige dort die Installation von „" + pack.profile + "“. Danach hier auf „Erneut prüfen“ klicken.");
        for (var i = 0; i < 600; i++)
        {
            await Task.Delay(1000);
            if (!Directory.Exists(Path.Combine(ProfilesDir, pack.profile, "mods"))) continue;
            await Task.Delay(3000);
            busy = false; await Startup(); break;
        }
    }

    // ---- Start über die Modrinth-App ------------------------------------------------

    // Erst ein ausdrücklich gewählter Pfad, dann: laufender Prozess > Registry – sonst der Nutzer wählt die Datei selbst.
    static string ModrinthExe()
    {
        // The lookup order continues below: a running "Modrinth App" process, the modrinth
        // protocol handler, uninstall entries for the current user and the machine, then four
        // fixed install folders. Errors at each step are ignored, and null means none was found.
        if (gewaehlterPfad != null && File.Exists(gewaehlterPfad)) return gewaehlterPfad;
        try
        {
            foreach (var p in Process.GetProcessesByName("Modrinth App"))
            {
                // Reading MainModule can throw for processes that cannot be inspected; the catch
                // moves on to the registry.
                var f = p.MainModule?.FileName;
                if (f != null && File.Exists(f)) return f;
            }
        }
        catch { }
        try
        {
            using var cmd = Registry.CurrentUser.OpenSubKey(@"Software\Classes\modrinth\shell\open\command")
                         ?? Registry.ClassesRoot.OpenSubKey(@"modrinth\shell\open\command");
            if (cmd?.GetValue("") is string c)
            {
                // Prefers the first quoted path ending in .exe. Example: "\"X:\Apps\Modrinth
                // App.exe\" \"%1\"" yields X:\Apps\Modrinth App.exe.
                var q = Regex.Match(c, "\"([^\"]+\\.exe)\"");
                // Unquoted commands are cut at the first space-quote, and surrounding quotes are
                // trimmed.
                var path = q.Success ? q.Groups[1].Value : c.Split(" \"")[0].Trim('"');
                if (File.Exists(path)) return path;
            }
        }
        catch { }
        // Registry nach Installationen absuchen (über die Deinstallationsliste)
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            try
            {
                // Checks both the native and the 32-bit uninstall keys under each root.
                foreach (var parent in new[] { @"Software\Microsoft\Windows\CurrentVersion\Uninstall", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    using var list = root.OpenSubKey(parent);
                    if (list == null) continue;
                    foreach (var sub in list.GetSubKeyNames())
                    {
                        using var k = list.OpenSubKey(sub);
                        // Only entries whose DisplayName contains "Modrinth" are considered.
                        if (k?.GetValue("DisplayName") is not string n || !n.Contains("Modrinth", StringComparison.OrdinalIgnoreCase)) continue;
                        if (k.GetValue("InstallLocation") is string loc && File.Exists(Path.Combine(loc.Trim('"'), "Modrinth App.exe")))
                            return Path.Combine(loc.Trim('"'), "Modrinth App.exe");
                        if (k.GetValue("DisplayIcon") is string icon)
                        {
                            // DisplayIcon often has the form "path,index"; the part before the
                            // comma is used if it is an existing .exe.
                            var exe = icon.Split(',')[0].Trim('"');
                            if (File.Exists(exe) && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return exe;
                        }
                    }
                }
            }
            catch { }
        foreach (var exe in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Modrinth App", "Modrinth App.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Modrinth App", "Modrinth App.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Modrinth App", "Modrinth App.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Modrinth App", "Modrinth App.exe")
        })
            if (File.Exists(exe)) return exe;
        return null;
    }

    /// <summary>
    /// Non-empty while the Modrinth App is running; Play then leaves the database alone.
    /// </summary>
    static Process[] ModrinthProcs() => Process.GetProcessesByName("Modrinth App");

    /// <summary>
    /// Launches the selected profile only after a passing sync. An outdated launcher or a missing
    /// Modrinth executable sends the user back through Startup.
    /// </summary>
    async Task Play()
    {
        if (manifest?.launcher != null && IsNewer(manifest.launcher.version, Version))
        {
            busy = false; await Startup(); return;
        }
        // A false result covers both an unreachable server and an incomplete update.
        if (!await SyncMods()) { Toast("Spielen gesperrt: Dein Mod-Stand muss aktuell sein (Anticheat)."); return; }
        var exe = ModrinthExe();
        if (exe == null) { busy = false; await Startup(); return; }
        // RAM und Startparameter stehen in der Modrinth-DB (von ihr überschrieben beim Beenden) – stillstehende Modrinth-App: Launcher-Werte rein, laufende: erst beim nächsten Start der App.
        if (NeedsWrite())
        {
            // Writes only while no Modrinth process runs; a failed write is logged and the game
            // starts anyway.
            if (ModrinthProcs().Length == 0)
                try { WriteOverrides(); Log($"Profil-Einstellungen übernommen: {settings.Ram / 1024.0:0.#} GB RAM", "ok"); }
                catch (Exception ex) { Log("Einstellungen konnten nicht übernommen werden: " + ex.Message, "err"); }
            else Log("RAM/Startparameter werden übernommen, sobald die Modrinth-App einmal geschlossen war.", "warn");
        }
        // modrinth:// startet die benannte Instanz direkt, ohne zusätzlichen Klick
        var id = InstanceId();
        if (id != null)
        {
            var host = manifest?.server; if (string.IsNullOrEmpty(host)) host = "mc.launcher.example";
            Process.Start(new ProcessStartInfo("modrinth://launch/instance/" + Uri.EscapeDataString(id)) { UseShellExecute = true });
            State("Minecraft startet …", $"Profil „{settings.Profile}“ – im Hauptmenü auf {host} verbinden.", 100, pending: false);
            Log("Profil wird gestartet: " + settings.Profile, "ok");
        }
        else
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            State("Modrinth-App gestartet", "Dort beim Profil „" + settings.Profile + "“ auf Spielen klicken.", 100, pending: false);
            Log("Profil-ID nicht gefunden – Modrinth-App geöffnet.");
        }
        // The short delay gives the protocol launch time to start before the launcher exits.
        if (settings.CloseAfter) { await Task.Delay(1500); Close(); }
    }

    /// <summary>
    /// Finds the Modrinth instance whose path equals the profile folder name. Returns null when
    /// there is no row or on any database error.
    /// </summary>
    string InstanceId()
    {
        try
        {
            using var conn = new SqliteConnection("Data Source=" + ModrinthDb + ";Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id FROM instances WHERE path = $p";
            cmd.Parameters.AddWithValue("$p", settings.Profile!);
            return cmd.ExecuteScalar() as string;
        }
        catch { return null; }
    }

    (string id, JsonObject ov) ReadOverrides(SqliteConnection c)
    {
        // Returns the instance id and its launch overrides as a JSON object. The LEFT JOIN gives
        // an empty object when no override row exists, and json() turns the stored value into text
        // that can be parsed.
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT i.id, json(o.overrides) FROM instances i LEFT JOIN instance_launch_overrides o ON o.instance_id = i.id WHERE i.path = $p";
        cmd.Parameters.AddWithValue("$p", settings.Profile!);
        using var r = cmd.ExecuteReader();
        // No instance for this profile gives (null, null), which both callers treat as not
        // applicable.
        if (!r.Read()) return (null, null);
        // A stored value that is not a JSON object is also replaced by an empty object.
        return (r.GetString(0), !r.IsDBNull(1) ? (JsonNode.Parse(r.GetString(1)) as JsonObject ?? new JsonObject()) : new JsonObject());
    }

    /// <summary>
    /// Works on a copy, so other override keys survive and the original stays available for
    /// comparison. The memory object is replaced as a whole.
    /// </summary>
    JsonObject Desired(JsonObject ov)
    {
        var o = (JsonObject)ov.DeepClone();
        o["memory"] = new JsonObject { ["maximum"] = settings.Ram };
        var arr = new JsonArray();
        // Splits the JVM text on whitespace and drops empty pieces. Example: "-XX:+UseG1GC  -Dx=1"
        // gives two arguments.
        foreach (var a in Regex.Split(settings.Jvm, @"\s+")) if (a.Length > 0) arr.Add(a);
        // An empty argument list removes the key instead of storing an empty array.
        if (arr.Count > 0) o["extra_launch_args"] = arr; else o.Remove("extra_launch_args");
        o["force_fullscreen"] = settings.Fullscreen;
        o["game_resolution"] = new JsonArray(settings.ResW, settings.ResH);
        return o;
    }

    /// <summary>
    /// True only when the profile's instance exists and its overrides differ from Desired. A
    /// missing database or profile gives false, and read errors are logged and also give false.
    /// </summary>
    bool NeedsWrite()
    {
        if (!File.Exists(ModrinthDb) || settings.Profile == null) return false;
        try
        {
            using var conn = new SqliteConnection("Data Source=" + ModrinthDb + ";Mode=ReadOnly");
            conn.Open();
            var (id, ov) = ReadOverrides(conn);
            return id != null && ov != null && !JsonNode.DeepEquals(ov, Desired(ov));
        }
        catch (Exception e) { Log("Modrinth-Datenbank nicht lesbar: " + e.Message, "err"); return false; }
    }

    /// <summary>
    /// Opens the database read-write with a 10-second busy timeout and rereads the current
    /// overrides right before writing, so keys that Desired does not manage are kept.
    /// </summary>
    void WriteOverrides()
    {
        using var conn = new SqliteConnection("Data Source=" + ModrinthDb + ";Default Timeout=10");
        conn.Open();
        var (id, ov) = ReadOverrides(conn);
        if (id == null || ov == null) throw new InvalidOperationException("Profil nicht in der Modrinth-Datenbank");
        var bak = Path.Combine(Settings.Dir, "app.db.bak");
        // A backup of the whole database is made only if none exists yet, so the first backup is
        // never overwritten.
        if (!File.Exists(bak)) using (var dst = new SqliteConnection("Data Source=" + bak)) { dst.Open(); conn.BackupDatabase(dst); }
        using var cmd = conn.CreateCommand();
        // Inserts the row or replaces the overrides of an existing row for this instance, storing
        // the text through jsonb().
        cmd.CommandText = "INSERT INTO instance_launch_overrides (instance_id, overrides) VALUES ($id, jsonb($j)) ON CONFLICT(instance_id) DO UPDATE SET overrides = excluded.overrides";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$j", Desired(ov).ToJsonString());
        cmd.ExecuteNonQuery();
    }
}
