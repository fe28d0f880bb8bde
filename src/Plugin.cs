/*
 * Loads the plugin. It turns on live reading of the settings file, binds each autosave setting to
 * a static entry, adds the Runner component and logs the values it started with. Toast puts a
 * short positive message on screen.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDAutosave;

/// <summary>
/// Autosave in time. Every few minutes it saves the case, so a crashing game or a power cut does
/// not take more than a few minutes with it. How often, how many slots are kept and how autosaves
/// are named are set in the settings below.
/// </summary>
[BepInPlugin("alnotra.sod.autosave", "Autosave", VER)]
public sealed class Plugin : BasePlugin {
    public const string VER = "1.0.1";

    /// <summary>
    /// These static fields stay null until Load has run, so code that reads them before then gets
    /// null.
    /// </summary>
    internal static ManualLogSource L;
    internal static ConfigEntry<bool> Enabled, SkipWhenIdle, ShowMessage, UseSaveName, OnCaseBoard;
    internal static ConfigEntry<float> Minutes;
    internal static ConfigEntry<int> Slots;
    internal static ConfigEntry<string> Prefix;

    public override void Load() {
        // Start returns at once if it already holds a config file, so running Load again does not
        // add a second watcher.
        ConfigWatch.Start(this);
        L = Log;
        Enabled      = Config.Bind("Autosave", "Enabled", true, "Save the game automatically.");
        Minutes      = Config.Bind("Autosave", "IntervalMinutes", 5f, "Real minutes between autosaves (paused time does not count). Also in the Quick Menu.");
        Slots        = Config.Bind("Autosave", "Slots", 5, "How many autosaves to keep in total, across all cities and saves (2 to 20). When there are more, the oldest autosaves move to the 'Old autosaves' folder next to your saves, which keeps the newest 10. Your own saves are never touched.");
        SkipWhenIdle = Config.Bind("Autosave", "SkipWhenIdle", true, "Skip an autosave when you have not moved or looked around since the last one, so standing away from the keyboard does not fill every slot with the same moment.");
        ShowMessage  = Config.Bind("Autosave", "ShowMessage", true, "Show a short message after each autosave.");
        Prefix       = Config.Bind("Autosave", "Name", "Autosave", "Word used in autosave names, for example 'My case (Autosave 2, City)'.");
        UseSaveName  = Config.Bind("Autosave", "UseSaveName", true, "Name autosaves after the save you loaded or last saved by hand, for example 'My case (Autosave 2, City)'. Off: 'Autosave 2 (City)'.");
        OnCaseBoard  = Config.Bind("Autosave", "SaveOnCaseBoard", true, "Count time and autosave while the case board is open. Off: wait until you leave the board.");
        AddComponent<Runner>();
        // These are the values read when binding; later edits picked up by ConfigWatch are
        // reported in its own log line.
        L.LogInfo($"[AUTOSAVE] Autosave {VER} loaded: every {Minutes.Value} min, {Slots.Value} slots, save names {(UseSaveName.Value ? "on" : "off")}");
    }

    internal static void Toast(string text) {
        // The null-conditional skips the message while no interface controller exists, and the
        // empty catch keeps a failed message from reaching the caller.
        try { InterfaceController.Instance?.NewGameMessage(InterfaceController.GameMessageType.Positive, 0, text, InterfaceControls.Icon.CONFIRM_BADGE); }
        catch { }
    }
}
