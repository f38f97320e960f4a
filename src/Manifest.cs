/*
 * Immutable records describing a pack manifest: its version, a mod list with ids, SHA-1 hashes and
 * sizes, optional launcher and pack entries, and discord and server strings.
 */
using System.Collections.Generic;

namespace SeldaNia;

/// <summary>
/// Manifest-Daten: Mods, Launcher und Pack-Guard.
/// </summary>
internal record ModEntry(string file, string id, string sha1, long size);
internal record LauncherInfo(string version, string file, string sha1, long size);
internal record PackInfo(string file, string sha1, long size, string profile);

/// <summary>
/// Launcher and pack entries are nullable, so either may be absent.
/// </summary>
internal record Manifest(string version, List<ModEntry> mods, LauncherInfo? launcher,
    PackInfo? pack, string discord, string server);
