// Stand-in for the game's own classes, which no registry here serves: each with its static Instance
// and the fields the plugin reads, made by GameStart and set by the stand-in game (stubs/Game).
// SaveStateController writes a small save file, holding the city and the player, on a background task.
using System;
using System.IO;
using UnityEngine;

public sealed class SessionData
{
    public static SessionData Instance;
    public bool startedGame, isFloorEdit, isTestScene, isDialogEdit, play;
}

public sealed class Player : Component
{
    public static Player Instance;
    public bool transitionActive, playerKOInProgress, isLockpicking, isDead;
    public float persuedProgress;
    public string citizenName = "";

    public string GetCitizenName() => citizenName;
}

public sealed class InterfaceController
{
    public static InterfaceController Instance;
    public bool desktopMode;

    public enum GameMessageType { Positive }

    public void NewGameMessage(GameMessageType type, int number, string message, InterfaceControls.Icon icon) =>
        Console.WriteLine($"[game message] {message}");
}

public static class InterfaceControls
{
    public enum Icon { CONFIRM_BADGE }
}

public sealed class MainMenuController
{
    public static MainMenuController Instance;
    public bool mainMenuActive, saveGameAllowed = true;

    public bool IsSaveGameAllowed() => saveGameAllowed;
}

public sealed class ModifiersController
{
    public static ModifiersController Instance;
    public bool ironmanModifierEnabled;
}

public sealed class InteractionController
{
    public static InteractionController Instance;
    public bool dialogMode;
}

public sealed class RestartSafeController
{
    public static RestartSafeController Instance;
    public bool loadSaveGame;
    public FileInfo saveStateFileInfo;
}

public sealed class CityData
{
    public static CityData Instance;
    public string cityName = "";
}

public sealed class Game
{
    public static Game Instance;
    public bool useSaveGameCompression;
}

public sealed class SaveStateController
{
    public static SaveStateController Instance;

    /// <summary>
    /// Writes the case to path, or to path + "b" with compression on; a file already there is
    /// replaced only when overwrite is set. A write that fails faults the task.
    /// </summary>
    public Il2CppSystem.Threading.Tasks.Task CaptureSaveStateAsync(string path, bool overwrite)
    {
        if (Game.Instance != null && Game.Instance.useSaveGameCompression) path += "b";
        var state = CityData.Instance.cityName + "\n" + Player.Instance.GetCitizenName() + "\n";
        return new(System.Threading.Tasks.Task.Run(() =>
        {
            using var file = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);
            using var writer = new StreamWriter(file);
            writer.Write(state);
        }));
    }
}

/// <summary>What the game does as it starts: makes each of the classes above, with the main menu showing.</summary>
public static class GameStart
{
    public static void MakeInstances()
    {
        SessionData.Instance = new SessionData();
        Player.Instance = new Player();
        InterfaceController.Instance = new InterfaceController();
        MainMenuController.Instance = new MainMenuController { mainMenuActive = true };
        ModifiersController.Instance = new ModifiersController();
        InteractionController.Instance = new InteractionController();
        RestartSafeController.Instance = new RestartSafeController();
        CityData.Instance = new CityData();
        Game.Instance = new Game();
        SaveStateController.Instance = new SaveStateController();
    }
}
