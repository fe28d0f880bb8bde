/*
 * Runs every frame as a Unity component that counts play time and, once the configured interval
 * has passed, starts an autosave through the game's own save call, unless the player is idle or in
 * a state the game treats as unsafe. Tick checks the timer, movement and Blocked in turn. Save
 * then picks a rotating slot number and a file name, and Watch polls the returned task on later
 * frames. Only after a successful save does Cap move the oldest surplus autosaves, with their mod
 * data folders, into the backups folder, and TrimOld then deletes all but the newest backups
 * there. The running field acts as the shared lock: while it is set, no new save starts and Tick
 * does nothing but watch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SoDAutosave;

public sealed class Runner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates injected components through this pointer constructor.
    /// </summary>
    public Runner(IntPtr ptr) : base(ptr)
    {
    }

    /// <summary>
    /// Set in Awake, so static code can reach the live component and call SaveNow on it.
    /// </summary>
    internal static Runner Me;
    void Awake() => Me = this;

    static readonly string[] Exts = { ".sod", ".sodb" }; // the game's two save formats
    /// <summary>
    /// playedSince counts seconds of counted play since the last save attempt. nextCheck is the
    /// unscaled time of the next check, so the heavier checks in Tick run at most once a second.
    /// </summary>
    float playedSince, nextCheck;
    /// <summary>
    /// Non-null from the moment the save call returns until Watch sees it finish or gives up. While
    /// it is set, Tick only watches and SaveNow refuses.
    /// </summary>
    Il2CppSystem.Threading.Tasks.Task running;
    float runningAt;
    bool manual;
    Vector3 lastPos;
    Quaternion lastLook;
    /// <summary>
    /// Below zero means no position has been sampled yet, so the first sample records where the
    /// player is without counting as movement.
    /// </summary>
    float lastActive = -1f;
    bool movedSinceSave, toldWhy;
    /// <summary>
    /// The running fields are copied when a save starts, so Watch reports and rotates with the
    /// name, folder, prefix and slot count that save used, even if settings change before it
    /// finishes.
    /// </summary>
    string runningName = "";
    string runningPath = "";
    string runningDir = "";
    string runningWord = "";
    int runningSlots;
    /// <summary>
    /// callMs is how long the save call itself blocked before returning its task.
    /// </summary>
    double callMs;
    float longest;
    // the name of the save we loaded, so autosaves carry on from it
    // when nothing has been saved this session
    string loadedName = "", lastLoadedName = "", lastLoadedCity = "";
    /// <summary>
    /// default means no game session is active. It is set on the first in-game tick, and BaseName
    /// ignores files written before it.
    /// </summary>
    DateTime sessionStart;
    internal const string OldFolder = "Old autosaves"; // backups waiting for the Backups panel
    const int OldKeep = 10; // how many backups to keep there

    /// <summary>
    /// True only in a started game that has a player and is not an editor or test scene.
    /// </summary>
    static bool InGame()
    {
        var s = SessionData.Instance;
        return s != null && s.startedGame && !s.isFloorEdit && !s.isTestScene
               && !s.isDialogEdit && Player.Instance != null;
    }

    // you're on your own computer, reading reports off the board. That is
    // work, and it is not "activity" any other way. This is what people
    // reported losing hours of actual investigation to
    static bool OnBoard()
    {
        // Counts only when the setting allows it, the interface is in desktop mode and the main
        // menu is not showing. Any exception from the game objects counts as not on the board.
        try
        {
            var iface = InterfaceController.Instance;
            var menu = MainMenuController.Instance;
            return Plugin.OnCaseBoard.Value && iface != null && iface.desktopMode
                   && (menu == null || !menu.mainMenuActive);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first reason a save must wait, or null when it may proceed. Optional checks that
    /// throw are skipped rather than blocking. Player.Instance is used unchecked because both
    /// callers run this only after InGame has confirmed it.
    /// </summary>
    static string Blocked()
    {
        try
        {
            var menu = MainMenuController.Instance;
            if (menu != null && !menu.IsSaveGameAllowed())
                return "not allowed by the game";
        }
        catch
        {
        }

        // Being paused is a reason only while the board is closed, since reading the board while
        // paused counts as play.
        if (!SessionData.Instance.play && !OnBoard())
            return "paused";
        var p = Player.Instance;
        try
        {
            var mods = ModifiersController.Instance;
            if (mods != null && mods.ironmanModifierEnabled)
                return "ironman game";
        }
        catch
        {
        }

        if (p.transitionActive) return "moving";
        if (p.playerKOInProgress) return "knocked out";
        if (p.isLockpicking) return "lockpicking";
        try
        {
            if (p.isDead) return "dead";
        }
        catch
        {
        }

        var ic = InteractionController.Instance;
        if (ic != null && ic.dialogMode) return "in a conversation";
        if (p.persuedProgress > 0.01f) return "being chased";
        return null;
    }

    /// <summary>
    /// Tick is wrapped so an exception from the game objects is logged as a warning and the next
    /// frame simply tries again.
    /// </summary>
    void Update()
    {
        try
        {
            Tick();
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[AUTOSAVE] {e.Message}");
        }
    }

    void Tick()
    {
        // A save in flight takes over the whole tick, so the timer does not advance during it.
        if (running != null)
        {
            Watch();
            return;
        }

        // Leaving the game, or being in an editor or test scene, resets the timer, the activity
        // flag and the session start. The next game then counts from zero and looks up its loaded
        // save afresh.
        if (!InGame())
        {
            playedSince = 0f;
            movedSinceSave = false;
            sessionStart = default;
            return;
        }

        if (sessionStart == default)
        {
            sessionStart = DateTime.UtcNow;
            NoteLoadedSave();
        }

        var data = SessionData.Instance;
        var board = OnBoard();
        if (data.play || board) // paused menus and the editors do not count, the board counts on your own computer
            playedSince += Time.unscaledDeltaTime;
        // Having the board open counts as activity even without moving.
        if (board) movedSinceSave = true;
        // The timer above advances every frame; everything below runs once a second.
        if (Time.unscaledTime < nextCheck)
            return;
        nextCheck = Time.unscaledTime + 1f;
        var p = Player.Instance;
        var cam = Camera.main;
        var look = cam != null ? cam.transform.rotation : Quaternion.identity;
        // Moving from (0,0,0) to (0.6,0,0) gives a squared distance of 0.36, above 0.25, so it
        // counts. A move of 0.4 gives 0.16 and does not. Only changes after the first sample mark
        // activity.
        if (lastActive < 0f || (p.transform.position - lastPos).sqrMagnitude > 0.25f ||
            Quaternion.Angle(look, lastLook) > 5f) // about half a metre, or five degrees of looking around
        {
            if (lastActive >= 0f) movedSinceSave = true;
            lastActive = Time.unscaledTime;
            lastPos = p.transform.position;
            lastLook = look;
        }

        // Without a manual request, saving waits until the interval has passed: Minutes 10 needs
        // 600 seconds of counted play. Minutes at 0 or less, or Enabled off, turns autosaving off.
        if (!manual && (!Plugin.Enabled.Value || Plugin.Minutes.Value <= 0 ||
                        playedSince < Mathf.Max(1f, Plugin.Minutes.Value) * 60f))
            return;

        // An idle interval is dropped rather than saved, and the timer restarts, so the next
        // chance comes a full interval later.
        if (!manual && Plugin.SkipWhenIdle.Value && !movedSinceSave)
        {
            Plugin.L.LogInfo("[AUTOSAVE] skipped: nothing has happened since the last autosave");
            playedSince = 0f;
            return;
        }

        // A blocked save is retried at every once-a-second check with the timer still full, so it
        // starts as soon as the obstacle clears. toldWhy makes the reason appear in the log once
        // per wait.
        var blocked = Blocked();
        if (blocked != null)
        {
            if (!toldWhy)
            {
                toldWhy = true;
                Plugin.L.LogInfo($"[AUTOSAVE] waiting: {blocked}");
            }

            return;
        }

        toldWhy = false;
        Save();
    }

    /// <summary>
    /// A manual save skips the timer and the idle check. It is refused only while a save runs,
    /// outside a game, or for any block reason except being paused.
    /// </summary>
    internal void SaveNow()
    {
        if (running != null)
        {
            Plugin.Toast("Already saving...");
            return;
        }

        var blocked = InGame() ? Blocked() : "not in a game";
        if (blocked != null && blocked != "paused") // a manual save goes ahead while paused
        {
            Plugin.Toast("Cannot save right now: " + blocked);
            return;
        }

        manual = true;
        Save();
    }

    /// <summary>
    /// Removes every character the platform forbids in file names, then trims.
    /// </summary>
    static string Clean(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c.ToString(), "");
        return s.Trim();
    }

    /// <summary>
    /// The slot sits in group 2 for "Case (Autosave 2, Town)" and "Case (Autosave 2)", and in group
    /// 1 for the older "Autosave 2 (Town)".
    /// </summary>
    static Regex RxNew(string w) => new("^(.+) \\(" + Regex.Escape(w) + " (\\d+), (.+)\\)$"); // <name> (<prefix> <n>, <city>)
    static Regex RxOld(string w) => new("^" + Regex.Escape(w) + " (\\d+) \\((.+)\\)$");
    static Regex RxV020(string w) => new("^(.+) \\(" + Regex.Escape(w) + " (\\d+)\\)$"); // 0.2.0: <name> (<prefix> <n>)

    static bool IsAutosave(string name, string word) =>
        RxNew(word).IsMatch(name) || RxOld(word).IsMatch(name) || RxV020(word).IsMatch(name);

    /// <summary>
    /// Returns the slot from the first pattern that matches, or 0 when none does. Callers treat 0
    /// as not an autosave, so a file numbered 0 is never rotated.
    /// </summary>
    static int SlotOf(string name, string word)
    {
        var m = RxNew(word).Match(name);
        if (m.Success) return int.Parse(m.Groups[2].Value);
        m = RxOld(word).Match(name);
        if (m.Success) return int.Parse(m.Groups[1].Value);
        m = RxV020(word).Match(name);
        return m.Success ? int.Parse(m.Groups[2].Value) : 0;
    }

    /// <summary>
    /// Lists the .sod and .sodb files whose names carry a slot, oldest write first. A listing
    /// failure is logged and returns whatever was gathered, possibly nothing, so rotation then sees
    /// no autosaves.
    /// </summary>
    static List<(FileInfo file, string name, int slot)> AllAutosaves(string dir, string word)
    {
        var list = new List<(FileInfo file, string name, int slot)>();
        try
        {
            foreach (var f in new DirectoryInfo(dir).GetFiles())
            {
                if (!Exts.Contains(f.Extension.ToLowerInvariant())) continue;
                var name = Path.GetFileNameWithoutExtension(f.Name);
                var slot = SlotOf(name, word);
                if (slot > 0) list.Add((f, name, slot));
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[AUTOSAVE] could not list the save folder: {e.Message}");
        }

        return list.OrderBy(x => x.file.LastWriteTimeUtc).ToList(); // oldest first
    }

    // takes the autosave labels off the end of a name, whatever number format they had, and as many
    // times as there are of them (up to OldKeep), so a file that has carried several of them never
    // counts as a user save
    static string StripAutosave(string name, string word)
    {
        // Each pass removes one trailing label, " (Autosave 3, Town)", " (Autosave 3)" or a bare "
        // Autosave 3", ignoring case. For "Case (Autosave 2, Town) (Autosave 1, Town)", two passes
        // give "Case", and the third changes nothing, which ends the loop.
        var label = new Regex(" \\(" + Regex.Escape(word) + " \\d+(, [^()]*)?\\)$| " + Regex.Escape(word) + " \\d+$",
            RegexOptions.IgnoreCase);
        for (var i = 0; i < OldKeep; i++)
        {
            var t = label.Replace(name, "").TrimEnd();
            if (t == name) break;
            name = t;
        }

        if (RxOld(word).IsMatch(name)) name = ""; // version before 0.2.0 just put its name on the front

        return name;
    }

    // the save the game loaded, if it is this city's - otherwise the first autosave of
    // the game would take its name from a city it is not saving over
    void NoteLoadedSave()
    {
        // Any lookup that throws leaves loadedName empty, so BaseName falls back to the city
        // naming.
        loadedName = "";
        var city = "";
        try
        {
            city = CityData.Instance != null ? CityData.Instance.cityName : "";
        }
        catch
        {
        }

        try
        {
            var rs = RestartSafeController.Instance;
            if (rs != null && rs.loadSaveGame && rs.saveStateFileInfo != null)
            {
                var n = Path.GetFileNameWithoutExtension(rs.saveStateFileInfo.Name);
                // A loaded name is taken unless it is the same one taken before while the city now
                // differs, so a name already tied to another city is not reused here.
                if (n != lastLoadedName || city == lastLoadedCity)
                {
                    loadedName = n;
                    lastLoadedName = n;
                    lastLoadedCity = city;
                }
                else
                    Plugin.L.LogInfo($"[AUTOSAVE] '{n}' belongs to another city, autosaves use the city name");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks the name for the front of an autosave: the newest non-autosave save written this
    /// session, otherwise the loaded save's name, with autosave labels stripped. If "Case (Autosave
    /// 2, Town)" was loaded and nothing has been saved since, the result is "Case".
    /// </summary>
    string BaseName(string dir, string word)
    {
        // the file you actually saved with wins over what it was loaded from, so renaming keeps you in sync
        var n = "";
        try
        {
            FileInfo current = null;
            foreach (var f in new DirectoryInfo(dir).GetFiles())
            {
                if (!Exts.Contains(f.Extension.ToLowerInvariant())) continue;
                if (f.LastWriteTimeUtc < sessionStart) continue; // not this session, so not how you're saving this game
                var nm = Path.GetFileNameWithoutExtension(f.Name);
                // Autosaves and names starting with "[" are skipped, so the name comes only from
                // the player's own saves.
                if (IsAutosave(nm, word) || nm.StartsWith("[")) continue;
                if (current == null || f.LastWriteTimeUtc > current.LastWriteTimeUtc) current = f;
            }

            if (current != null) n = Path.GetFileNameWithoutExtension(current.Name);
        }
        catch
        {
        }

        if (n.Length == 0) n = loadedName;

        n = StripAutosave(n, word);
        // A name left starting with "[" is dropped. Parentheses are removed so they cannot confuse
        // the patterns that read the label added after the name.
        if (n.StartsWith("[")) n = "";
        n = Clean(n).Replace("(", "").Replace(")", "").Trim();
        if (n.Length > 80) n = n.Substring(0, 80).Trim();
        return n;
    }

    // moves a file into the Old autosaves folder
    static bool MoveToOld(string dir, string file)
    {
        // Returns false and leaves the file in place on any failure. An existing destination is
        // deleted first because File.Move does not overwrite.
        try
        {
            var oldDir = Path.Combine(dir, OldFolder);
            Directory.CreateDirectory(oldDir);
            var dest = Path.Combine(oldDir, Path.GetFileName(file));
            if (File.Exists(dest)) File.Delete(dest); // a file of this name is already waiting there
            File.Move(file, dest);
            return true;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[AUTOSAVE] could not move '{Path.GetFileName(file)}' to '{OldFolder}': {e.Message}, left in place");
            return false;
        }
    }

    // a save's mod data store goes with it, and if the real save were still there this
    // would take that away, so only when there is no file left to have one of
    static void MoveStoreToOld(string dir, string name)
    {
        var store = Path.Combine(dir, name + "_mod_savestore");
        // FileOf checks both formats in the save folder. The destination folder already exists,
        // because Cap calls this only after a successful MoveToOld.
        if (!Directory.Exists(store) || FileOf(dir, name) != null) return;
        try
        {
            var dest = Path.Combine(dir, OldFolder, name + "_mod_savestore");
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.Move(store, dest);
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[AUTOSAVE] could not move '{name}_mod_savestore' to '{OldFolder}': {e.Message}");
        }
    }

    // keeps only the newest backups in the Old autosaves folder
    static void TrimOld(string dir)
    {
        var oldDir = Path.Combine(dir, OldFolder);
        if (!Directory.Exists(oldDir))
            return;
        try
        {
            // Files are ranked newest first, and every one after the first OldKeep is deleted:
            // with 13 backups, the three oldest go.
            foreach (var f in new DirectoryInfo(oldDir).GetFiles().Where(f => Exts.Contains(f.Extension.ToLowerInvariant()))
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(OldKeep))
            {
                var name = Path.GetFileNameWithoutExtension(f.Name);
                try
                {
                    f.Delete();
                    Plugin.L.LogInfo($"[AUTOSAVE] deleted '{f.Name}' from '{OldFolder}' (keeping the newest {OldKeep} there)");
                }
                catch (Exception e)
                {
                    Plugin.L.LogWarning($"[AUTOSAVE] could not delete '{f.Name}' from '{OldFolder}': {e.Message}");
                    continue; // the file is still there, and with it the store made for it
                }

                // A .sod and a .sodb of the same name share one store, so it is removed only once
                // neither remains.
                var store = Path.Combine(oldDir, name + "_mod_savestore");
                if (Directory.Exists(store) && FileOf(oldDir, name) == null)
                    try
                    {
                        Directory.Delete(store, true);
                    }
                    catch (Exception e)
                    {
                        Plugin.L.LogWarning($"[AUTOSAVE] could not delete '{name}_mod_savestore' from '{OldFolder}': {e.Message}");
                    }
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[AUTOSAVE] could not tidy '{OldFolder}': {e.Message}");
        }
    }

    /// <summary>
    /// Moves the oldest autosaves away until only slots remain, never the one named keep. With 5
    /// autosaves and 3 slots, extra is 2, and the two oldest besides keep are moved. A failed move
    /// still uses up one of extra, so nothing newer is moved in its place.
    /// </summary>
    static void Cap(string dir, string word, int slots, string keep)
    {
        var all = AllAutosaves(dir, word);
        var extra = all.Count - slots;
        var moved = false;
        foreach (var a in all)
        {
            if (extra <= 0) break;
            if (a.name == keep) continue;
            extra--;
            if (!MoveToOld(dir, a.file.FullName)) continue;
            moved = true;
            Plugin.L.LogInfo($"[AUTOSAVE] moved old autosave '{a.file.Name}' to '{OldFolder}' (keeping {slots} in total)");
            MoveStoreToOld(dir, a.name); // its mod data goes with it, if it had any
        }

        // Trims only when something new arrived there.
        if (moved) TrimOld(dir);
    }

    /// <summary>
    /// Returns the path of the first existing format, .sod before .sodb, or null.
    /// </summary>
    static string FileOf(string dir, string name)
    {
        foreach (var e in Exts)
        {
            var f = Path.Combine(dir, name + e);
            if (File.Exists(f)) return f;
        }

        return null;
    }

    void Save()
    {
        // Counters reset first, so the next autosave waits a full interval whether or not this one
        // succeeds.
        manual = false;
        playedSince = 0f;
        movedSinceSave = false;
        var dir = Path.Combine(Application.persistentDataPath, "Save");
        Directory.CreateDirectory(dir);
        var ext = Game.Instance != null && Game.Instance.useSaveGameCompression ? ".sodb" : ".sod"; // match the game's own saves
        // a file saved as .sodbb does not appear in the game's Load screen, so rename those first
        try
        {
            foreach (var f in new DirectoryInfo(dir).GetFiles("*.sodbb"))
            {
                var target = Path.Combine(dir, Path.GetFileNameWithoutExtension(f.Name) + ".sodb");
                if (File.Exists(target)) continue;
                var from = f.Name;
                f.MoveTo(target);
                Plugin.L.LogInfo($"[AUTOSAVE] renamed '{from}' to .sodb so it shows in Load Game");
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[AUTOSAVE] .sodbb rename skipped: {e.Message}");
        }

        var city = "";
        try
        {
            city = CityData.Instance != null ? CityData.Instance.cityName : "";
        }
        catch
        {
        }

        // Parentheses and commas are removed from the city, the prefix and the player name, so
        // none of them adds separators the patterns would misread. Empty values fall back to
        // "city" and "Autosave".
        city = Clean(city).Replace("(", "").Replace(")", "").Replace(",", "").Trim();
        if (city.Length == 0) city = "city";
        var slots = Mathf.Clamp(Plugin.Slots.Value, 2, 20);
        var word = Clean(Plugin.Prefix.Value).Replace("(", "").Replace(")", "").Replace(",", "").Trim();
        if (word.Length == 0) word = "Autosave";
        var baseName = Plugin.UseSaveName.Value ? BaseName(dir, word) : ""; // their own save's name, at the front
        var all = AllAutosaves(dir, word);
        // The newest slots-1 autosaves keep their numbers, and the lowest number not among them is
        // used. With 3 slots and files numbered 1, 2, 3 oldest first, cycle holds 2 and 3, so slot
        // 1 is reused. cycle holds fewer numbers than slots, so a free one always exists and First
        // cannot fail.
        var cycle = all.Skip(Math.Max(0, all.Count - (slots - 1))).ToList(); // the newest ones, whose slots are not reused next
        var used = new HashSet<int>(cycle.Select(x => x.slot));
        var slot = Enumerable.Range(1, slots).First(i => !used.Contains(i));
        string who = "";
        try
        {
            if (Player.Instance != null)
                who = Clean(Player.Instance.GetCitizenName() ?? "").Replace("(", "").Replace(")", "")
                    .Replace(",", "").Trim();
        }
        catch
        {
        }

        // The form "Autosave 1 (player, Town)" also matches RxOld, so it is still found and
        // rotated as an autosave, and StripAutosave never takes it as a base name.
        var name = baseName.Length > 0
            ? $"{baseName} ({word} {slot}, {city})"
            : who.Length > 0
                ? $"{word} {slot} ({who}, {city})"
                : $"{word} {slot} ({city})";
        // The game's call gets the .sod path, while to, with the chosen extension, decides
        // overwriting and is measured after the save.
        var path = Path.Combine(dir, name + ".sod");
        var to = Path.Combine(dir, name + ext);
        foreach (var e in Exts)
        {
            if (e == ext) continue;
            var other = Path.Combine(dir, name + e);
            if (File.Exists(other) && MoveToOld(dir, other)) // its other format, would give the slot two copies
                Plugin.L.LogInfo($"[AUTOSAVE] moved '{Path.GetFileName(other)}' (other save format) to '{OldFolder}'");
        }

        var overwriting = File.Exists(to);
        Plugin.L.LogInfo($"[AUTOSAVE] saving '{name}'{(overwriting ? " (overwriting)" : "")}, {all.Count} autosaves before");
        runningName = name;
        runningAt = Time.unscaledTime;
        runningPath = to;
        longest = 0f;
        runningDir = dir;
        runningWord = word;
        runningSlots = slots;
        var sw = Stopwatch.StartNew();
        running = SaveStateController.Instance.CaptureSaveStateAsync(path, overwriting);
        callMs = sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Polled every frame while a save runs. longest includes the first frame after the call.
    /// </summary>
    void Watch()
    {
        var t = running;
        longest = Mathf.Max(longest, Time.unscaledDeltaTime); // the stall the main thread gets from the capture and the write
        if (!t.IsCompleted)
        {
            // After 120 seconds the reference is dropped so autosaving can resume; the task itself
            // is left alone and no rotation happens.
            if (Time.unscaledTime - runningAt > 120f)
            {
                Plugin.L.LogWarning("[AUTOSAVE] save still not finished after 2 minutes, giving up waiting");
                running = null;
            }

            return;
        }

        running = null;
        var took = Time.unscaledTime - runningAt;
        // A failed save logs the task's exception and skips rotation, so no autosave is moved away
        // after a save that did not complete.
        if (t.IsFaulted)
        {
            var err = "";
            try
            {
                err = t.Exception?.ToString() ?? "";
            }
            catch
            {
            }

            Plugin.L.LogWarning($"[AUTOSAVE] '{runningName}' failed after {took:0.0} s: {err}");
            Plugin.Toast("Autosave failed, see the log.");
            return;
        }

        Plugin.L.LogInfo($"[AUTOSAVE] saved '{runningName}' in {took:0.0} s");
        double mb = 0;
        try
        {
            // The size in MB (1048576 bytes each) only feeds the log, and stays 0 if the file
            // cannot be read.
            mb = new FileInfo(runningPath).Length / 1048576.0;
        }
        catch
        {
        }

        Plugin.L.LogInfo(
            $"[SAVETIME] '{runningName}': call {callMs:0} ms, longest frame after it {longest * 1000:0} ms, finished after {took:0.0} s, file {mb:0.0} MB");
        try
        {
            // Rotation runs only here, after success, and keeps the file just written.
            Cap(runningDir, runningWord, runningSlots, runningName);
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[AUTOSAVE] clean-up failed: {e.Message}");
        }

        if (Plugin.ShowMessage.Value)
            Plugin.Toast("Autosaved: " + runningName);
    }
}
