using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace SoDAutosave.Tests;

/// <summary>
/// Plays the plugin as the host does: loaded once into a scratch game folder, then run by the Unity
/// stand-in's frames over the game stand-in's state. The tests share that plugin, so they run in turn
/// (one class), each from an empty save folder and the default settings, saving every minute.
/// </summary>
public class AutosaveTests
{
    /// <summary>
    /// Every Console.WriteLine lands here, both the plugin's log lines and the game's messages, so
    /// assertions match against the printed text.
    /// </summary>
    static readonly StringWriter Output = new();
    /// <summary>
    /// A new GUID for each run gives that run its own game folder under the temp path.
    /// </summary>
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "autosave-tests-" + Guid.NewGuid().ToString("N"));
    static readonly string SaveDir = Path.Combine(Dir, "Save");
    static readonly string OldDir = Path.Combine(SaveDir, Runner.OldFolder);
    /// <summary>
    /// BasePlugin builds its config path as BepInEx/config/&lt;GUID&gt;.cfg relative to the working
    /// folder, and the static constructor sets that folder to Dir.
    /// </summary>
    static readonly string Cfg = Path.Combine(Dir, "BepInEx", "config", "alnotra.sod.autosave.cfg");
    static readonly string LoadLog;

    /// <summary>
    /// The order matters: the config is written before Load so that Bind takes Slots = 3 from it,
    /// the working folder is set before the plugin resolves its config path, and output is captured
    /// before Load so that LoadLog holds the load line.
    /// </summary>
    static AutosaveTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        File.WriteAllText(Cfg, "[Autosave]\nSlots = 3\n");
        Directory.SetCurrentDirectory(Dir);
        Application.persistentDataPath = Dir;
        Console.SetOut(Output);
        NewGameState();
        new Plugin().Load();
        LoadLog = Output.ToString();
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so this runs before every test. A quarter second
    /// outside a case ends whatever case the last test left and lets its pending save settle. Then
    /// the Save folder and the game objects start over, and Output is cleared so that Log holds
    /// only this test's text. Slots is set to 5 here, not to the 3 in the file.
    /// </summary>
    public AutosaveTests()
    {
        SessionData.Instance.startedGame = false;
        Wait(0.25);
        if (Directory.Exists(SaveDir)) Directory.Delete(SaveDir, true);
        Directory.CreateDirectory(SaveDir);
        NewGameState();
        Plugin.Enabled.Value = true;
        Plugin.Minutes.Value = 1;
        Plugin.Slots.Value = 5;
        Plugin.SkipWhenIdle.Value = true;
        Plugin.ShowMessage.Value = true;
        Plugin.Prefix.Value = "Autosave";
        Plugin.UseSaveName.Value = true;
        Plugin.OnCaseBoard.Value = true;
        Output.GetStringBuilder().Clear();
    }

    static string Log => Output.ToString();

    /// <summary>
    /// On the first call Player.Instance is still null, so the player starts at the origin.
    /// </summary>
    static void NewGameState()
    {
        var at = Player.Instance?.transform.position ?? default; // kept, so that no test begins with a move
        GameStart.MakeInstances();
        Player.Instance.transform.position = at;
    }

    /// <summary>Starts a case after a frame outside of one, as the game's loading does.</summary>
    static void NewCase(string city, string player = "Ann Lee")
    {
        // A frame with startedGame false comes first, so two cases never run back to back without
        // a frame outside a case. NewCase leaves loadSaveGame and saveStateFileInfo as they were,
        // so a case started after Load still points at the loaded file.
        SessionData.Instance.startedGame = false;
        Wait(0.25);
        CityData.Instance.cityName = city;
        Player.Instance.citizenName = player;
        MainMenuController.Instance.mainMenuActive = false;
        SessionData.Instance.startedGame = true;
        SessionData.Instance.play = true;
        Wait(1.5);
    }

    static void Load(string file, string city)
    {
        RestartSafeController.Instance.loadSaveGame = true;
        RestartSafeController.Instance.saveStateFileInfo = new FileInfo(Path.Combine(SaveDir, file));
        NewCase(city);
    }

    static void Walk(float metres)
    {
        var at = Player.Instance.transform.position;
        Player.Instance.transform.position = new Vector3(at.x + metres, at.y, at.z);
    }

    /// <summary>Plays frames of a quarter second, then lets a save begun in them finish.</summary>
    static void Wait(double seconds)
    {
        // The loop runs seconds × 4 times: Wait(61) plays 244 frames, Wait(1.25) plays five and
        // Wait(0) plays none.
        for (var i = 0; i < seconds * 4; i++) Frame(0.25f);
        // Then up to 1000 frames of 0.01 s (10 s) are played while more saves have begun than have
        // ended. A [SAVETIME] line, a failure or a give-up counts as an end. This lets a save that
        // started in the quarter frames write its file before the test checks the folder.
        for (var i = 0; i < 1000 && Count("saving '") > Count("[SAVETIME]") + Count("failed after") + Count("giving up"); i++) Frame(0.01f);
    }

    static void Frame(float dt)
    {
        Engine.PlayFrame(dt);
        // The 1 ms sleep gives background save tasks real time to run between frames.
        Thread.Sleep(1);
    }

    /// <summary>
    /// Regex.Escape makes the brackets and quotes match as plain text, and the count covers all of
    /// Log since the last clear.
    /// </summary>
    static int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

    /// <summary>
    /// Only files are listed, in ordinal order, so _mod_savestore folders and a directory sitting
    /// where a file would be never show. A folder that does not exist gives an empty array.
    /// </summary>
    static string[] Files(string dir) =>
        Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray() : Array.Empty<string>();

    /// <summary>
    /// Writes a save holding the city Town and the player Ann Lee, the same two lines that
    /// CaptureSaveStateAsync writes, dated daysAgo days back. A negative daysAgo dates the file
    /// ahead of now.
    /// </summary>
    static void Put(string dir, string file, int daysAgo)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, file);
        File.WriteAllText(path, "Town\nAnn Lee\n");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
    }

    [Fact]
    public void Load_binds_the_settings_in_the_config_file_and_takes_what_it_holds()
    {
        // The load line reports the file's Slots = 3 in place of the default. Each key checked
        // must start a line followed by " = ", as Bind saved it.
        Assert.Contains("[Info   :Autosave] [AUTOSAVE] Autosave 1.0.1 loaded: every 5 min, 3 slots, save names on", LoadLog);
        var text = File.ReadAllText(Cfg);
        foreach (var key in new[] { "Enabled", "IntervalMinutes", "Slots", "SkipWhenIdle", "ShowMessage", "Name", "UseSaveName", "SaveOnCaseBoard" })
            Assert.Matches($"(?m)^{key} = ", text);
    }

    [Fact]
    public void Saves_after_the_interval_of_counted_play_and_not_before()
    {
        NewCase("Town");
        Walk(2);
        // With Minutes at 1, the 120 s spent paused add nothing. 55 s of play still leaves no
        // file, and 6 s more gives the first autosave, named after the player and the city.
        SessionData.Instance.play = false;
        Wait(120);
        SessionData.Instance.play = true;
        Wait(55);
        Assert.Empty(Files(SaveDir));
        Wait(6);
        Assert.Equal(new[] { "Autosave 1 (Ann Lee, Town).sod" }, Files(SaveDir));
        Assert.Contains("[AUTOSAVE] saving 'Autosave 1 (Ann Lee, Town)'", Log);
        Assert.Contains("[SAVETIME] 'Autosave 1 (Ann Lee, Town)'", Log);
        Assert.Contains("[game message] Autosaved: Autosave 1 (Ann Lee, Town)", Log);
    }

    [Fact]
    public void Nothing_is_saved_while_off_and_leaving_the_case_restarts_the_count()
    {
        NewCase("Town");
        Walk(2);
        // Seventy seconds with autosave off, then two seconds with the interval at 0, are both
        // expected to leave the folder empty; an interval of 0 does not save at once.
        Plugin.Enabled.Value = false;
        Wait(70);
        Plugin.Enabled.Value = true;
        Plugin.Minutes.Value = 0;
        Wait(2);
        Assert.Empty(Files(SaveDir));
        Plugin.Minutes.Value = 0.5f; // held to one minute
        Walk(2);
        // Starting the case again restarts the count: 45 s after it there is no file, and 60 s
        // after it there is one.
        NewCase("Town");
        Wait(45);
        Assert.Empty(Files(SaveDir));
        Wait(15);
        Assert.Single(Files(SaveDir));
    }

    [Fact]
    public void An_idle_interval_is_skipped_and_turning_or_the_case_board_count_as_activity()
    {
        NewCase("Town");
        // A 0.4 m step is expected to count as no activity, so the minute ends in a skip. Walk(2)
        // is what makes the other tests' intervals active.
        Walk(0.4f);
        Wait(61);
        Assert.Contains("[AUTOSAVE] skipped: nothing has happened since the last autosave", Log);
        Assert.Empty(Files(SaveDir));
        Camera.main.transform.rotation = new Quaternion(0, (float)Math.Sin(Math.PI / 36), 0, (float)Math.Cos(Math.PI / 36)); // ten degrees
        // After the turn, 50 s is still short of the next minute and 62 s passes it.
        Wait(50);
        Assert.Empty(Files(SaveDir));
        Wait(12);
        Assert.Single(Files(SaveDir));
        SessionData.Instance.play = false; // paused on the case board still counts
        InterfaceController.Instance.desktopMode = true;
        Wait(61);
        Assert.Equal(2, Files(SaveDir).Length);
        Plugin.OnCaseBoard.Value = false; // then the board is paused time
        Wait(61);
        Assert.Equal(2, Files(SaveDir).Length);
    }

    [Fact]
    public void A_save_waits_for_a_safe_moment_and_follows_when_it_comes()
    {
        NewCase("Town");
        Walk(2);
        Player.Instance.isLockpicking = true;
        Wait(70);
        Assert.Empty(Files(SaveDir));
        // The wait is logged once, not on every frame of the 70 s.
        Assert.Single(Regex.Matches(Log, "waiting: lockpicking"));
        Player.Instance.isLockpicking = false;
        // Five quarter-second frames after lockpicking ends are enough for the held save to be
        // written.
        Wait(1.25);
        Assert.Single(Files(SaveDir));
    }

    [Fact]
    public void Autosaves_are_named_after_the_loaded_save_then_a_hand_save_else_the_player_and_city()
    {
        // The loaded save already holds number 2, so the expected autosaves take 1, 3, 4 and 5 in
        // turn. They are named first after the loaded save, then after the hand save, then by
        // player and city, and finally by city alone once the player's name is empty.
        Put(SaveDir, "My case (Autosave 2, Town).sod", 1);
        Load("My case (Autosave 2, Town).sod", "Town");
        Walk(2);
        Wait(61);
        // The hand save goes through the controller directly and is waited for with sleeps, not
        // frames.
        var hand = SaveStateController.Instance.CaptureSaveStateAsync(Path.Combine(SaveDir, "Deep dive.sod"), false);
        while (!hand.IsCompleted) Thread.Sleep(1);
        Walk(2);
        Wait(61);
        Plugin.UseSaveName.Value = false;
        Walk(2);
        Wait(61);
        Player.Instance.citizenName = "";
        Walk(2);
        Wait(61);
        Assert.Equal(new[]
        {
            "Autosave 4 (Ann Lee, Town).sod", "Autosave 5 (Town).sod", "Deep dive (Autosave 3, Town).sod", "Deep dive.sod",
            "My case (Autosave 1, Town).sod", "My case (Autosave 2, Town).sod",
        }, Files(SaveDir));
    }

    [Fact]
    public void Names_are_cleaned_cut_and_not_taken_from_a_save_of_another_city()
    {
        // Parentheses and commas are expected to be stripped: the prefix becomes Quick save, the
        // city North Port and the player Ann Lee Jr. The 85 a's of the loaded name are cut to 80,
        // and its (v2) is dropped.
        Plugin.Prefix.Value = "(Quick), save";
        var loaded = new string('a', 85) + " (v2)";
        Put(SaveDir, loaded + ".sod", 1);
        Load(loaded + ".sod", "North, (Port)");
        Walk(2);
        Wait(61);
        // The Ville case still has the file set by Load, but that save came from North, (Port), so
        // the second name falls back to the player and the city.
        NewCase("Ville", "Ann (Lee), Jr");
        Walk(2);
        Wait(61);
        Assert.Contains($"'{loaded}' belongs to another city, autosaves use the city name", Log);
        Assert.Equal(new[] { "Quick save 2 (Ann Lee Jr, Ville).sod", new string('a', 80) + " (Quick save 1, North Port).sod", loaded + ".sod" },
            Files(SaveDir));
    }

    [Fact]
    public void Surplus_autosaves_move_with_their_store_and_old_autosaves_keeps_ten()
    {
        Plugin.Slots.Value = 3;
        // Ten old autosaves are dated from 100 days back for i = 1 to 91 days back for i = 10, so
        // Case (Autosave 1, Town) is the oldest.
        for (var i = 1; i <= 10; i++) Put(OldDir, $"Case (Autosave {i}, Town).sod", 101 - i);
        Directory.CreateDirectory(Path.Combine(OldDir, "Case (Autosave 1, Town)_mod_savestore"));
        Put(SaveDir, "My own.sod", 50);
        // Of the three autosaves in Save, Autosave 1 (Town) at 30 days is the oldest. With Slots
        // at 3, the new autosave takes slot 1, and that file moves to Old autosaves together with
        // its store. The old folder then holds eleven files and drops its oldest, with that file's
        // store; My own.sod is not an autosave and stays.
        Put(SaveDir, "Autosave 1 (Town).sod", 30);
        Directory.CreateDirectory(Path.Combine(SaveDir, "Autosave 1 (Town)_mod_savestore"));
        Put(SaveDir, "Case (Autosave 2).sod", 20);
        Put(SaveDir, "Case (Autosave 3, Town).sod", 10);
        NewCase("Town");
        Walk(2);
        Wait(61);
        Assert.Equal(new[] { "Autosave 1 (Ann Lee, Town).sod", "Case (Autosave 2).sod", "Case (Autosave 3, Town).sod", "My own.sod" },
            Files(SaveDir));
        Assert.Equal(10, Files(OldDir).Length);
        Assert.Contains("Autosave 1 (Town).sod", Files(OldDir));
        Assert.True(Directory.Exists(Path.Combine(OldDir, "Autosave 1 (Town)_mod_savestore")));
        Assert.DoesNotContain("Case (Autosave 1, Town).sod", Files(OldDir));
        Assert.False(Directory.Exists(Path.Combine(OldDir, "Case (Autosave 1, Town)_mod_savestore")));
    }

    [Fact]
    public void The_autosave_just_written_is_never_moved()
    {
        Plugin.Slots.Value = 2;
        Put(SaveDir, "Autosave 2 (Town).sod", -1); // written later, by a clock ahead of this one
        Put(SaveDir, "Autosave 3 (Town).sod", -2);
        // With Slots at 2, the new Autosave 1, dated now, is older than both files dated ahead,
        // yet it stays. Of the other two, Autosave 2, one day ahead, is the older and moves.
        NewCase("Town");
        Walk(2);
        Wait(61);
        Assert.Equal(new[] { "Autosave 1 (Ann Lee, Town).sod", "Autosave 3 (Town).sod" }, Files(SaveDir));
    }

    [Fact]
    public void Compressed_saves_are_sodb_leftover_sodbb_renamed_and_the_other_format_moved()
    {
        Plugin.Slots.Value = 2;
        Game.Instance.useSaveGameCompression = true;
        // With compression on, the new autosave is written as .sodb into slot 1, the oldest at 20
        // days, and the .sod file of the same name moves to Old autosaves.
        Put(SaveDir, "Autosave 1 (Ann Lee, Town).sod", 20);
        Put(SaveDir, "Autosave 2 (Ann Lee, Town).sodb", 10);
        Put(SaveDir, "Hand.sodbb", 30);
        NewCase("Town");
        Walk(2);
        Wait(61);
        Assert.Equal(new[] { "Autosave 1 (Ann Lee, Town).sodb", "Autosave 2 (Ann Lee, Town).sodb", "Hand.sodb" }, Files(SaveDir));
        Assert.Contains("[AUTOSAVE] renamed 'Hand.sodbb' to .sodb so it shows in Load Game", Log);
        Assert.Equal(new[] { "Autosave 1 (Ann Lee, Town).sod" }, Files(OldDir));
    }

    [Fact]
    public void A_failed_or_stuck_save_is_reported_and_rotates_nothing_and_autosaving_goes_on()
    {
        Plugin.Slots.Value = 2;
        Put(SaveDir, "Autosave 1 (Town).sod", 30);
        Put(SaveDir, "Autosave 2 (Town).sod", 20);
        Put(SaveDir, "Autosave 3 (Town).sod", 10);
        var next = Path.Combine(SaveDir, "Autosave 1 (Ann Lee, Town).sod");
        Directory.CreateDirectory(next); // the write cannot make the file
        NewCase("Town");
        Walk(2);
        Wait(61);
        Assert.Contains("[Warning:Autosave] [AUTOSAVE] 'Autosave 1 (Ann Lee, Town)' failed after", Log);
        Assert.Contains("[game message] Autosave failed, see the log.", Log);
        // Files skips the directory, so a count of three means nothing was written or moved.
        Assert.Equal(3, Files(SaveDir).Length);
        Assert.False(Directory.Exists(OldDir));
        // mkfifo needs a Unix system with the mkfifo tool on the path.
        Directory.Delete(next);
        Process.Start("mkfifo", new[] { next }).WaitForExit(); // the write waits for a reader
        File.SetLastWriteTimeUtc(next, DateTime.UtcNow.AddDays(-40)); // the oldest, so its slot is taken next
        // Opening a FIFO for writing blocks until a reader opens it, so this save starts and never
        // ends. The 61 s, the drain's 10 s and the 120 s that follow together pass the two-minute
        // wait.
        Walk(2);
        Wait(61);
        Wait(120);
        Assert.Contains("[Warning:Autosave] [AUTOSAVE] save still not finished after 2 minutes, giving up waiting", Log);
        // Giving up on the stuck save rotates nothing either.
        Assert.False(Directory.Exists(OldDir));
        Plugin.Slots.Value = 5; // so that the next slot is not the pipe's
        Walk(2);
        Wait(61);
        Assert.Contains("Autosave 4 (Ann Lee, Town).sod", Files(SaveDir));
        using (var pipe = File.OpenRead(next)) pipe.CopyTo(Stream.Null); // lets the stuck write finish
    }

    [Fact]
    public void Settings_edited_while_playing_are_reloaded_and_listed()
    {
        Wait(3);
        // (?m) makes ^ and $ match at each line, so only the IntervalMinutes line changes.
        File.WriteAllText(Cfg, Regex.Replace(File.ReadAllText(Cfg), "(?m)^IntervalMinutes = .*$", "IntervalMinutes = 7"));
        Wait(1);
        Assert.Equal(1f, Plugin.Minutes.Value); // read once the write time has stayed the same on two checks
        Wait(2);
        Assert.Equal(7f, Plugin.Minutes.Value);
        Assert.Contains("[Info   :Autosave] [CONFIG] settings changed while playing: Autosave/IntervalMinutes", Log);
    }

    [Fact]
    public void Save_now_is_refused_outside_a_case_or_while_saving_and_goes_ahead_while_paused()
    {
        Runner.Me.SaveNow();
        Assert.Contains("[game message] Cannot save right now: not in a game", Log);
        NewCase("Town");
        SessionData.Instance.play = false;
        // The game is paused, and the two calls come with no frame between them, so the second
        // finds the first still going. Wait(0) plays only the drain frames, which let that one
        // save finish.
        Runner.Me.SaveNow();
        Runner.Me.SaveNow();
        Assert.Contains("[game message] Already saving...", Log);
        Wait(0);
        Assert.Equal(new[] { "Autosave 1 (Ann Lee, Town).sod" }, Files(SaveDir));
    }

    [Fact]
    public void Save_now_names_each_moment_that_is_not_safe()
    {
        NewCase("Town");
        // Each setter turns one blocker on or off, so every SaveNow runs with a single blocker on
        // and its refusal names that blocker's reason.
        var reasons = new (Action<bool> set, string reason)[]
        {
            (on => MainMenuController.Instance.saveGameAllowed = !on, "not allowed by the game"),
            (on => ModifiersController.Instance.ironmanModifierEnabled = on, "ironman game"),
            (on => Player.Instance.transitionActive = on, "moving"),
            (on => Player.Instance.playerKOInProgress = on, "knocked out"),
            (on => Player.Instance.isLockpicking = on, "lockpicking"),
            (on => Player.Instance.isDead = on, "dead"),
            (on => InteractionController.Instance.dialogMode = on, "in a conversation"),
            (on => Player.Instance.persuedProgress = on ? 0.5f : 0.005f, "being chased"),
        };
        foreach (var (set, reason) in reasons)
        {
            set(true);
            Runner.Me.SaveNow();
            set(false);
            Assert.Contains("[game message] Cannot save right now: " + reason, Log);
        }

        // persuedProgress is left at 0.005 here; the test expects that value not to count as a
        // chase, while 0.5 does.
        Assert.Empty(Files(SaveDir));
        Runner.Me.SaveNow(); // a trace of chase does not block
        Wait(0);
        Assert.Single(Files(SaveDir));
    }
}
