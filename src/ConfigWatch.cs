using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDAutosave;

/// <summary>
/// Takes settings changed in the configuration file while the game is running. Every plugin reads
/// its settings once, when it loads, so later changes to the file would otherwise go unread.
/// About once a second the file's write time is checked; once it has stopped changing the file
/// is reloaded, and the settings that changed are logged.</summary>
internal static class ConfigWatch {
    static ConfigFile file;
    static ManualLogSource log;
    static DateTime seen, pending;
    static float next;
    static bool reading;

    static readonly List<string> changed = new();

    internal static void Start(BasePlugin plugin) {
        if (file != null) return;
        try {
            file = plugin.Config;
            log = plugin.Log;
            seen = Stamp();
            // Only changes made during this reload are listed; settings changed from code at other
            // times are not.
            file.SettingChanged += (_, e) => { if (reading) changed.Add(e.ChangedSetting.Definition.Section + "/" + e.ChangedSetting.Definition.Key); };
            plugin.AddComponent<ConfigWatchPump>();
        } catch (Exception e) { plugin.Log.LogWarning("[CONFIG] live settings off: " + e.Message); }
    }

    static DateTime Stamp() {
        try {
            if (file == null) return default;
            var t = File.GetLastWriteTimeUtc(file.ConfigFilePath);
            // A missing file reports a time far in the past, which counts here as no stamp.
            return t.Year < 1700 ? default : t;
        } catch { return default; }
    }

    internal static void Tick() {
        if (file == null) return;
        // The first check falls 1 to nearly 2 seconds in, set by the path hash: a low byte of 128
        // gives 1.5 seconds.
        if (next == 0) next = Time.unscaledTime + 1 + (file.ConfigFilePath.GetHashCode() & 0xff) / 256f;
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1;

        var s = Stamp();
        // A reload needs the same new stamp on two checks about a second apart; an unchanged or
        // unreadable stamp drops the wait.
        if (s == default || s == seen) { pending = default; return; }
        if (s != pending) { pending = s; return; } // File may be half written: read it once its stamp has stopped changing
        pending = default;

        var was = file.SaveOnConfigSet;
        reading = true; changed.Clear();
        try {
            file.SaveOnConfigSet = false; // Do not write BepInEx values back over what was just done
            file.Reload();
            // Marked seen only after a good read, so a failed read is tried again two checks
            // later.
            seen = s;
        } catch (Exception e) {
            log?.LogWarning("[CONFIG] could not read the settings: " + e.Message);
        } finally {
            reading = false;
            file.SaveOnConfigSet = was;
        }
        if (changed.Count > 0) log?.LogInfo("[CONFIG] settings changed while playing: " + string.Join(", ", changed));
    }
}

/// <summary>Calls ConfigWatch.Tick every frame.</summary>
public sealed class ConfigWatchPump : MonoBehaviour {
    public ConfigWatchPump(IntPtr ptr) : base(ptr) { }
    void Update() { try { ConfigWatch.Tick(); } catch { } }
}
