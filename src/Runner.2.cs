using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SoDAutosave
{
    public sealed class Runner : MonoBehaviour
    {
        internal static Runner Me;

        // On a case board, with the game running in the background, this game still
        // counts the time you play and it saves just as well as when you are in the
        // middle of a case.
        static bool OnBoard()
        {
            try
            {
                var i = InterfaceController.Instance;
                var m = MainMenuController.Instance;
                // The case board is the desktop mode outside the main menu, and only counts when
                // the option is on. Any exception counts as not on the board.
                return Plugin.OnCaseBoard.Value && i != null && i.desktopMode && (m == null || !m.mainMenuActive);
            }
            catch
            {
                return false;
            }
        }

        float playedSince, nextCheck;
        Vector3 lastPos;
        Quaternion lastLook;

        // True once the player has done anything since the last autosave. While
        // this is false, the autosave timer is thrown away instead of running on.
        // Sitting still looking at the same spot does not count.
        bool movedSinceSave;

        // One autosave only. The game writes the saves on its own background task
        // and the next one has to wait until that has finished, so while one is in
        // flight we just watch for it to end and then release our hold.
        Il2CppSystem.Threading.Tasks.Task running;
        float runningAt;
        bool manual, toldWhy;

        // When this run of a game began. Only saves written since then can give
        // an autosave its name.
        DateTime sessionStart;

        // Autosaves get moved into this folder instead of being deleted. A case
        // can run for hours, with an autosave every few minutes, and all of those
        // share one save folder with the player's saves. Deleting them outright
        // was lossy: if something good happened, or something went wrong, you
        // were stuck with whichever of the newest few slots still held it.
        internal const string OldFolder = "Old autosaves";
        const int OldKeep = 10;

        /// <summary>
        /// Il2CppInterop needs this constructor to wrap the native object.
        /// </summary>
        public Runner(IntPtr ptr) : base(ptr) { }

        void Awake() { Me = this; }

        // In a case, not in an editor or a test scene.
        static bool InGame()
        {
            var s = SessionData.Instance;
            return s != null && s.startedGame && !s.isFloorEdit && !s.isTestScene
                && !s.isDialogEdit && Player.Instance != null;
        }

        static string Blocked()
        {
            try
            {
                var m = MainMenuController.Instance;
                if (m != null && !m.IsSaveGameAllowed()) return "not allowed by the game";
            }
            catch {}

            // SessionData.play goes false the moment the pause menu opens, which
            // is what keeps the clock from counting while you are reading. But on
            // the case board it stays true while the game runs in the background,
            // so an autosave there never waits for a pause - nothing is being read
            // or played then. In a case this behaves exactly as before.
            if (!SessionData.Instance.play && !OnBoard()) return "paused";

            var p = Player.Instance;
            try { var mod = ModifiersController.Instance; if (mod != null && mod.ironmanModifierEnabled) return "ironman game"; } catch {}
            if (p.transitionActive) return "moving";
            if (p.playerKOInProgress) return "knocked out";
            if (p.isLockpicking) return "lockpicking";
            try { if (p.isDead) return "dead"; } catch {}
            var it = InteractionController.Instance;
            if (it != null && it.dialogMode) return "in a conversation";
            // A small threshold, so a trace of chase progress does not block saving.
            if (p.persuedProgress > 0.01f) return "being chased";
            return null;
        }

        void Update()
        {
            // An exception is logged and the next frame tries again. Update is never stopped by
            // one.
            try { Tick(); } catch (Exception e) { Plugin.L.LogWarning("[AUTOSAVE] " + e.Message); }
        }

        void Tick()
        {
            // While a save is pending, the timer does not run and no other checks happen.
            if (running != null) { Watch(); return; }
            if (!InGame())
            {
                playedSince = 0f; movedSinceSave = false;
                // Leaving the game clears the start time, so the next game only names autosaves
                // after saves written during that game.
                sessionStart = default(DateTime);
                return;
            }
            if (sessionStart == default(DateTime)) sessionStart = DateTime.UtcNow;

            var gv = SessionData.Instance;
            // On the case board the time counts exactly as it would in a case,
            // counting up to your autosave gap and then saving, then starting the
            // count again.
            bool ob = OnBoard();
            if (gv.play || ob) playedSince += Time.unscaledDeltaTime;
            // Time on the case board counts as something having happened.
            if (ob) movedSinceSave = true;

            // Movement and the interval are checked once a second, but playedSince above grows
            // every frame.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            var p = Player.Instance;

            // The player has moved or turned the camera since the last check.
            var cam = Camera.main;
            var look = cam != null ? cam.transform.rotation : Quaternion.identity;
            // On the first check (lastActive below 0) this only sets the starting point. 0.25
            // squared means half a unit of movement, and 5 is degrees of camera turn.
            if (lastActive < 0f || (p.transform.position - lastPos).sqrMagnitude > 0.25f
                || Quaternion.Angle(look, lastLook) > 5f)
            {
                // The first sample after a start is not counted as activity.
                if (lastActive >= 0f) movedSinceSave = true;
                lastActive = Time.unscaledTime;
                lastPos = p.transform.position;
                lastLook = look;
            }

            // "Save now" asked for the save, so the interval does not apply.
            if (!manual)
            {
                if (!Plugin.Enabled.Value || Plugin.Minutes.Value <= 0f) return;
                // The interval is never shorter than a minute, so a setting of 0.5 still waits 60
                // s.
                if (playedSince < Mathf.Max(1f, Plugin.Minutes.Value) * 60f) return;
            }
            if (!manual && Plugin.SkipWhenIdle.Value && !movedSinceSave)
            {
                Plugin.L.LogInfo("[AUTOSAVE] skipped: nothing has happened since the last autosave");
                // With nothing done, the whole interval starts again instead of saving as soon as
                // something happens.
                playedSince = 0f;
                return;
            }

            string why = Blocked();
            if (why != null)
            {
                // This is logged once per wait and cleared after a save goes ahead.
                if (!toldWhy) { toldWhy = true; Plugin.L.LogInfo("[AUTOSAVE] waiting: " + why); }
                return; // leaves the timer running, so it goes off as soon as it can
            }
            toldWhy = false;
            Save();
        }

        internal void SaveNow()
        {
            if (running != null) { Plugin.Toast("Already saving..."); return; }
            string why = InGame() ? Blocked() : "not in a game";
            // On the case board there is nothing paused, so "Save now" just saves
            // there. An ironman game, a chase and so on are still refused.
            if (why != null && why != "paused") { Plugin.Toast("Cannot save right now: " + why); return; }
            manual = true;
            Save();
        }

        static string Clean(string s)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c.ToString(), "");
            return s.Trim();
        }

        // An autosave named after the player's save: "Base (Autosave 3, City)".
        static Regex RxNew(string w) { return new Regex("^(.+) \\(" + Regex.Escape(w) + " (\\d+), (.+)\\)$"); }
        // An autosave without the player's save name: "Autosave 3 (City)".
        static Regex RxOld(string w) { return new Regex("^" + Regex.Escape(w) + " (\\d+) \\((.+)\\)$"); }
        // An earlier layout: "Base (Autosave 3)". Still recognised, so the
        // numbering carries on from what is already there instead of starting over at 1.
        static Regex RxV020(string w) { return new Regex("^(.+) \\(" + Regex.Escape(w) + " (\\d+)\\)$"); }

        static bool IsAutosave(string name, string w)
        {
            // Names that match none of the three layouts are treated as the player's and are never
            // moved.
            return RxNew(w).IsMatch(name) || RxOld(w).IsMatch(name) || RxV020(w).IsMatch(name);
        }
        static int SlotOf(string name, string w)
        {
            var m = RxNew(w).Match(name);
            if (m.Success) return int.Parse(m.Groups[2].Value);
            m = RxOld(w).Match(name);
            if (m.Success) return int.Parse(m.Groups[1].Value);
            m = RxV020(w).Match(name);
            return m.Success ? int.Parse(m.Groups[2].Value) : 0;
        }

        // Autosaves, each with the number it went into its name as, oldest first.
        static List<(FileInfo file, string bare, int slot)> AllAutosaves(string dir, string w)
        {
            var all = new List<(FileInfo, string, int)>();
            try
            {
                foreach (var fi in new DirectoryInfo(dir).GetFiles())
                {
                    // The check ignores case, so ".SOD" and ".sod" both count.
                    if (!Exts.Contains(fi.Extension.ToLowerInvariant())) continue;
                    string bare = Path.GetFileNameWithoutExtension(fi.Name);
                    int slot = SlotOf(bare, w);
                    // A slot of 0 means not an autosave, so "Autosave 0 (City)" is left alone too.
                    if (slot > 0) all.Add((fi, bare, slot));
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[AUTOSAVE] could not list the save folder: " + e.Message); }
            // Oldest first by when the file was written, not by its number: once
            // the numbers have gone round, a larger number can be the older save.
            return all.OrderBy(x => x.Item1.LastWriteTimeUtc).ToList();
        }

        // Strips an autosave name back to the part the player chose, however many
        // layers of it there are piled up. Matching only the most recent layer left
        // the one beneath, so "A (Autosave 1, B) (Autosave 2, B)" came back as
        // "A (Autosave 1, B)" and that became the real name from then on.
        static string StripAutosave(string name, string w)
        {
            // Both layouts at the end of the name, as many times as they are stacked.
            var stripper = new Regex(" \\(" + Regex.Escape(w) + " \\d+(, [^()]*)?\\)$"
                + "| " + Regex.Escape(w) + " \\d+$", RegexOptions.IgnoreCase);
            // OldKeep also caps how many stacked autosave layers are stripped, so a name with more
            // than 10 layers keeps the rest.
            for (int i = 0; i < OldKeep; i++)
            {
                string s = stripper.Replace(name, "").TrimEnd();
                if (s == name) break;
                name = s;
            }
            // If the layers came off and an "Autosave 3 (City)" name is left, none of it was the
            // player's.
            if (RxOld(w).IsMatch(name)) name = "";   // nothing of the player's name left
            return name;
        }

        // The name of the current save, minus any autosave layers. Find the newest
        // ordinary save file - not one of ours - and call it the player's. If
        // there isn't one yet, ask the game what they loaded.
        string BaseName(string dir, string w)
        {
            string s = "";
            try
            {
                FileInfo newest = null;
                foreach (var fi in new DirectoryInfo(dir).GetFiles())
                {
                    if (!Exts.Contains(fi.Extension.ToLowerInvariant())) continue;
                    // Only a save written since this game began counts here.
                    if (fi.LastWriteTimeUtc < sessionStart) continue;
                    var bare = Path.GetFileNameWithoutExtension(fi.Name);
                    if (IsAutosave(bare, w)) continue;
                    // Names starting with "[" are skipped whatever their date, and are cleared
                    // again after stripping below.
                    if (bare.StartsWith("[")) continue;  // not a normal save, whatever its date
                    if (newest == null || fi.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = fi;
                }
                if (newest != null) s = Path.GetFileNameWithoutExtension(newest.Name);
            }
            catch {}
            if (s.Length == 0)
            {
                try
                {
                    var rs = RestartSafeController.Instance;
                    if (rs != null && rs.loadSaveGame && rs.saveStateFileInfo != null)
                        s = Path.GetFileNameWithoutExtension(rs.saveStateFileInfo.Name);
                }
                catch {}
            }
            s = StripAutosave(s, w);
            if (s.StartsWith("[")) s = "";
            s = Clean(s).Replace("(", "").Replace(")", "").Trim();
            // Long names are cut to 80 characters, leaving room for the autosave part within path
            // limits.
            return s.Length <= 80 ? s : s.Substring(0, 80).Trim();
        }

        // Moves a save file into the "Old autosaves" subfolder of the save folder,
        // creating it if it does not already exist. This is used instead of
        // deleting outright, and keeps the main folder tidy without losing anything.
        static bool MoveToOld(string dir, string file)
        {
            try
            {
                var oldDir = Path.Combine(dir, OldFolder);
                Directory.CreateDirectory(oldDir);
                var dest = Path.Combine(oldDir, Path.GetFileName(file));
                // An older file of the same name in the old folder is replaced, because File.Move
                // will not overwrite.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(file, dest);
                return true;
            }
            catch (Exception e)
            {
                // Left where it is, rather than deleted: if the folder cannot be
                // created, or the file is locked, it gets another try on the next pass.
                Plugin.L.LogWarning("[AUTOSAVE] could not move '" + Path.GetFileName(file)
                    + "' to '" + OldFolder + "': " + e.Message + ", left in place");
                return false;
            }
        }

        // Moves the store folder kept beside a save to the old folder as well, so
        // an autosave's store does not stay behind. Only done once the save's own
        // file is no longer there.
        static void MoveStoreToOld(string dir, string name)
        {
            string src = Path.Combine(dir, name + "_mod_savestore");
            if (!Directory.Exists(src)) return;
            // The store is moved only once neither format of the save is left. Otherwise a save
            // still in the main folder would lose its store.
            if (FileOf(dir, name) != null) return;
            try
            {
                string dest = Path.Combine(dir, OldFolder, name + "_mod_savestore");
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                Directory.Move(src, dest);
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning("[AUTOSAVE] could not move '" + name + "_mod_savestore' to '"
                    + OldFolder + "': " + e.Message);
            }
        }

        // Keeps only the newest saves in the old folder, deleting the rest along
        // with their store folders.
        static void TrimOld(string dir)
        {
            string oldDir = Path.Combine(dir, OldFolder);
            if (!Directory.Exists(oldDir)) return;
            try
            {
                // Newest first: anything past the limit, oldest, gets deleted.
                var oldFiles = new DirectoryInfo(oldDir).GetFiles()
                    .Where(f => Exts.Contains(f.Extension.ToLowerInvariant()))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .ToList();
                // Both formats count toward the 10 kept, so two formats of one name take two
                // places.
                foreach (var extra in oldFiles.Skip(OldKeep))
                {
                    string bare = Path.GetFileNameWithoutExtension(extra.Name);
                    try { extra.Delete(); Plugin.L.LogInfo("[AUTOSAVE] deleted '" + extra.Name
                        + "' from '" + OldFolder + "' (keeping the newest " + OldKeep + " there)"); }
                    catch (Exception e) { Plugin.L.LogWarning("[AUTOSAVE] could not delete '" + extra.Name
                        + "' from '" + OldFolder + "': " + e.Message); continue; }
                    // The store folder goes with the save it belonged to; anything
                    // else would just sit here once the save were gone.
                    string backup = Path.Combine(oldDir, bare + "_mod_savestore");
                    if (!Directory.Exists(backup)) continue;
                    // A save with this name in the other format is still in the old folder, so its
                    // store stays.
                    if (FileOf(oldDir, bare) != null) continue; // the save is still here, keep its backup
                    try { Directory.Delete(backup, true); }
                    catch (Exception e) { Plugin.L.LogWarning("[AUTOSAVE] could not delete '" + bare
                        + "_mod_savestore' from '" + OldFolder + "': " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[AUTOSAVE] could not tidy '" + OldFolder + "': " + e.Message); }
        }

        // Moves the oldest autosaves so only the configured slots remain, never
        // touching the one just written, and never anything the player made.
        // Those files are moved into the "Old autosaves" subfolder, not deleted.
        static void Cap(string dir, string w, int slots, string keep)
        {
            var autosaves = AllAutosaves(dir, w);
            int excess = autosaves.Count - slots;
            bool moved = false;
            foreach (var a in autosaves)
            {
                if (excess <= 0) break;
                // The save just written is never moved, even when it is the oldest by write time.
                // A move that fails still counts toward the excess, so the folder can hold more
                // than the slot count until the next pass.
                if (a.bare == keep) continue;
                excess--;
                if (MoveToOld(dir, a.file.FullName))
                {
                    moved = true;
                    Plugin.L.LogInfo("[AUTOSAVE] moved old autosave '" + a.file.Name
                        + "' to '" + OldFolder + "' (keeping " + slots + " in total)");
                    // The save's store folder, if there is one, goes with it.
                    MoveStoreToOld(dir, a.bare);
                }
            }
            // The old folder is only trimmed when this pass added something to it.
            if (moved) TrimOld(dir);
        }

        static string FileOf(string dir, string name)
        {
            foreach (var x in Exts)
            {
                var f = Path.Combine(dir, name + x);
                if (File.Exists(f)) return f;
            }
            return null;
        }

        void Save()
        {
            // These are cleared before anything can throw. If the save call fails, Tick logs it
            // and the timer starts again, rather than retrying every frame.
            manual = false;
            playedSince = 0f;
            movedSinceSave = false; // the next one has to wait for something to happen

            // The game's own save folder. Autosaves are named so they can be told
            // apart from the player's saves, and only autosaves are ever moved from it.
            string dir = Path.Combine(Application.persistentDataPath, "Save");
            Directory.CreateDirectory(dir);

            // Written in the same format the game itself would save in right now.
            string ext = Game.Instance != null && Game.Instance.useSaveGameCompression ? ".sodb" : ".sod";
            // The city's name, without anything that would break a file name or
            // the layout of an autosave's name.
            string cityName = "";
            try { cityName = CityData.Instance != null ? CityData.Instance.cityName : ""; } catch {}
            // Parentheses and commas are removed because the name layouts and their patterns use
            // them as separators. A comma in the city would break the "(Autosave N, City)" match.
            cityName = Clean(cityName).Replace("(", "").Replace(")", "").Replace(",", "").Trim();
            if (cityName.Length == 0) cityName = "city";

            // The slot count is held to 2..20. Fewer than 2 would leave no slot free besides the
            // one being written.
            int keepTotal = Mathf.Clamp(Plugin.Slots.Value, 2, 20);
            // This does the same for the prefix. An empty prefix would make every pattern match
            // far too much, so it falls back to "Autosave".
            var w = Clean(Plugin.Prefix.Value).Replace("(", "").Replace(")", "").Replace(",", "").Trim();
            if (w.Length == 0) w = "Autosave";
            string baseName = Plugin.UseSaveName.Value ? BaseName(dir, w) : "";
            var autosaves = AllAutosaves(dir, w);
            // Only the newest keepTotal - 1 autosaves, by write time, hold their numbers. With 5
            // slots and 7 autosaves on disk, the 4 newest keep theirs and the older numbers count
            // as free, so numbering wraps round instead of growing.
            var live = autosaves.Skip(Math.Max(0, autosaves.Count - (keepTotal - 1))).ToList();
            var used = new HashSet<int>(live.Select(x => x.slot));
            // At most keepTotal - 1 numbers are taken out of keepTotal, so First always finds one.
            // The lowest free number wins, so an older autosave with that number is overwritten.
            int slot = Enumerable.Range(1, keepTotal).First(i => !used.Contains(i));
            var name = baseName.Length > 0
                ? string.Format("{0} ({1} {2}, {3})", baseName, w, slot, cityName)
                : string.Format("{0} {1} ({2})", w, slot, cityName);
            string path = Path.Combine(dir, name + ext);

            // A save of the other format under the same name is moved to the old
            // folder, so the slot holds only the one being written.
            foreach (var x in Exts)
            {
                if (x == ext) continue;
                var o = Path.Combine(dir, name + x);
                if (File.Exists(o) && MoveToOld(dir, o))
                    Plugin.L.LogInfo("[AUTOSAVE] moved '" + Path.GetFileName(o) + "' (other save format) to '"
                        + OldFolder + "'");
            }

            // The game is told whether it is overwriting an existing file.
            bool exists = File.Exists(path);
            Plugin.L.LogInfo("[AUTOSAVE] saving '" + name + "'" + (exists ? " (overwriting)" : "")
                + ", " + autosaves.Count + " autosaves before");
            // Saving runs in the background, so Watch needs these to report and to tidy up once it
            // finishes.
            runningName = name; runningAt = Time.unscaledTime; runningPath = path; longest = 0f;
            // What to tidy up once this one is done.
            runningDir = dir; runningWord = w; runningSlots = keepTotal;
            var sw = Stopwatch.StartNew();
            // The game writes the save itself, on a background task.
            running = SaveStateController.Instance.CaptureSaveStateAsync(path, exists);
            // This times only the part of the call that runs on the main thread, not the write
            // itself.
            callMs = sw.Elapsed.TotalMilliseconds;
        }

        static readonly string[] Exts = { ".sod", ".sodb" };

        string runningName = "", runningDir = "", runningWord = "", runningPath = "";
        int runningSlots;
        double callMs;
        float longest, lastActive = -1f;

        void Watch()
        {
            var t = running;
            // The longest single frame while the save is pending.
            longest = Mathf.Max(longest, Time.unscaledDeltaTime);
            if (!t.IsCompleted)
            {
                // The game should finish long before this; if it has not, something
                // is stuck and holding a save back forever would just be a mystery.
                if (Time.unscaledTime - runningAt > 120f)
                {
                    Plugin.L.LogWarning("[AUTOSAVE] save still not finished after 2 minutes, giving up waiting");
                    running = null;
                }
                return;
            }
            // This is cleared before the result is read, so an exception further down cannot leave
            // every later Tick stuck in Watch.
            running = null;
            float took = Time.unscaledTime - runningAt;
            // A failed save skips Cap, so no older autosave is moved out because of a save that
            // never arrived.
            if (t.IsFaulted)
            {
                // ToString gives the whole exception, wrapper and all.
                string why = "";
                try { why = t.Exception?.ToString() ?? ""; } catch {}
                Plugin.L.LogWarning("[AUTOSAVE] '" + runningName + "' failed after " + took.ToString("0.0") + " s: " + why);
                Plugin.Toast("Autosave failed, see the log.");
                return;
            }
            Plugin.L.LogInfo("[AUTOSAVE] saved '" + runningName + "' in " + took.ToString("0.0") + " s");
            // How long the capture really took: the call's own time on this thread,
            // and the longest single frame measured while it was pending.
            double size = 0;
            // Bytes to megabytes, 1048576 bytes each.
            try { size = new FileInfo(runningPath).Length / 1048576d; } catch {}
            Plugin.L.LogInfo("[SAVETIME] '" + runningName + "': call " + callMs.ToString("0")
                + " ms, longest frame after it " + (longest * 1000f).ToString("0") + " ms, finished after " + took.ToString("0.0") + " s, file " + size.ToString("0.0") + " MB");
            // Once the file is there, the oldest autosaves are moved out of the way.
            try { Cap(runningDir, runningWord, runningSlots, runningName); }
            catch (Exception e) { Plugin.L.LogWarning("[AUTOSAVE] clean-up failed: " + e.Message); }
            if (Plugin.ShowMessage.Value) Plugin.Toast("Autosaved: " + runningName);
        }
    }
}
